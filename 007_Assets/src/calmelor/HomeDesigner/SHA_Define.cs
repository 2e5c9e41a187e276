/*
 * Holds project-wide flags, a language enum and a Chinese TMP font on a singleton kept across
 * scene loads.
 */
using UnityEngine;
using TMPro;
public class SHA_Define : OdinSingletonMonoBehaviour<SHA_Define>
{
    public bool isDev = true;

    public bool isContainLocalLLM = true;

    public bool isMoneyProduct;

    public bool isSteam;

    public bool isEarlyAccess;


    public enum language
    {
        Japanese,
        English,
        Chinese
    }

    public TMP_FontAsset chineseFont;

    protected override void Awake()
    {
        base.Awake();
        DontDestroyOnLoad(this.gameObject);
    }
}
