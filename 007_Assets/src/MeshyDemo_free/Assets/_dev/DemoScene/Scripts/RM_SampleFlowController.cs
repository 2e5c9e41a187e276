using System;
using Cysharp.Threading.Tasks;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// DemoScene 標準（コピペ用に詰めたサンプル）フロー管理。
/// 次の3段で実装する:
/// 1. DownloadFromUrlAndLoad  … URL からダウンロード → glTFast で Load
/// 2. OpenLocalGlbAndLoad     … SFB でローカル .glb を選んでから Load
/// 3. LoadLocalGlbAndBind     … ローカルパスから Load 本体
///
/// 骨格構築: Load 直後に <c>humanoidController</c> を渡して
/// <see cref="RM_RuntimeAnimationBinder.AttachAnimator"/> に委譲する。
/// </summary>
public class RM_SampleFlowController : MonoBehaviour
{
    [Header("UI(Optional)")]
    [SerializeField] private Slider progressBar;
    [SerializeField] private TextMeshProUGUI statusText;

    [Header("Spawn")]
    [SerializeField] private Transform spawnParent;

    [Header("Animation")]
    [SerializeField] private RuntimeAnimatorController humanoidController;

    private GameObject _lastSpawned;

    /// <summary>ボタン接続用: ローカル .glb を選択して Load する。</summary>
    public async void OnClick_OpenLocalGlbAndLoad()
    {
        var ct = this.GetCancellationTokenOnDestroy();

        SetStatus(RM_Loc.T("GLBファイルを選択..."));
        var paths = RM_RuntimeUiSupport.OpenFilePanel(
            "Select GLB",
            string.Empty,
            new[] { new ExtensionFilter("GLB", "glb") },
            multiselect: false);

        if (paths == null || paths.Length == 0)
        {
            SetStatus(RM_Loc.T("キャンセル"));
            return;
        }

        await LoadLocalGlbAndBindAsync(paths[0], ct);
    }

    /// <summary>URL からダウンロードして Load する。</summary>
    public async UniTask<GameObject> DownloadFromUrlAndLoadAsync(string url)
    {
        var ct = this.GetCancellationTokenOnDestroy();
        var downloadProgress = new Progress<float>(p => SetProgress(p));

        SetStatus(RM_Loc.T("ダウンロード中..."));
        string localPath = await RM_RuntimeDownloader.DownloadGlbAsync(url, "meshy_model", progress: downloadProgress, ct: ct);
        if (localPath == null)
        {
            SetStatus(RM_Loc.T("ダウンロード中断/失敗"));
            return null;
        }

        return await LoadLocalGlbAndBindAsync(localPath, ct);
    }

    private async UniTask<GameObject> LoadLocalGlbAndBindAsync(string glbPath, System.Threading.CancellationToken ct)
    {
        if (_lastSpawned != null)
        {
            Destroy(_lastSpawned);
            _lastSpawned = null;
        }

        SetStatus(RM_Loc.T("読み込み中..."));
        GameObject go = await RM_GltfRuntimeLoader.LoadLocalGlbAsync(glbPath, spawnParent, ct);
        if (go == null)
        {
            SetStatus(RM_Loc.T("読み込み中断/失敗"));
            return null;
        }

        _lastSpawned = go;

        // 骨格構築。失敗してもモデル表示自体は成功している。
        try
        {
            SetStatus(RM_Loc.T("Humanoid化..."));
            RM_RuntimeAnimationBinder.AttachAnimator(go, humanoidController, applyRootMotion: true);
            SetStatus(RM_Loc.T("完了"));
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[SampleFlow] Humanoid化に失敗: {e.Message}");
            SetStatus(RM_Loc.T("Humanoid化に失敗（モデルの骨構造に依存）"));
        }

        return go;
    }

    private void SetProgress(float v)
    {
        if (progressBar != null)
        {
            progressBar.value = Mathf.Clamp01(v);
        }
    }

    private void SetStatus(string msg)
    {
        if (statusText != null)
        {
            statusText.text = msg;
        }
    }
}
