/*
 * Takes the newest .glb in the "meshy" folder under persistent data and checks its header. It
 * sends the file through RM_MeshyClient for rigging and optional animation, then loads one
 * returned file under spawnParent. Awake wires the click to OnClick_RigAndAnimateLatest.
 * _isRunning and disabling the Button on this GameObject block overlapping runs, and the finally
 * block restores both. _spawned holds the single loaded result, which is destroyed before the next
 * load. Progress and status go to optional UI.
 */
using System;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class RM_RigAndAnimateLatestButton : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private RM_MeshySettings settings;

    [SerializeField] private int actionId = 0;
    [SerializeField] private float heightMeters = 1.7f;
    [SerializeField] private bool animate = true;
    [SerializeField] private bool preferRiggedForView = true;
    [SerializeField] private bool safeLoad = true;

    [Header("UI(Optional)")]
    public Button rigAndAnimateButton;
    [SerializeField] private Slider progressBar;
    [SerializeField] private TextMeshProUGUI statusText;

    [Header("Spawn")]
    [SerializeField] private Transform spawnParent;

    private GameObject _spawned;
    private bool _isRunning;

    public void Awake()
    {
        // rigAndAnimateButton must be assigned in the inspector, since it is dereferenced here
        // without a null check.
        rigAndAnimateButton.onClick.AddListener(OnClick_RigAndAnimateLatest);
    }

    public async void OnClick_RigAndAnimateLatest()
    {
        if (_isRunning) return;
        _isRunning = true;

        // The button disabled during a run comes from GetComponent on this GameObject, which need
        // not be rigAndAnimateButton.
        var btn = GetComponent<Button>();
        bool prevInteractable = btn != null ? btn.interactable : true;
        if (btn != null) btn.interactable = false;

        // The token is cancelled when this component is destroyed. It is passed to both the
        // rigging call and the loader.
        var ct = this.GetCancellationTokenOnDestroy();

        try
        {
            RM_RuntimeUiSupport.LogRuntimeCodecSupport("Rig+Anim");
            string dir = Path.Combine(Application.persistentDataPath, "meshy");
            // Only the top directory is searched, and the newest file is chosen by
            // LastWriteTimeUtc. A missing folder yields null and the not-found status.
            var info = Directory.Exists(dir)
                ? new DirectoryInfo(dir)
                    .EnumerateFiles("*.glb", SearchOption.TopDirectoryOnly)
                    .Select(f => new FileInfo(f.FullName))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()
                : null;

            if (info == null)
            {
                SetStatus(RM_Loc.T(".glb が見つかりません"));
                return;
            }

            string valErr;
            if (!ValidateGlbQuick(info.FullName, out valErr))
            {
                SetStatus(RM_Loc.T("GLB検証に失敗: {0}", valErr));
                return;
            }

            SetStatus(RM_Loc.T("Rigging/Animation 実行中..."));

            // Progress<float> posts reports to the synchronization context captured here, so
            // SetProgress runs on the thread that started the click.
            var p = new Progress<float>(SetProgress);

            var paths = await RM_MeshyClient.RigAndMaybeAnimateLocalGlbDetailedAsync(
                info.FullName,
                settings,
                animate,
                actionId,
                heightMeters,
                p,
                ct);

            // The run counts as failed only when all three result paths are empty.
            if (paths == null || (string.IsNullOrEmpty(paths.riggedPath)
                && string.IsNullOrEmpty(paths.animationPath) && string.IsNullOrEmpty(paths.basicAnimPath)))
            {
                SetStatus(RM_Loc.T("Rigging/Animation 失敗"));
                return;
            }

            // Order of preference: the rigged file if preferRiggedForView is on, then animation,
            // then basic animation. Example: with preference off, an empty animationPath and a set
            // basicAnimPath, the basic file is chosen.
            string chosen =
                preferRiggedForView && !string.IsNullOrEmpty(paths.riggedPath) ? paths.riggedPath :
                !string.IsNullOrEmpty(paths.animationPath) ? paths.animationPath :
                !string.IsNullOrEmpty(paths.basicAnimPath) ? paths.basicAnimPath :
                paths.riggedPath ?? paths.animationPath ?? paths.basicAnimPath;

            // The old model is removed before loading, so a failed load leaves nothing spawned.
            if (_spawned != null)
            {
                Destroy(_spawned);
                _spawned = null;
            }

            SetStatus(RM_Loc.T("読み込み..."));

            GameObject go = null;
            // safeLoad uses the GltfAsset route with a 120-second timeout. Otherwise the direct
            // loader runs with no explicit timeout.
            if (safeLoad)
            {
                go = await RM_GltfRuntimeLoader.LoadLocalGlbViaGltfAssetAsync(
                    chosen, spawnParent, ct, timeoutSeconds: 120f);
            }
            else
            {
                go = await RM_GltfRuntimeLoader.LoadLocalGlbAsync(chosen, spawnParent, ct);
            }

            if (go == null)
            {
                SetStatus(RM_Loc.T("読み込み失敗"));
                return;
            }

            _spawned = go;
            SetStatus(RM_Loc.T("完了（結果GLBを表示）"));
        }
        finally
        {
            // This runs on the early returns and on exceptions too.
            _isRunning = false;
            if (btn != null) btn.interactable = prevInteractable;
        }
    }

    private void SetProgress(float v)
    {
        if (progressBar != null)
            progressBar.value = Mathf.Clamp01(v);
    }

    private void SetStatus(string s)
    {
        if (statusText != null)
            statusText.text = s;
    }

    /// <summary>
    /// Rejects the file if it is missing, under 1024 bytes, or does not start with the ASCII bytes
    /// "glTF". Any exception becomes the message instead of propagating.
    /// </summary>
    private bool ValidateGlbQuick(string path, out string message)
    {
        message = string.Empty;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) { message = RM_Loc.T("ファイルが存在しません"); return false; }
            if (info.Length < 1024) { message = RM_Loc.T("サイズが小さすぎます(エラーページの可能性)"); return false; }

            using var fs = File.OpenRead(path);
            var magic = new byte[4];
            // Read can return fewer bytes than asked, so a short read is treated as failure.
            if (fs.Read(magic, 0, 4) != 4) { message = RM_Loc.T("ヘッダ読取失敗"); return false; }
            if (!(magic[0] == 'g' && magic[1] == 'l' && magic[2] == 'T' && magic[3] == 'F'))
            {
                message = RM_Loc.T("GLBヘッダが不正"); return false;
            }
            return true;
        }
        catch (Exception e)
        {
            message = e.Message;
            return false;
        }
    }
}
