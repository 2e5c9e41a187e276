/*
 * Shows a full-screen overlay where the user checks a job's GLB models in 3D and saves a head
 * placement to the server. ShowAsync creates the popup, calls Build to lay out the UI and preview
 * camera, awaits LoadAsync to import the models into an off-screen scene, then polls until
 * SubmitAsync sets finished. A job whose status is "AwaitingConnection" loads one connected model
 * for review only; any other status loads the body and head separately so the head can be moved
 * and a neck cut region edited. The values array is the single source for every slider, input box
 * and the head pivot, and Sync pushes it to all three. Update re-aims the orthographic camera
 * every frame from the yaw, pitch, zoom and pan fields.
 */
using System;
using System.Globalization;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// 同一JobのGLBを3D確認し、手動配置を保存します。
public sealed class RM_GenerationPlacementPopup : MonoBehaviour
{
    /// <summary>
    /// Both the preview camera's culling mask and the preview light's culling mask use this layer,
    /// so only the loaded models are drawn and lit in the render texture.
    /// </summary>
    private const int ModelLayer = 31;
    private const int ModelLayerMask = 1 << ModelLayer;
    private bool showCenterLine = true;
    /// <summary>
    /// Slot 0 holds the head or connected-model importer and slot 1 the body importer; OnDestroy
    /// disposes whichever are set.
    /// </summary>
    private readonly GLTFast.GltfImport[] importers = new GLTFast.GltfImport[2];
    private GameObject sceneRoot; private Transform headPivot; private Camera previewCamera;
    private RenderTexture texture; private Bounds bounds; private Vector3 pivot;
    /// <summary>
    /// yaw and pitch are orbit angles in degrees, zoom divides the orthographic size (kept in 0.4
    /// to 12 by Zoom), and pan is a world-space offset added to the camera focus.
    /// </summary>
    private float yaw, pitch, zoom = 1f; private Vector3 pan;
    /// <summary>
    /// loaded gates Update and most submissions, sending blocks overlapping posts, finished ends
    /// the wait in ShowAsync, syncing mutes control listeners during Sync, and savedAndClosed
    /// becomes ShowAsync's result.
    /// </summary>
    private bool loaded, sending, finished, syncing, savedAndClosed;
    private RM_CloudStreamingApiConfig config;
    private RM_CloudAituberGenerationJob job;
    private RM_ManualPlacement state;
    private CancellationToken token;
    private TMPro.TMP_Text notice;
    private Button confirm, back, trim, saveClose;
    private RectTransform placementControls, cutControls;
    private bool editingCut;
    /// <summary>
    /// Serialized request, built once per attempt and reused on resend, so a retried post keeps the
    /// same actionId and revision; while it is non-null every edit to the controls is ignored.
    /// </summary>
    private string pendingJson;
    private RectTransform previewSurface, centerLine;
    private TMPro.TMP_Text centerLineLabel;
    /// <summary>
    /// Slots 0 to 6 are the head transform (left-right, up-down, front-back and scale in percent,
    /// then three rotations in degrees) and slots 7 to 10 are the cut (height, width, depth, depth
    /// offset in percent).
    /// </summary>
    private readonly Slider[] sliders = new Slider[11];
    private readonly TMPro.TMP_InputField[] inputs = new TMPro.TMP_InputField[11];
    private readonly float[] values = new float[11];
    /// <summary>
    /// Typed values are clamped into these per-slot ranges; for example entering 300 for scale
    /// (slot 3) stores 250.
    /// </summary>
    private readonly float[] minimum = new[] { -200f, -200f, -200f, 25f, -180f, -180f, -180f, 0f, 30f, 30f, -50f };
    private readonly float[] maximum = new[] { 200f, 200f, 200f, 250f, 180f, 180f, 180f, 30f, 200f, 200f, 50f };

    /// <summary>
    /// Returns true only when a "save" post succeeds; a successful connect, approve, edit or trim,
    /// or a 409 response, returns false. Cancelling ct throws out of the wait, and the finally
    /// block destroys the popup, which triggers OnDestroy cleanup.
    /// </summary>
    public static async UniTask<bool> ShowAsync(
        RM_CloudStreamingApiConfig config,
        RM_CloudAituberGenerationJob job,
        CancellationToken ct)
    {
        // Jobs flagged as needing connection support are handed to the support popup and its
        // result returned without building this one.
        if (job.manualPlacement?.RequiresConnectionSupport == true)
        {
            return await RM_GenerationSupportPopup.ShowAsync(config, job, ct);
        }

        var root = new GameObject("GenerationPlacement", typeof(RectTransform));
        var view = root.AddComponent<RM_GenerationPlacementPopup>();
        // These fields must be set before Build, which reads job.status and dereferences state, so
        // job.manualPlacement must be non-null on this path.
        view.config = config; view.job = job; view.state = job.manualPlacement; view.token = ct;
        try
        {
            view.Build();
            await view.LoadAsync();
            // WaitUntil checks the flag once per Update; only SubmitAsync sets it.
            await UniTask.WaitUntil(() => view.finished, PlayerLoopTiming.Update, ct);
            return view.savedAndClosed;
        }
        finally { Destroy(root); }
    }

    /// <summary>
    /// True in connection mode, or when a head cut exists, or when connection is not blocked;
    /// placement is therefore refused only when connectionBlocked is true and no head cut was
    /// given.
    /// </summary>
    private bool CanConnect => IsConnection || state?.headCut != null || state?.connectionBlocked != true;

    private bool IsConnection => job.status == "AwaitingConnection";

    /// <summary>
    /// Stretches the new rect to the given anchor fractions with zero offsets, so every layout
    /// position here is a fraction of its parent.
    /// </summary>
    private RectTransform Box(Transform parent, string name, Vector2 min, Vector2 max)
    {
        var b = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        b.SetParent(parent, false); b.anchorMin = min; b.anchorMax = max;
        b.offsetMin = b.offsetMax = Vector2.zero;
        return b;
    }

    private TMPro.TMP_Text Label(Transform parent, string text, Vector2 min, Vector2 max, float size = 20f)
    {
        var t = Box(parent, "Label", min, max).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        // Loads the font from Resources on each label and falls back to the TMP default font when
        // the asset is absent.
        t.font = Resources.Load<TMPro.TMP_FontAsset>("Fonts & Materials/irohamaru-Medium SDF") ??
                 TMPro.TMP_Settings.defaultFontAsset;
        t.text = text; t.fontSize = size; t.color = Color.white;
        t.alignment = TMPro.TextAlignmentOptions.Center; t.raycastTarget = false;
        return t;
    }

    private Button AddButton(string text, Vector2 min, Vector2 max, Action action)
    {
        // Buttons always attach to the popup root, so their anchors are fractions of the whole
        // screen rather than of a panel.
        var r = Box(transform, text, min, max);
        r.gameObject.AddComponent<Image>().color = new Color(0.18f, 0.26f, 0.36f);
        var b = r.gameObject.AddComponent<Button>();
        Label(r, text, Vector2.zero, Vector2.one);
        b.onClick.AddListener(() => action());
        return b;
    }

    private void Build()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        // The highest sorting order puts this canvas over other overlay canvases, and the scaler
        // lays everything out against a 1600x900 reference.
        canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = short.MaxValue;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1600f, 900f);
        gameObject.AddComponent<GraphicRaycaster>();
        // The full-screen opaque image darkens the backdrop and takes raycasts so clicks do not
        // reach UI underneath.
        gameObject.AddComponent<Image>().color = new Color(0.07f, 0.08f, 0.1f);

        Label(transform, IsConnection
                ? RM_Loc.T("首の接続結果をご確認ください")
                : RM_Loc.T("頭の大きさ・位置を調整してください"),
            new Vector2(0.02f, 0.93f), new Vector2(0.98f, 0.99f), 30f);
        var preview = Box(transform, "Preview", new Vector2(0.015f, 0.17f), new Vector2(0.735f, 0.92f));
        var img = Box(preview, "Image", Vector2.zero, Vector2.one);
        previewSurface = img;
        var raw = img.gameObject.AddComponent<RawImage>();
        // 1440x960 has the same 1.5 ratio as the AspectRatioFitter below, so the preview is
        // letterboxed inside its panel instead of stretched.
        texture = new RenderTexture(1440, 960, 24);
        texture.Create(); raw.texture = texture;
        var aspect = img.gameObject.AddComponent<AspectRatioFitter>();
        aspect.aspectMode = AspectRatioFitter.AspectMode.FitInParent; aspect.aspectRatio = 1.5f;
        var drag = img.gameObject.AddComponent<PlacementDrag>(); drag.owner = this;
        // Clips the neck center line overlay so it cannot draw outside the preview image.
        img.gameObject.AddComponent<RectMask2D>();
        // Anchored at the image center, so the anchoredPosition set in UpdateCenterLine is an
        // offset from the middle of the preview.
        centerLine = Box(img, "NeckCenterLine", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
        var lineImage = centerLine.gameObject.AddComponent<Image>();
        lineImage.color = new Color(0.2f, 0.9f, 1f, 0.85f);
        lineImage.raycastTarget = false;
        centerLine.gameObject.SetActive(false);
        // The toggle starts with an empty caption that UpdateCenterLineLabel fills, and it stays
        // disabled when the job has no usable neck center.
        var lineButton = AddButton("", new Vector2(0.48f, 0.867f), new Vector2(0.72f, 0.912f),
            () =>
            {
                showCenterLine = !showCenterLine;
                UpdateCenterLineLabel();
            });
        centerLineLabel = lineButton.GetComponentInChildren<TMPro.TMP_Text>();
        lineButton.interactable = HasNeckCenter;
        UpdateCenterLineLabel();

        var cameraObject = new GameObject("PlacementCamera");
        cameraObject.transform.SetParent(transform, false);
        previewCamera = cameraObject.AddComponent<Camera>();
        previewCamera.targetTexture = texture; previewCamera.orthographic = true;
        previewCamera.cullingMask = ModelLayerMask;
        previewCamera.clearFlags = CameraClearFlags.SolidColor;
        previewCamera.backgroundColor = new Color(0.22f, 0.23f, 0.25f);
        previewCamera.nearClipPlane = 0.01f; previewCamera.farClipPlane = 100f;
        RM_ModelPreviewCameraUtility.ConfigureForModelPreview(previewCamera, "GenerationPlacement");

        // View presets only change the angles; Update applies them on the next frame.
        AddButton(RM_Loc.T("正面"), new Vector2(0.02f, 0.105f), new Vector2(0.13f, 0.16f),
            () => { yaw = 0f; pitch = 0f; });
        AddButton(RM_Loc.T("側面"), new Vector2(0.14f, 0.105f), new Vector2(0.25f, 0.16f),
            () => { yaw = 90f; pitch = 0f; });
        AddButton(RM_Loc.T("斜め"), new Vector2(0.26f, 0.105f), new Vector2(0.37f, 0.16f),
            () => { yaw = 30f; pitch = 10f; });
        // 0.8 and 1.25 are reciprocals, so one press of each returns to the same zoom unless the
        // clamp in Zoom intervened.
        AddButton("−", new Vector2(0.39f, 0.105f), new Vector2(0.45f, 0.16f), () => Zoom(0.8f));
        AddButton("＋", new Vector2(0.46f, 0.105f), new Vector2(0.52f, 0.16f), () => Zoom(1.25f));
        // Resets only the camera; the head placement values are left as they are.
        AddButton(RM_Loc.T("視点を戻す"), new Vector2(0.54f, 0.105f), new Vector2(0.72f, 0.16f),
            () => { zoom = 1f; pan = Vector3.zero; yaw = pitch = 0f; });
        const string hiddenPartNotice = "頭側の3Dモデルの首から下（肩・服など。髪は残ります）は、" +
                                        "接続のときに削除され、胴体側が残ります。" +
                                        "顔と首が胴体の首の真上に来るように合わせてください" +
                                        "（頭側の肩・服には合わせなくて大丈夫です）。";
        const string hiddenPartNoticeAfterConnection = "頭側の3Dモデルの首から下（肩・服など）は削除し、" +
                                                        "胴体側を残して接続しています。" +
                                                        "首元をご確認ください。";
        Label(preview,
            IsConnection
                ? RM_Loc.T("左ドラッグ：視点を回転　右・中ドラッグ：視点を移動　" +
                           "ホイール：拡大・縮小\n" +
                           hiddenPartNoticeAfterConnection)
                : RM_Loc.T("左ドラッグ：視点を回転　右・中ドラッグ：視点を移動　" +
                           "ホイール：拡大・縮小\n" +
                           "頭の位置・大きさは右側のスライダーや数値入力で調整できます。\n" +
                           hiddenPartNotice),
            new Vector2(0.015f, 0f), new Vector2(0.985f, 0.16f), 17f).alignment =
            TMPro.TextAlignmentOptions.BottomLeft;
        if (!IsConnection)
        {
            var removeNotice = Label(preview,
                RM_Loc.T("頭側の3Dモデルの首から下（肩・服など）は、" +
                         "接続時に削除されます"),
                new Vector2(0.015f, 0.93f), new Vector2(0.63f, 0.995f), 17f);
            removeNotice.color = new Color(1f, 0.84f, 0.3f);
            removeNotice.alignment = TMPro.TextAlignmentOptions.TopLeft;
        }
        // Without a saved transform the head starts at zero offset and 100% scale. Controls are
        // created later in Build, so this call only fills values; they appear in the controls at
        // the next Sync from SetCut or from LoadAsync.
        var t = state.transform ?? new RM_ManualTransform { scale = 1f };
        SetTransform(t);

        if (!IsConnection)
        {
            // Two overlapping full-screen containers act as tabs, and ShowCut activates exactly
            // one of them.
            placementControls = Box(transform, "PlacementControls", Vector2.zero, Vector2.one);
            cutControls = Box(transform, "CutControls", Vector2.zero, Vector2.one);
            // The tab buttons and cut controls exist only when the server supplied a head cut.
            if (state.headCut != null)
            {
                AddButton(RM_Loc.T("頭の配置"), new Vector2(0.75f, 0.85f), new Vector2(0.86f, 0.91f),
                    () => ShowCut(false));
                AddButton(RM_Loc.T("肩の切り分け"), new Vector2(0.87f, 0.85f), new Vector2(0.98f, 0.91f),
                    () => ShowCut(true));
            }
            Label(placementControls, RM_Loc.T("移動：頭の高さに対する% / 拡大：% / 回転：度"),
                new Vector2(0.75f, 0.80f), new Vector2(0.98f, 0.85f), 15f);
            var names = new[]
            {
                RM_Loc.T("左右"), RM_Loc.T("上下"), RM_Loc.T("前後"),
                RM_Loc.T("拡大率"), RM_Loc.T("傾き X"), RM_Loc.T("向き Y"), RM_Loc.T("傾き Z")
            };
            // Seven rows for slots 0 to 6, each 0.09 of screen height below the previous one, so
            // the last row's top sits at 0.25.
            for (var i = 0; i < 7; i++) BuildControl(placementControls, i, names[i], 0.79f - i * 0.09f);
            if (state.headCut != null)
            {
                Label(cutControls,
                    RM_Loc.T("自然な首を残し、頭側の肩を取り除きます。\n" +
                             "高さ・前後：頭の高さに対する%\n" +
                             "幅・奥行き：自動検出した範囲に対する%\n" +
                             "高さを増やすと、首を長く残します。"),
                    new Vector2(0.75f, 0.65f), new Vector2(0.98f, 0.84f), 17f);
                var cutNames = new[]
                {
                    RM_Loc.T("顎からの高さ"), RM_Loc.T("範囲の幅"), RM_Loc.T("範囲の奥行き"), RM_Loc.T("範囲の前後")
                };
                // Cut rows use slots 7 to 10 with a 0.095 step, so their tops run from 0.64 down
                // to 0.355.
                for (var i = 0; i < 4; i++) BuildControl(cutControls, i + 7, cutNames[i], 0.64f - i * 0.095f);
                // A successful trim post also sets finished and closes the popup like the other
                // actions.
                trim = AddButton(RM_Loc.T("切り分けをプレビューに反映"),
                    new Vector2(0.75f, 0.17f), new Vector2(0.98f, 0.23f), () => SubmitAsync("trim").Forget());
                SetCut(state.headCut);
            }
            // Opens on the placement tab; this also hides the trim button until the cut tab is
            // chosen.
            ShowCut(false);
            AddButton(RM_Loc.T("表示中の設定を初期値に戻す"), new Vector2(0.75f, 0.105f), new Vector2(0.98f, 0.16f),
                () =>
                {
                    // Resets are ignored while a post is running or a payload is waiting to be
                    // resent.
                    if (sending || pendingJson != null)
                    {
                        return;
                    }
                    if (editingCut)
                    {
                        // Prefers the cut the server first detected and falls back to the current
                        // server cut; SetCut ignores null.
                        SetCut(state.initialHeadCut ?? state.headCut);
                    }
                    else
                    {
                        SetTransform(new RM_ManualTransform { scale = 1f });
                    }
                });
        }
        else
        {
            Label(transform, RM_Loc.T("正面・側面から\n首元を確認してください。\n\n気になる場合は調整に戻れます。\nOKでリギングへ進みます。\n\n一時保存して閉じた後は、\nホームの「生成途中から再開」\nから戻れます。"),
                new Vector2(0.75f, 0.35f), new Vector2(0.98f, 0.8f), 20f);
        }
        // The notice line is overwritten by LoadAsync with load results and by SubmitAsync with
        // save progress or errors.
        notice = Label(transform, RM_Loc.T("モデルを読み込み中…"), new Vector2(0.02f, 0.06f), new Vector2(0.98f, 0.102f), 17f);
        back = AddButton(IsConnection ? RM_Loc.T("調整に戻る") : RM_Loc.T("一時保存して閉じる"),
            new Vector2(0.02f, 0.01f), new Vector2(IsConnection ? 0.30f : 0.61f, 0.057f),
            () => SubmitAsync(IsConnection ? "edit" : "save").Forget());
        // Action buttons stay disabled until LoadAsync enables them; if loading fails only the
        // leave buttons come back.
        back.interactable = false;
        if (IsConnection)
        {
            saveClose = AddButton(RM_Loc.T("一時保存して閉じる"),
                new Vector2(0.32f, 0.01f), new Vector2(0.61f, 0.057f),
                () => SubmitAsync("save").Forget());
            saveClose.interactable = false;
        }
        confirm = AddButton(IsConnection ? RM_Loc.T("OK：リギングへ進む") : RM_Loc.T("この配置で首を接続"),
            new Vector2(0.63f, 0.01f), new Vector2(0.98f, 0.057f),
            () => SubmitAsync(IsConnection ? "approve" : "connect").Forget());
        confirm.interactable = false;
    }

    /// <summary>
    /// Builds one row with a label, a numeric input in the top half and a slider in the bottom
    /// half; the closures capture i so both controls write the same values slot.
    /// </summary>
    private void BuildControl(Transform parent, int i, string name, float top)
    {
        var row = Box(parent, name, new Vector2(0.75f, top - 0.083f), new Vector2(0.98f, top));
        Label(row, name, new Vector2(0f, 0.5f), new Vector2(0.38f, 1f), 18f);
        var inputRect = Box(row, "Value", new Vector2(0.40f, 0.5f), Vector2.one);
        inputRect.gameObject.AddComponent<Image>().color = new Color(0.13f, 0.15f, 0.18f);
        var input = inputRect.gameObject.AddComponent<TMPro.TMP_InputField>(); inputs[i] = input;
        var text = Label(inputRect, "", new Vector2(0.04f, 0f), new Vector2(0.96f, 1f), 19f) as TMPro.TextMeshProUGUI;
        input.textViewport = inputRect; input.textComponent = text;
        input.contentType = TMPro.TMP_InputField.ContentType.DecimalNumber;
        RM_TmpInputPasteHelper.Attach(input, null);
        input.onEndEdit.AddListener(v =>
        {
            // Ignores echoes from Sync and any edit while a post is running or pending.
            if (syncing || sending || pendingJson != null)
            {
                return;
            }
            // Parses with the invariant culture so "1.5" is read the same on every locale;
            // unparsable or non-finite text leaves the slot unchanged, and the Sync below rewrites
            // the box with the old value.
            if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) &&
                !float.IsNaN(parsed) && !float.IsInfinity(parsed))
            {
                values[i] = Mathf.Clamp(parsed, minimum[i], maximum[i]);
            }
            Sync();
        });
        var sliderRect = Box(row, "Slider", new Vector2(0.02f, 0.05f), new Vector2(0.98f, 0.43f));
        sliderRect.gameObject.AddComponent<Image>().color = new Color(0.25f, 0.28f, 0.32f);
        var slider = sliderRect.gameObject.AddComponent<Slider>(); sliders[i] = slider;
        // The left-right slider covers only -20 to 20 while typed input allows -200 to 200; typing
        // 150 stores 150 and the slider just rests at its right end.
        slider.minValue = i == 0 ? -20f : minimum[i]; slider.maxValue = i == 0 ? 20f : maximum[i];
        var area = Box(sliderRect, "HandleArea", new Vector2(0.03f, 0f), new Vector2(0.97f, 1f));
        var handle = Box(area, "Handle", Vector2.zero, Vector2.one);
        handle.sizeDelta = new Vector2(18f, 0f);
        var handleImage = handle.gameObject.AddComponent<Image>();
        handleImage.color = new Color(0.3f, 0.75f, 0.95f);
        slider.handleRect = handle; slider.targetGraphic = handleImage; slider.direction = Slider.Direction.LeftToRight;
        // Slider moves are stored unclamped because the slider's own range already bounds them.
        slider.onValueChanged.AddListener(v =>
        {
            if (syncing || sending || pendingJson != null)
            {
                return;
            }
            values[i] = v;
            Sync();
        });
    }

    private void ShowCut(bool show)
    {
        // The trim button is null when no head cut exists, so it is toggled only when present.
        editingCut = show;
        placementControls.gameObject.SetActive(!show);
        cutControls.gameObject.SetActive(show);
        if (trim != null) trim.gameObject.SetActive(show);
    }

    private void SetCut(RM_HeadCut cut)
    {
        if (cut == null) return;
        // The server stores fractions and the controls show percent, so a height of 0.2 appears as
        // 20.
        values[7] = cut.height * 100f; values[8] = cut.width * 100f;
        values[9] = cut.depth * 100f; values[10] = cut.depthOffset * 100f;
        Sync();
    }

    private RM_HeadCut CurrentCut()
    {
        // Connection mode sends back the server's cut unchanged; placement mode sends null when no
        // cut was offered, otherwise a cut rebuilt from slots 7 to 10.
        return IsConnection
            ? state.headCut
            : state.headCut == null
            ? null
            : new RM_HeadCut
            {
                height = values[7] / 100f, width = values[8] / 100f,
                depth = values[9] / 100f, depthOffset = values[10] / 100f
            };
    }

    private void SetTransform(RM_ManualTransform t)
    {
        // Position and scale fractions become percent (x 0.05 shows as 5); rotations stay in
        // degrees.
        values[0] = t.x * 100f; values[1] = t.y * 100f; values[2] = t.z * 100f; values[3] = t.scale * 100f;
        values[4] = t.rx; values[5] = t.ry; values[6] = t.rz;
        Sync();
    }

    private RM_ManualTransform Current() => new RM_ManualTransform
    {
        x = values[0] / 100f, y = values[1] / 100f, z = values[2] / 100f, scale = values[3] / 100f,
        rx = values[4], ry = values[5], rz = values[6]
    };

    private void Sync()
    {
        // The flag keeps the input and slider listeners from writing back while controls are
        // refreshed.
        syncing = true;
        for (var i = 0; i < 11; i++)
        {
            if (sliders[i] != null) sliders[i].SetValueWithoutNotify(values[i]);
            if (inputs[i] != null) inputs[i].SetTextWithoutNotify(values[i].ToString("0.000", CultureInfo.InvariantCulture));
        }
        syncing = false;
        // headPivot exists only after the head loads in placement mode, so before that Sync just
        // refreshes controls.
        if (headPivot != null)
        {
            var t = Current();
            // Offsets are fractions of the head height with x mirrored like the pivot; for example
            // x of 10% with a head height of 0.3 moves the pivot 0.03 toward negative x.
            headPivot.localPosition = pivot + new Vector3(-t.x, t.y, t.z) * state.headHeight;
            headPivot.localScale = Vector3.one * t.scale;
            // Y and Z rotations are negated to match the mirrored x axis used for positions.
            headPivot.localRotation = Quaternion.Euler(t.rx, -t.ry, -t.rz);
        }
    }

    private async UniTask LoadPart(string url, int index, Transform parent)
    {
        // An empty URL is reported as a missing adjustment model rather than attempted.
        if (string.IsNullOrEmpty(url)) throw new Exception(RM_Loc.T("調整用モデルがありません。"));
        importers[index] = RM_GltfRuntimeLoader.CreateGltfImport();
        if (!await importers[index].Load(url)) throw new Exception(RM_Loc.T("モデルを読み込めませんでした。"));
        // Cancellation is checked after each await because the importer calls are not given the
        // token.
        token.ThrowIfCancellationRequested();
        if (!await importers[index].InstantiateMainSceneAsync(parent)) throw new Exception(RM_Loc.T("モデルを表示できませんでした。"));
        token.ThrowIfCancellationRequested();
    }

    private async UniTask LoadAsync()
    {
        try
        {
            // The pivot must be exactly three numbers; otherwise loading stops with a missing-data
            // message.
            if (state?.pivot == null || state.pivot.Length != 3) throw new Exception(RM_Loc.T("調整情報がありません。"));
            sceneRoot = new GameObject("PlacementModel");
            // The model root is not parented under the popup, which is why OnDestroy destroys it
            // separately; the camera frames it by bounds, so this offset does not change the view.
            sceneRoot.transform.position = new Vector3(100f, 100f, 100f);
            // x is negated, the same mirroring applied to the neck center and to head offsets in
            // Sync.
            pivot = new Vector3(-state.pivot[0], state.pivot[1], state.pivot[2]);
            if (IsConnection)
            {
                await LoadPart(state.connected?.url, 0, sceneRoot.transform);
            }
            else
            {
                var body = new GameObject("Body"); body.transform.SetParent(sceneRoot.transform, false);
                await LoadPart(state.body?.url, 1, body.transform);
                headPivot = new GameObject("HeadPivot").transform;
                headPivot.SetParent(sceneRoot.transform, false); headPivot.localPosition = pivot;
                var head = new GameObject("Head").transform;
                head.SetParent(headPivot, false);
                // Offsetting the head by -pivot keeps it where it was imported while headPivot has
                // no transform, and makes rotation and scale happen around the pivot point.
                head.localPosition = -pivot;
                await LoadPart(state.head?.url, 0, head);
                var pt = state.transform ?? new RM_ManualTransform { scale = 1f };
                // Called once headPivot exists, so Sync now moves the head and fills the controls
                // with the saved transform.
                SetTransform(pt);
            }
            // Every object under the root, including inactive ones, moves to the preview layer so
            // the camera and light pick it up.
            foreach (var child in sceneRoot.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = ModelLayer;
            // Disabling animators keeps the models in their imported pose while being inspected.
            foreach (var animator in sceneRoot.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            var renderers = sceneRoot.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) throw new Exception(RM_Loc.T("描画対象がありません。"));
            // Seeding from the first renderer keeps the world origin out of the box; the bounds
            // are taken once here with the initial head transform and are not refitted after later
            // edits.
            bounds = renderers[0].bounds;
            foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            var lightObject = new GameObject("PlacementLight");
            lightObject.transform.SetParent(sceneRoot.transform, false);
            lightObject.transform.rotation = Quaternion.Euler(30f, 150f, 0f);
            var light = lightObject.AddComponent<Light>(); light.type = LightType.Directional;
            light.intensity = 1f; light.cullingMask = ModelLayerMask;
            // Confirm follows CanConnect, so a blocked placement without a head cut can still be
            // saved but not connected.
            loaded = true; confirm.interactable = CanConnect; back.interactable = true;
            if (saveClose != null) saveClose.interactable = true;
            if (trim != null) trim.interactable = true;
            // Notice priority: a blocked connection first, then a server warning, then an
            // unapplied cut, and otherwise the navigation hint.
            notice.text = state.connectionBlocked
                ? RM_Loc.T("{0}\nモデル・保存済みの配置は保持しています。修正版の反映後に再開できます。",
                    string.IsNullOrEmpty(state.warning)
                        ? RM_Loc.T("首の接続面を検出できていません。")
                        : RM_Loc.TServerMessage(state.warning, RM_Loc.T("首の接続面を検出できていません。")))
                : !string.IsNullOrEmpty(state.warning)
                ? RM_Loc.TServerMessage(state.warning,
                    IsConnection
                        ? RM_Loc.T("首元の形と色を正面・側面・背面から確認し、問題がなければ確定してください。")
                        : RM_Loc.T("首元に確認が必要な箇所があります。接続後に正面・側面・背面からご確認ください。"))
                : state.headCut != null && !state.headCutApplied
                ? RM_Loc.T("切り分け設定は未反映です。反映ボタンで形状を確認してください。")
                : RM_Loc.T("ホイールで拡大縮小、ドラッグで回転、中・右ドラッグで視点移動できます。");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { notice.text = RM_Loc.T("{0} 画面を開き直して再度お試しください。", e.Message); back.interactable = true; if (saveClose != null) saveClose.interactable = true; }
    }

    /// <summary>
    /// Zoom is kept between 0.4 and 12; for example 10 times 1.25 stops at 12.
    /// </summary>
    private void Zoom(float factor) => zoom = Mathf.Clamp(zoom * factor, 0.4f, 12f);

    private void Update()
    {
        if (!loaded) return;
        // Past zoom 1 the focus rises by extents.y * 0.62 * (1 - 1/zoom); at zoom 2 that is 0.31
        // of the half-height, so zooming in drifts toward the upper part of the model.
        var focus = bounds.center + pan + Vector3.up * (zoom > 1f ? bounds.extents.y * 0.62f * (1f - 1f / zoom) : 0f);
        // The camera sits at least 3 units away, or twice the bounds diagonal if larger; being
        // orthographic, distance only keeps the model inside the clip planes.
        previewCamera.transform.position = focus + Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward *
            Mathf.Max(3f, bounds.size.magnitude * 2f);
        previewCamera.transform.LookAt(focus);
        // Fits whichever of height or width is tighter with an 8% margin; half-height 1,
        // half-width 0.5 and aspect 1.5 give max(1, 0.33) * 1.08 = 1.08 at zoom 1.
        previewCamera.orthographicSize = Mathf.Max(bounds.extents.y, bounds.extents.x / previewCamera.aspect) * 1.08f / zoom;
        UpdateCenterLine();
    }

    /// <summary>
    /// Requires exactly three finite numbers, so a missing or partial neck center disables the
    /// line.
    /// </summary>
    private bool HasNeckCenter =>
        state?.neckCenter?.Length == 3 &&
        Array.TrueForAll(state.neckCenter, v => !float.IsNaN(v) && !float.IsInfinity(v));

    private void UpdateCenterLineLabel()
    {
        if (centerLineLabel != null)
        {
            centerLineLabel.text = !HasNeckCenter
                ? RM_Loc.T("首の中心線：基準未取得")
                : showCenterLine
                ? RM_Loc.T("首の中心線：ON（水色）")
                : RM_Loc.T("首の中心線：OFF");
        }
    }

    private void UpdateCenterLine()
    {
        // The line is hidden when toggled off or when no valid neck center exists.
        if (!showCenterLine || !HasNeckCenter)
        {
            centerLine.gameObject.SetActive(false);
            return;
        }
        var c = state.neckCenter;
        // The neck center is placed in the model root's space, so the line marks the body's neck
        // and does not follow head edits.
        var world = sceneRoot.transform.TransformPoint(new Vector3(-c[0], c[1], c[2]));
        // Projects points 1.3 head heights above and 0.75 below the neck center to get the line's
        // two ends in viewport space.
        var upper = previewCamera.WorldToViewportPoint(world + Vector3.up * state.headHeight * 1.3f);
        var lower = previewCamera.WorldToViewportPoint(world - Vector3.up * state.headHeight * 0.75f);
        // A non-positive z means a point lies behind the camera, where the viewport position is
        // not meaningful, so the line is hidden.
        if (upper.z <= 0f || lower.z <= 0f)
        {
            centerLine.gameObject.SetActive(false);
            return;
        }
        var size = ((RectTransform)previewSurface).rect.size;
        var delta = new Vector2((upper.x - lower.x) * size.x, (upper.y - lower.y) * size.y);
        centerLine.anchoredPosition = new Vector2(((upper.x + lower.x) * 0.5f - 0.5f) * size.x,
            ((upper.y + lower.y) * 0.5f - 0.5f) * size.y);
        centerLine.sizeDelta = new Vector2(2f, delta.magnitude);
        centerLine.localRotation = Quaternion.Euler(0f, 0f,
            Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg - 90f);
        centerLine.gameObject.SetActive(true);
    }

    private async UniTask SubmitAsync(string action)
    {
        // Ignores re-entry, allows only leaving actions before models load, and refuses connect
        // when CanConnect is false.
        if (sending || (!loaded && action != "edit" && action != "save") ||
            (action == "connect" && !CanConnect))
        {
            return;
        }
        if (pendingJson == null)
        {
            // The payload is frozen at the first attempt; connection mode reposts the server's
            // stored transform rather than the values array.
            pendingJson = JsonUtility.ToJson(new RM_ManualPlacementAction
            {
                revision = state.revision, actionId = Guid.NewGuid().ToString(),
                action = action, transform = IsConnection ? state.transform : Current(), headCut = CurrentCut()
            });
        }
        // Every control is disabled for the duration of the post.
        sending = true; confirm.interactable = back.interactable = false;
        if (saveClose != null) saveClose.interactable = false;
        if (trim != null) trim.interactable = false;
        for (var i = 0; i < 11; i++)
        {
            if (inputs[i] != null) inputs[i].interactable = false;
            if (sliders[i] != null) sliders[i].interactable = false;
        }
        notice.text = RM_Loc.T("調整結果を保存中…");
        // A cancelled post returns quietly; any other failure, including an error status other
        // than 409 or 410, shows a resend message and keeps pendingJson for the retry.
        var resumeExpired = false;
        try
        {
            // Posts to the job's placement endpoint with the job id URL-escaped.
            var result = await RM_CloudStreamingClient.PostJsonAsync(config,
                "/app/aituber-generation-jobs/" + Uri.EscapeDataString(job.jobId) + "/placement",
                pendingJson, token);
            if (!result.ok)
            {
                // A 410 marks the resume window as expired and drops the cached payload, leaving
                // the popup open.
                if (result.statusCode == 410)
                {
                    resumeExpired = true;
                    pendingJson = null;
                    notice.text = RM_Loc.T("全身ver2の再開受付期間は終了しました。");
                }
                else if (result.statusCode == 409)
                {
                    // A 409 closes the popup without marking it saved, so ShowAsync returns false.
                    finished = true;
                }
                else throw new Exception();
            }
            else
            {
                // Only a successful save makes ShowAsync return true.
                savedAndClosed = action == "save";
                finished = true;
            }
        }
        catch (OperationCanceledException) { return; }
        catch { notice.text = RM_Loc.T("通信を確認できませんでした。同じ操作を再送してください。"); }
        finally
        {
            sending = false;
            // After an attempt only the button that sent it comes back, so a failed connect
            // re-enables confirm alone and the resend carries the same pendingJson; inputs and
            // sliders stay disabled.
            confirm.interactable = !resumeExpired && loaded && CanConnect && (action == "connect" || action == "approve");
            // After an expired resume, back returns only in placement mode, and saveClose and the
            // placement back button stay usable for saving.
            back.interactable = resumeExpired && !IsConnection || action == "edit" || (!IsConnection && action == "save");
            if (saveClose != null)
                saveClose.interactable = resumeExpired || action == "save";
            if (trim != null)
                trim.interactable = !resumeExpired && loaded && action == "trim";
        }
    }

    private void OnDestroy()
    {
        // The model root lives outside this hierarchy, so it is destroyed here along with the
        // importers and the render texture.
        if (sceneRoot != null) Destroy(sceneRoot);
        foreach (var i in importers) i?.Dispose();
        if (texture != null) { texture.Release(); Destroy(texture); }
    }

    /// <summary>
    /// Input handler on the preview image that writes straight into the owner's camera fields.
    /// </summary>
    private sealed class PlacementDrag : MonoBehaviour, IDragHandler, IScrollHandler
    {
        public RM_GenerationPlacementPopup owner;
        /// <summary>
        /// Each wheel notch multiplies zoom by 1.15 or divides by it, still clamped by Zoom.
        /// </summary>
        public void OnScroll(PointerEventData e) => owner.Zoom(Mathf.Pow(1.15f, e.scrollDelta.y));
        public void OnDrag(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Right || e.button == PointerEventData.InputButton.Middle)
            {
                // Pan is scaled by the orthographic size so drag speed matches the current zoom,
                // and the negative sign makes the model follow the pointer.
                owner.pan += (-owner.previewCamera.transform.right * e.delta.x -
                    owner.previewCamera.transform.up * e.delta.y) *
                    owner.previewCamera.orthographicSize * 0.002f;
                return;
            }
            // Left drag turns 0.35 degrees of yaw per pixel and 0.25 of pitch, with pitch held
            // within ±80 so the camera never reaches straight above or below.
            owner.yaw += e.delta.x * 0.35f;
            owner.pitch = Mathf.Clamp(owner.pitch + e.delta.y * 0.25f, -80f, 80f);
        }
    }
}
