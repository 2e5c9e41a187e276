/*
 * Lets a user pick an image file, sends it to the Meshy generation client, loads the downloaded
 * GLB under a spawn parent and can attach a humanoid animator to it. Start kicks off one run at
 * once, and the same method can be bound to a button. A running flag and the button's interactable
 * state keep runs from overlapping. Progress and status updates go to optional UI widgets, and
 * each widget is skipped when unassigned.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using SFB;
using TMPro;
using RuntimeMeshy.MeshyTypes;

public class RM_MeshyEndToEndSample : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private RM_MeshySettings settings;

    [Header("UI(Optional)")]
    [SerializeField] private Slider progressBar;
    [SerializeField] private TextMeshProUGUI statusText;

    [Header("Spawn")]
    [SerializeField] private Transform spawnParent;

    [Header("Animation")]
    [SerializeField]
    private RuntimeAnimatorController humanoidController; // 既存UnityRiggingAnimCtrl.asset を割当推奨
    [SerializeField] private bool humanoidEnabled;

    [SerializeField] private RM_MeshyCreateOptions defaultOptions = new RM_MeshyCreateOptions();

    /// <summary>
    /// Holds the most recently spawned model so that the next successful download can replace it.
    /// </summary>
    private GameObject _last;
    private bool _isRunning = false; // 二重送信ガード

    /// <summary>
    /// Starts the flow once at startup without awaiting it.
    /// </summary>
    private async void Start()
    {
        OnClick_GenerateFromImage().Forget();
    }

    // ボタンの OnClick にバインド
    public async UniTask OnClick_GenerateFromImage()
    {
        // A second call while a run is in progress returns at once instead of queuing.
        if (_isRunning)
        {
            return;
        }

        _isRunning = true;

        Button btn = GetComponent<Button>();
        // Without a Button on this object the saved state defaults to true, but it is only written
        // back when a button exists.
        bool prevInteractable = btn != null ? btn.interactable : true;

        if (btn != null)
        {
            btn.interactable = false; // 処理中は操作不可
        }

        try
        {
            // Tied to this component's lifetime, so destroying the object cancels the generation
            // and loading awaits.
            CancellationToken ct = this.GetCancellationTokenOnDestroy();

            // Returning here still passes through finally, which clears the running flag and
            // restores the button.
            if (settings == null)
            {
                SetStatus(RM_Loc.T("MeshySettings を設定してください"));
                return;
            }

            // ファイル選択（テクスチャ付きモデルだが画像入力で可）
            string[] paths = RM_RuntimeUiSupport.OpenFilePanel(
                "Select Image",
                "",
                new SFB.ExtensionFilter[] { new SFB.ExtensionFilter("Images", "png", "jpg", "jpeg", "webp", "bmp") },
                false);

            if (paths == null || paths.Length == 0)
            {
                SetStatus(RM_Loc.T("キャンセル"));
                return;
            }

            // Only the first path is used, since the panel is asked for a single selection.
            string imagePath = paths[0];

            // 進行表示（完了比率で表現）
            Progress<float> progress = new Progress<float>(p =>
            {
                // Reported ratios are clamped to 0..1 before they reach the slider.
                SetProgress(p);
            });

            SetStatus(RM_Loc.T("生成開始..."));

            string localGlb = await RM_MeshyClient.GenerateAndDownloadAsync(imagePath, defaultOptions, settings, progress, ct);
            // A null path is the only failure signal checked here.
            if (localGlb == null)
            {
                SetStatus(RM_Loc.T("生成/ダウンロード失敗"));
                return;
            }

            // The old model is removed only after a new file has downloaded, so a failed
            // generation leaves it in place. A failed load after this point leaves nothing
            // spawned.
            if (_last != null)
            {
                GameObject.Destroy(_last);
                _last = null;
            }

            SetStatus(RM_Loc.T("読み込み..."));
            var go = await RM_GltfRuntimeLoader.LoadLocalGlbAsync(localGlb, spawnParent, ct);
            if (go == null)
            {
                SetStatus(RM_Loc.T("読み込み失敗"));
                return;
            }

            _last = go;

            if (humanoidEnabled)
            {
                // Animator setup errors are caught and logged as a warning, so the loaded model
                // stays in the scene.
                try
                {
                    SetStatus(RM_Loc.T("Humanoid化..."));
                    RM_RuntimeAnimationBinder.AttachAnimator(go, humanoidController, true);
                    SetStatus(RM_Loc.T("完了"));
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[E2E] Humanoid化失敗: " + e.Message);
                    SetStatus(RM_Loc.T("Humanoid化失敗（モデル構造による）"));
                }
            }
            else
            {
                SetStatus(RM_Loc.T("完了（アニメ未適用）"));
            }
        }
        finally
        {
            // Runs on every exit path, including cancellation and exceptions, so a later click can
            // start a new run.
            _isRunning = false;

            if (btn != null)
            {
                btn.interactable = prevInteractable; // 処理前の状態に戻す
            }
        }
    }

    private void SetProgress(float v)
    {
        if (progressBar != null)
        {
            progressBar.value = Mathf.Clamp01(v);
        }
    }

    private void SetStatus(string s)
    {
        if (statusText != null)
        {
            statusText.text = s;
        }
    }
}
