/*
 * Shows a full-screen review overlay for a generated model and posts an accept decision for its
 * job. ShowAsync builds the UI, loads the model, waits until the server accepts the decision, then
 * destroys the overlay. Build creates three cameras, each rendering into its own texture.
 * LoadAsync imports the glTF far from the origin on layer 31 and measures its bounds. Update
 * re-aims the cameras every frame from those bounds, the yaw and the zoom. CompleteAsync posts the
 * decision, and OnDestroy releases the imported data and the textures.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Read-only preview of a generated model.
/// Shows front, side and a draggable view plus one primary confirmation, then releases its resources.
/// </summary>
public sealed class RM_GenerationReviewPopup : MonoBehaviour
{
    GLTFast.GltfImport importer;
    GameObject model;
    /// <summary>
    /// Combined world bounds of all renderers in the model; Update reads it only after loaded is
    /// set.
    /// </summary>
    Bounds bounds;
    /// <summary>
    /// Index 0 is the front view, 1 the side view and 2 the view that follows yaw.
    /// </summary>
    readonly Camera[] cameras = new Camera[3];
    readonly RenderTexture[] textures = new RenderTexture[3];
    /// <summary>
    /// yaw is in degrees and changed by dragging; zoom is either 1 or 2.5, toggled by the button.
    /// </summary>
    float yaw = 25f, zoom = 1f;
    /// <summary>
    /// finished ends the wait in ShowAsync; sending blocks a second post while one is in flight.
    /// </summary>
    bool loaded, sending, finished;
    Button accept;
    TMP_Text notice;
    RM_CloudStreamingApiConfig config;
    string jobId;
    System.Threading.CancellationToken token;

    public static async UniTask ShowAsync(RM_CloudStreamingApiConfig config, RM_CloudAituberGenerationJob job, System.Threading.CancellationToken ct)
    {
        var root = new GameObject("GenerationReview", typeof(RectTransform));
        var view = root.AddComponent<RM_GenerationReviewPopup>();
        view.config = config; view.jobId = job.jobId; view.token = ct;
        try
        {
            view.Build();
            // Prefers the rigged GLB and falls back to the generated one; if both are missing,
            // LoadAsync gets null and shows its failure notice.
            await view.LoadAsync(job.assets?.riggedGlb?.url ?? job.assets?.generatedGlb?.url);
            // Cancellation makes this throw; either way the finally destroys root, which runs
            // OnDestroy.
            await UniTask.WaitUntil(() => view.finished, PlayerLoopTiming.Update, ct);
        }
        finally { Destroy(root); }
    }

    RectTransform Box(Transform parent, string name, Vector2 min, Vector2 max)
    {
        var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        r.SetParent(parent, false); r.anchorMin = min; r.anchorMax = max; r.offsetMin = r.offsetMax = Vector2.zero;
        return r;
    }

    TMP_Text Text(Transform parent, string value, Vector2 min, Vector2 max, float size = 24)
    {
        var t = Box(parent, "Text", min, max).gameObject.AddComponent<TextMeshProUGUI>();
        t.font = Resources.Load<TMP_FontAsset>("Fonts & Materials/irohamaru-Medium SDF") ?? TMP_Settings.defaultFontAsset;
        t.text = value; t.fontSize = size; t.alignment = TextAlignmentOptions.Center; t.color = Color.white; t.raycastTarget = false;
        return t;
    }

    Button Button(string label, Vector2 min, Vector2 max, System.Action action)
    {
        // Buttons are parented to the popup root, so they are destroyed with it.
        var r = Box(transform, label, min, max);
        r.gameObject.AddComponent<Image>().color = new Color(.18f, .25f, .34f);
        var b = r.gameObject.AddComponent<Button>();
        Text(r, label, Vector2.zero, Vector2.one);
        b.onClick.AddListener(() => action());
        return b;
    }

    void Build()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = short.MaxValue;
        var scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1600, 900);
        scaler.matchWidthOrHeight = .5f;
        gameObject.AddComponent<GraphicRaycaster>();
        var dim = gameObject.AddComponent<Image>();
        dim.color = new Color(.07f, .08f, .10f, 1f);
        Text(transform, RM_Loc.T("生成したモデルをご確認ください"), new Vector2(.02f, .92f), new Vector2(.98f, .99f), 32);

        for (int i = 0; i < 3; i++)
        {
            // Columns are a third of the width each, e.g. i = 2 gives x = .675, spanning to .995.
            float x = .015f + i * .33f;
            Text(transform, new[] { RM_Loc.T("正面"), RM_Loc.T("側面"), RM_Loc.T("回転（ドラッグ）") }[i], new Vector2(x, .87f), new Vector2(x + .32f, .92f), 24);
            var holder = Box(transform, "Preview", new Vector2(x, .17f), new Vector2(x + .32f, .86f));
            var image = Box(holder, "Image", Vector2.zero, Vector2.one);
            var raw = image.gameObject.AddComponent<RawImage>();
            var fitter = image.gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            fitter.aspectRatio = .75f;
            // 768x1024 is a 0.75 aspect ratio, matching the fitter, so previews are not stretched.
            textures[i] = new RenderTexture(768, 1024, 24);
            textures[i].Create();
            raw.texture = textures[i];
            var cameraObject = new GameObject("ReviewCamera");
            cameraObject.transform.SetParent(transform, false);
            var camera = cameraObject.AddComponent<Camera>();
            cameras[i] = camera;
            camera.targetTexture = textures[i];
            // int.MinValue sets only bit 31, so each camera sees only layer 31, where LoadAsync
            // puts the model.
            camera.cullingMask = int.MinValue;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.20f, .21f, .23f);
            camera.orthographic = true;
            camera.nearClipPlane = .01f;
            camera.farClipPlane = 100f;
            RM_ModelPreviewCameraUtility.ConfigureForModelPreview(camera, "GenerationReview");
            // Only the third preview gets a drag handler, which changes yaw.
            if (i == 2) holder.gameObject.AddComponent<ReviewDrag>().owner = this;
        }

        notice = Text(transform, RM_Loc.T("モデルを読み込み中…"), new Vector2(.02f, .10f), new Vector2(.98f, .16f), 20);
        Button(RM_Loc.T("全身／顔を拡大"), new Vector2(.02f, .02f), new Vector2(.30f, .09f), () => zoom = zoom == 1 ? 2.5f : 1f);
        accept = Button(RM_Loc.T("完了"), new Vector2(.68f, .02f), new Vector2(.98f, .09f), () => CompleteAsync().Forget());
        accept.interactable = false;
    }

    async UniTask LoadAsync(string url)
    {
        try
        {
            // Any failure here, including a missing URL, falls into the general catch below.
            if (string.IsNullOrWhiteSpace(url)) throw new System.Exception();
            importer = RM_GltfRuntimeLoader.CreateGltfImport();
            if (!await importer.Load(url)) throw new System.Exception();
            token.ThrowIfCancellationRequested();
            model = new GameObject("ReviewModel");
            // The model sits far from the origin so the review cameras, which render only layer
            // 31, frame it away from other scene content.
            model.transform.position = new Vector3(10000, 10000, 10000);
            if (!await importer.InstantiateMainSceneAsync(model.transform)) throw new System.Exception();
            token.ThrowIfCancellationRequested();
            // Moves every child, inactive ones included, onto the review layer the cameras and
            // light use.
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 31;
            foreach (var animator in model.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            var renderers = model.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) throw new System.Exception();
            // Starts from the first renderer, not an empty Bounds, which would drag the origin
            // into the result.
            bounds = renderers[0].bounds;
            foreach (var renderer in renderers) bounds.Encapsulate(renderer.bounds);
            var light = new GameObject("ReviewLight");
            // Parenting the light to the model means destroying the model in OnDestroy also
            // removes the light.
            light.transform.SetParent(model.transform, false);
            light.transform.rotation = Quaternion.Euler(30, 150, 0);
            var l = light.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = 1f;
            l.cullingMask = int.MinValue;
            loaded = true;
            accept.interactable = true;
            notice.text = RM_Loc.T("「完了」でモデルを保存します。");
        }
        catch (System.OperationCanceledException) { throw; }
        catch
        {
            // Accept is still enabled on failure, so the job can be confirmed without a preview.
            accept.interactable = true;
            notice.text = RM_Loc.T("プレビューを読み込めませんでした。「完了」で生成済みモデルを保存できます。");
        }
    }

    void Update()
    {
        if (!loaded) return;
        // At zoom 2.5 the target moves up by 0.55 of the half-height, e.g. extents.y = 0.9 lifts
        // it 0.495.
        var center = bounds.center + Vector3.up * (zoom > 1 ? bounds.extents.y * .55f : 0);
        for (int i = 0; i < 3; i++)
        {
            var camera = cameras[i];
            float angle = i == 0 ? 0 : i == 1 ? 90 : yaw;
            // Distance is twice the bounds diagonal, with a minimum of 2: a size of (1, 2, 0.5)
            // has a diagonal of about 2.29, giving 4.58.
            camera.transform.position = center + Quaternion.Euler(0, angle, 0) * Vector3.forward * Mathf.Max(bounds.size.magnitude * 2f, 2f);
            camera.transform.LookAt(center);
            // Fits height or width, whichever needs more room, plus 8% margin: extents (0.5, 1) at
            // aspect 0.75 gives max(1, 0.67) × 1.08 = 1.08, or 0.432 at zoom 2.5.
            camera.orthographicSize = Mathf.Max(bounds.extents.y, bounds.extents.x / camera.aspect) * 1.08f / zoom;
        }
    }

    async UniTask CompleteAsync()
    {
        // Stops a repeat post while one is pending or after acceptance.
        if (sending || finished) return;
        sending = true; accept.interactable = false; notice.text = RM_Loc.T("確認結果を送信中…");
        try
        {
            var result = await RM_CloudStreamingClient.PostJsonAsync(config, "/app/aituber-generation-jobs/" + System.Uri.EscapeDataString(jobId) + "/review", "{\"decision\":\"accept\"}", token);
            // Only a successful post sets finished; cancellation is swallowed quietly, and other
            // errors leave the button enabled again for a retry.
            if (!result.ok) throw new System.Exception();
            finished = true;
        }
        catch (System.OperationCanceledException) { }
        catch { notice.text = RM_Loc.T("確定できませんでした。同じボタンでもう一度お試しください。"); }
        finally { sending = false; accept.interactable = !finished; }
    }

    void OnDestroy()
    {
        // The model is not under root, so it must be destroyed here.
        if (model != null) Destroy(model);
        importer?.Dispose();
        foreach (var texture in textures) if (texture != null) { texture.Release(); Destroy(texture); }
    }

    sealed class ReviewDrag : MonoBehaviour, UnityEngine.EventSystems.IDragHandler
    {
        public RM_GenerationReviewPopup owner;
        /// <summary>
        /// Each pixel of horizontal drag turns the view 0.4 degrees, e.g. a 100 px drag to the
        /// right lowers yaw by 40.
        /// </summary>
        public void OnDrag(UnityEngine.EventSystems.PointerEventData e) => owner.yaw -= e.delta.x * .4f;
    }
}
