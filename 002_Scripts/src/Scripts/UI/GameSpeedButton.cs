/*
 * Makes a UI Button set the demo's game speed. On Awake it wires the click to
 * LifeSimDemoManager.ChangeGameSpeed with this component's serialized speed.
 */
using CylaLor.UtilityAI.Sample;
using CylaLor.WiseFeline;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Serialization;


public class GameSpeedButton : MonoBehaviour
{
    [SerializeField] private LifeSimDemoManager.GameSpeed gameSpeed = LifeSimDemoManager.GameSpeed.Normal;

    private void Awake()
    {
        // The lambda reads gameSpeed at click time, so later changes to the field take effect; a
        // Button component is required on this object.
        GetComponent<Button>().onClick.AddListener(() => Singleton<LifeSimDemoManager>.Instance.ChangeGameSpeed(gameSpeed));
    }
}
