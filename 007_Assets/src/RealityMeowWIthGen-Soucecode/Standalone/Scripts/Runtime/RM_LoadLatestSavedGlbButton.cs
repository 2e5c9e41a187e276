/*
 * Finds the newest .glb file in the "meshy" folder under persistent data, checks its header, and
 * replaces any model this component spawned earlier with it. It can also attach a humanoid
 * animator to the model. OnClick_LoadLatestSavedGlb runs the whole flow: a re-entry guard, file
 * selection by last write time, ValidateGlbQuick, one of two RM_GltfRuntimeLoader paths chosen by
 * safeLoad, then FindPreferredRigRoot and RM_RuntimeAnimationBinder.AttachAnimator. Status text
 * goes through RM_Loc.T, and CharacterLoaded receives the new root after a successful load.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RM_LoadLatestSavedGlbButton : MonoBehaviour
{
    /// <summary>
    /// When this is null, Awake adds no listener, and the load method must be hooked up some other
    /// way.
    /// </summary>
    public Button loadButton;

    [Header("UI(Optional)")]
    [SerializeField] private Slider progressBar;
    [SerializeField] private TextMeshProUGUI statusText;

    [Header("Spawn")]
    [SerializeField] private Transform spawnParent;

    [Header("Animation")]
    [SerializeField] private RuntimeAnimatorController humanoidController;
    [SerializeField] private bool humanoidEnabled = false;
    [SerializeField] private bool safeLoad = true;

    public event Action<GameObject> CharacterLoaded;
    /// <summary>
    /// The current model is destroyed and cleared before each new load starts, so a load that fails
    /// leaves no model in place rather than the old one.
    /// </summary>
    private GameObject _spawned;
    /// <summary>
    /// Set while a load is in progress so that repeated clicks during the awaits return at once
    /// instead of starting a second load.
    /// </summary>
    private bool _isLoading;
    public GameObject SpawnedCharacter => _spawned;
    public void Awake()
    {
        if (loadButton != null)
                    {
                        loadButton.onClick.AddListener(OnClick_LoadLatestSavedGlb);
                    }

    }
    /// <summary>
    /// The finally block clears _isLoading and restores the button's earlier interactable state on
    /// every exit, including the early returns for a missing folder, no file or a bad header.
    /// </summary>
    public async void OnClick_LoadLatestSavedGlb()
    {
        if (_isLoading) return;
        _isLoading = true;

        // This is the Button on this same GameObject, which may be a different object from
        // loadButton; if there is none, nothing is disabled.
        var btn = GetComponent<Button>();
        bool prevInteractable = btn != null ? btn.interactable : true;
        if (btn != null) btn.interactable = false;

        // The token is cancelled when this component's GameObject is destroyed, and both loader
        // paths receive it.
        CancellationToken ct = this.GetCancellationTokenOnDestroy();

        try
        {
            string root = Path.Combine(Application.persistentDataPath, "meshy");
            if (!Directory.Exists(root))
            {
                SetStatus(RM_Loc.T("保存フォルダがありません: {0}", root));
                return;
            }

            // Only the top folder is searched. The newest write time wins: with a.glb written at
            // 10:00 and b.glb at 10:05, b.glb is loaded.
            var latest = Directory.EnumerateFiles(root, "*.glb", SearchOption.TopDirectoryOnly)
                                  .Select(p => new FileInfo(p))
                                  .OrderByDescending(f => f.LastWriteTimeUtc)
                                  .FirstOrDefault();

            if (latest == null)
            {
                SetStatus(RM_Loc.T(".glb が見つかりません"));
                return;
            }

            if (!ValidateGlbQuick(latest.FullName, out string reason))
            {
                SetStatus(RM_Loc.T("GLB検証に失敗: {0}", reason));
                return;
            }

            // The old model is destroyed only after the new file has passed validation.
            if (_spawned != null)
            {
                Destroy(_spawned);
                _spawned = null;
            }
            SetStatus(RM_Loc.T("読み込み..."));

            GameObject root3 = null;

            if(safeLoad)
            {
                root3 = await RM_GltfRuntimeLoader.LoadLocalGlbViaGltfAssetAsync(latest.FullName, spawnParent, ct, 120f);

            }
            else
            {
                root3 = await RM_GltfRuntimeLoader.LoadLocalGlbAsync(latest.FullName, spawnParent, ct);

            }

            // A null root covers both cancellation and load failure. The previous model is already
            // gone at this point.
            if (root3 == null)
            {
                SetStatus(RM_Loc.T("読み込み中断/失敗"));
                return;
            }

            _spawned = root3;

            if (humanoidEnabled)
            {
                try
                {
                    SetStatus(RM_Loc.T("Humanoid化..."));
                    // The rig root falls back to the loaded root when none is found, so the
                    // animator always has a target.
                    Transform mainRig = FindPreferredRigRoot(root3.transform);
                    RM_RuntimeAnimationBinder.AttachAnimator(mainRig!=null? mainRig.gameObject : root3, humanoidController, true);
                    SetStatus(RM_Loc.T("完了"));
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[LoadLatest] Humanoid化失敗: " + e.Message);
                    SetStatus(RM_Loc.T("Humanoid化失敗（モデル構造による）"));
                }
            }
            else
            {
                SetStatus(RM_Loc.T("完了（アニメ未適用）"));
            }

            // Exceptions thrown by listeners are logged, so one bad handler cannot skip the
            // finally cleanup's expected state.
            try { CharacterLoaded?.Invoke(root3); } catch (Exception e) { Debug.LogException(e); }
        }
        finally
        {
            _isLoading = false;
            if (btn != null) btn.interactable = prevInteractable;
        }
    }


    public void OnClick_OpenSaveFolder()
    {
        string root = Path.Combine(Application.persistentDataPath, "meshy");
        if (!Directory.Exists(root)) Directory.CreateDirectory(root);
        Application.OpenURL("file:///" + root.Replace("\\", "/"));
    }

    /// <summary>
    /// サイズ0 / 壊れたファイル / 認証エラーページ化けを弾く（GLBは先頭4バイト "glTF"）
    /// </summary>
    private bool ValidateGlbQuick(string path, out string message)
    {
        message = string.Empty;

        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists)
            {
                message = RM_Loc.T("ファイルが存在しません");
                return false;
            }
            // A 900-byte file is rejected here even if its header is valid, and the file is never
            // opened.
            if (fi.Length < 1024)
            {
                message = RM_Loc.T("サイズが小さすぎます(エラーページの可能性)");
                return false;
            }

            // 先頭4バイト確認 "glTF"
            using (var fs = File.OpenRead(path))
            {
                byte[] head = new byte[4];
                // Read may return fewer than 4 bytes, so the count is checked before the bytes are
                // compared.
                int r = fs.Read(head, 0, 4);
                if (r != 4)
                {
                    message = RM_Loc.T("ヘッダ読取失敗");
                    return false;
                }
                if (!(head[0] == (byte)'g' && head[1] == (byte)'l' && head[2] == (byte)'T' && head[3] == (byte)'F'))
                {
                    message = RM_Loc.T("GLBヘッダが不正（HTML/JSONの可能性）");
                    return false;
                }
            }

            return true;
        }
        catch (Exception e)
        {
            // Any I/O exception is turned into a false result, with the exception message as the
            // reason.
            message = e.Message;
            return false;
        }
    }

    private void SetStatus(string s)
    {
        if (statusText != null) statusText.text = s;
    }

    /// <summary>
    /// The search runs in order: a direct child named Armature (case-insensitive), then any
    /// descendant with that name, then the first transform with a SkinnedMeshRenderer anywhere
    /// beneath it, then the first child. It returns null only when root is null.
    /// </summary>
    private Transform FindPreferredRigRoot(Transform root)
    {
        if (root == null) return null;

        // 1) 直下の Armature を最優先
        for (int i = 0; i < root.childCount; i++)
        {
            Transform c = root.GetChild(i);
            if (string.Equals(c.name, "Armature", StringComparison.OrdinalIgnoreCase))
                return c;
        }

        // 2) 再帰探索で Armature を優先
        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        foreach (var t in all)
        {
            if (string.Equals(t.name, "Armature", StringComparison.OrdinalIgnoreCase))
                return t;
        }

        // 3) SkinnedMeshRenderer を持つ階層を候補にする
        foreach (var t in all)
        {
            if (t.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
                return t;
        }

        // 4) フォールバック: 直下の先頭
        return root.childCount > 0 ? root.GetChild(0) : root;
    }


}
