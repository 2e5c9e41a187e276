/*
 * Runs a Unity UI panel that lists saved characters and the current face patch's expressions, and
 * turns button clicks into calls on the controller and its current face patch. Awake wires the
 * buttons and hides the two row templates. OnEnable subscribes to CharacterReady and rebuilds
 * everything, so the lists redraw whenever the controller reports a new character. Each list
 * rebuild destroys the rows from the last pass, clones a template for each entry, and binds
 * callbacks that start fire-and-forget async operations. When those operations finish awaiting,
 * they rebuild the lists and recompute the state texts and the generate button's interactable
 * flag.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class RM_MeshyPrototypeStaticUi : MonoBehaviour
{
    [Header("Controller")]
    [SerializeField] private RM_OneClickImageToHumanoidButton controller;

    [Header("Expression Controls")]
    [SerializeField] private TMP_InputField expressionPromptInput;
    [SerializeField] private Button generateExpressionButton;
    [SerializeField] private Button refreshExpressionsButton;
    [SerializeField] private TMP_Text currentExpressionText;
    [SerializeField] private RectTransform expressionListContent;
    /// <summary>
    /// Kept inactive so only its clones show; every clone is parented under expressionListContent.
    /// </summary>
    [SerializeField] private RM_MeshyPrototypeExpressionListItem expressionItemTemplate;

    [Header("Model Controls")]
    [SerializeField] private Button refreshModelsButton;
    [SerializeField] private TMP_Text currentModelText;
    [SerializeField] private RectTransform modelListContent;
    [SerializeField] private RM_MeshyPrototypeModelListItem modelItemTemplate;

    /// <summary>
    /// Holds the clones so ClearSpawned can destroy them before each rebuild; typed as Component so
    /// both row kinds share that helper.
    /// </summary>
    private readonly List<Component> _spawnedExpressionItems = new();
    private readonly List<Component> _spawnedModelItems = new();

    private void Awake()
    {
        if (controller == null)
        {
            // Falls back to the first matching object in the scene; if there is none, the field
            // stays null.
            controller = UnityEngine.Object.FindFirstObjectByType<RM_OneClickImageToHumanoidButton>();
        }

        // Only enlarges the panel and prompt field; it never shrinks sizes already set in the
        // scene.
        ExpandLayoutIfNeeded();

        if (generateExpressionButton != null)
        {
            generateExpressionButton.onClick.AddListener(OnClick_GenerateExpression);
        }

        if (refreshExpressionsButton != null)
        {
            refreshExpressionsButton.onClick.AddListener(RefreshExpressions);
        }

        if (refreshModelsButton != null)
        {
            refreshModelsButton.onClick.AddListener(RefreshModels);
        }

        if (expressionItemTemplate != null)
        {
            // Runs on the template before it is deactivated, because Instantiate copies the
            // template, so every clone gets the same layout.
            expressionItemTemplate.EnsureTemplateLayout();
            expressionItemTemplate.gameObject.SetActive(false);
        }

        if (modelItemTemplate != null)
        {
            modelItemTemplate.gameObject.SetActive(false);
        }
    }

    private void OnEnable()
    {
        if (controller != null)
        {
            // The subscription is paired with the unsubscribe in OnDisable, so a disabled panel
            // gets no callbacks; Awake has already resolved the controller before the first
            // OnEnable.
            controller.CharacterReady += OnCharacterReady;
        }

        RefreshAll();
    }

    private void OnDisable()
    {
        if (controller != null)
        {
            controller.CharacterReady -= OnCharacterReady;
        }
    }

    /// <summary>
    /// The GameObject argument is ignored, because all state is read back from the controller.
    /// </summary>
    private void OnCharacterReady(GameObject _)
    {
        RefreshAll();
    }

    private void OnClick_GenerateExpression()
    {
        // The task is discarded, so nothing here observes exceptions thrown by the async method.
        _ = GenerateExpressionAsync();
    }

    private async UniTaskVoid GenerateExpressionAsync()
    {
        // With no face patch or a busy controller it only resyncs the texts, which also resets the
        // generate button.
        if (controller == null || controller.CurrentFacePatch == null || controller.IsRunning)
        {
            UpdateStateTexts();
            return;
        }

        // A missing input field, null text or a whitespace-only prompt all end in a silent return.
        string prompt = expressionPromptInput != null ? expressionPromptInput.text?.Trim() : string.Empty;
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return;
        }

        if (generateExpressionButton != null)
        {
            // Disabled while awaiting so the same prompt can't be submitted twice.
            generateExpressionButton.interactable = false;
        }

        try
        {
            // The token is cancelled when this component's GameObject is destroyed.
            bool applied = await controller.CurrentFacePatch.ShowOrCreateCustomExpressionAsync(
                prompt,
                this.GetCancellationTokenOnDestroy());
            Debug.Log($"[PrototypeUI] GenerateExpression prompt='{prompt}' applied={applied} current={controller.CurrentFacePatch.CurrentExpressionKey} debugLog={controller.CurrentFacePatch.DebugLogPath}");
            RefreshExpressions();
            UpdateStateTexts();
        }
        finally
        {
            // Runs after success, failure or cancellation alike, and recomputes the flag from
            // current controller state instead of restoring the old value.
            if (generateExpressionButton != null)
            {
                generateExpressionButton.interactable = controller.CurrentFacePatch != null && !controller.IsRunning;
            }
        }
    }

    public void RefreshAll()
    {
        // Each refresh also calls UpdateStateTexts itself, so the texts end up reflecting the last
        // step.
        RefreshModels();
        RefreshExpressions();
        UpdateStateTexts();
    }

    public void RefreshModels()
    {
        // Clears before the template check so stale rows disappear even when the list can't be
        // rebuilt.
        ClearSpawned(_spawnedModelItems);
        if (modelItemTemplate == null || modelListContent == null)
        {
            UpdateStateTexts();
            return;
        }

        foreach (RM_MeshySave.CreatedCharacter character in RM_MeshySave.GetCreatedCharacters())
        {
            RM_MeshyPrototypeModelListItem item = Instantiate(modelItemTemplate, modelListContent);
            item.gameObject.SetActive(true);
            _spawnedModelItems.Add(item);

            string title = BuildModelTitle(character);
            string detail = BuildModelDetail(character);
            // Marks the row whose rigged path resolves to the same file the controller has loaded.
            bool isCurrent = SamePath(character?.rigged, controller != null ? controller.CurrentRiggedModelPath : null);
            // False for a blank path or a file no longer on disk, so the row can show a missing
            // model.
            bool exists = !string.IsNullOrWhiteSpace(character?.rigged) && File.Exists(character.rigged);
            // Each foreach iteration has its own character variable, so each row's callback loads
            // its own character.
            item.Bind(title, detail, isCurrent, exists, () => { _ = LoadModelAsync(character); });
        }

        UpdateStateTexts();
    }

    public void RefreshExpressions()
    {
        ClearSpawned(_spawnedExpressionItems);
        if (expressionItemTemplate == null || expressionListContent == null)
        {
            UpdateStateTexts();
            return;
        }

        // Without a face patch the expression list stays empty.
        if (controller == null || controller.CurrentFacePatch == null)
        {
            UpdateStateTexts();
            return;
        }

        RM_FacePatchController facePatch = controller.CurrentFacePatch;
        // The Natural row always comes first, is built from the default lip-sync key and can't be
        // deleted.
        string naturalBaseKey = facePatch.DefaultLipSyncExpressionKey;
        CreateExpressionItem(
            "Natural",
            BuildExpressionDetail(RM_Loc.T("モデル既定の表情です"), !facePatch.HasMissingLipSyncVariants(naturalBaseKey)),
            facePatch.IsCurrentExpressionInBase(naturalBaseKey),
            canDelete: false,
            showGenerateLipSyncButton: facePatch.HasMissingLipSyncVariants(naturalBaseKey),
            onDelete: null,
            onGenerateLipSync: () => { _ = GenerateLipSyncVariantsAsync(naturalBaseKey); },
            canPreviewVariant: mouthShapeKey => facePatch.HasLipSyncVariant(naturalBaseKey, mouthShapeKey),
            isCurrentVariant: mouthShapeKey => facePatch.IsCurrentLipSyncVariant(naturalBaseKey, mouthShapeKey),
            onPreviewVariant: mouthShapeKey => { _ = ShowLipSyncVariantAsync(naturalBaseKey, mouthShapeKey); },
            showVariantButtons: true);

        foreach (RM_FaceExpressionEntry entry in facePatch.GetCustomExpressions())
        {
            // Blank keys are skipped because the key drives delete, lip-sync generation and
            // preview.
            if (entry == null || string.IsNullOrWhiteSpace(entry.key))
            {
                continue;
            }

            // Prefers the trimmed prompt and falls back to the key, e.g. prompt "  smile  " gives
            // "smile", and an empty prompt with key "custom_1" gives "custom_1".
            string summary = string.IsNullOrWhiteSpace(entry.prompt) ? entry.key : entry.prompt.Trim();
            CreateExpressionItem(
                entry.label,
                BuildExpressionDetail(summary, !facePatch.HasMissingLipSyncVariants(entry.key)),
                facePatch.IsCurrentExpressionInBase(entry.key),
                canDelete: true,
                showGenerateLipSyncButton: facePatch.HasMissingLipSyncVariants(entry.key),
                onDelete: () => { _ = DeleteExpressionAsync(entry.key); },
                onGenerateLipSync: () => { _ = GenerateLipSyncVariantsAsync(entry.key); },
                canPreviewVariant: mouthShapeKey => facePatch.HasLipSyncVariant(entry.key, mouthShapeKey),
                isCurrentVariant: mouthShapeKey => facePatch.IsCurrentLipSyncVariant(entry.key, mouthShapeKey),
                onPreviewVariant: mouthShapeKey => { _ = ShowLipSyncVariantAsync(entry.key, mouthShapeKey); },
                showVariantButtons: true);
        }

        UpdateStateTexts();
    }

    private void CreateExpressionItem(
        string title,
        string detail,
        bool isCurrentFamily,
        bool canDelete,
        bool showGenerateLipSyncButton,
        Action onDelete,
        Action onGenerateLipSync,
        Func<string, bool> canPreviewVariant,
        Func<string, bool> isCurrentVariant,
        Action<string> onPreviewVariant,
        bool showVariantButtons)
    {
        RM_MeshyPrototypeExpressionListItem item = Instantiate(expressionItemTemplate, expressionListContent);
        item.gameObject.SetActive(true);
        // Bind takes onGenerateLipSync before onDelete, the reverse of this method's parameter
        // order.
        item.Bind(title, detail, isCurrentFamily, canDelete, showGenerateLipSyncButton, onGenerateLipSync, onDelete, canPreviewVariant, isCurrentVariant, onPreviewVariant, showVariantButtons);
        // Registered so the next rebuild destroys it.
        _spawnedExpressionItems.Add(item);
    }

    private async UniTaskVoid GenerateLipSyncVariantsAsync(string baseExpressionKey)
    {
        if (controller == null || controller.CurrentFacePatch == null)
        {
            return;
        }

        // The old state is kept so the finally block can't enable a button that was disabled
        // before, e.g. by a running expression generation.
        bool prevGenerateInteractable = generateExpressionButton != null ? generateExpressionButton.interactable : true;
        if (generateExpressionButton != null)
        {
            generateExpressionButton.interactable = false;
        }

        try
        {
            bool generated = await controller.CurrentFacePatch.GenerateLipSyncVariantsAsync(
                baseExpressionKey,
                this.GetCancellationTokenOnDestroy());
            Debug.Log($"[PrototypeUI] GenerateLipSyncVariants key={baseExpressionKey} generated={generated} current={controller.CurrentFacePatch.CurrentExpressionKey} debugLog={controller.CurrentFacePatch.DebugLogPath}");
            RefreshExpressions();
            UpdateStateTexts();
        }
        finally
        {
            if (generateExpressionButton != null)
            {
                // Even though UpdateStateTexts just set the flag to true, a false
                // prevGenerateInteractable forces it back to false.
                generateExpressionButton.interactable = prevGenerateInteractable && controller.CurrentFacePatch != null && !controller.IsRunning;
            }
        }
    }

    private async UniTaskVoid ShowLipSyncVariantAsync(string baseExpressionKey, string mouthShapeKey)
    {
        if (controller == null || controller.CurrentFacePatch == null)
        {
            return;
        }

        // A missing variant only rewrites the expression text with a localized notice and returns
        // without awaiting or refreshing.
        if (!controller.CurrentFacePatch.HasLipSyncVariant(baseExpressionKey, mouthShapeKey))
        {
            if (currentExpressionText != null)
            {
                currentExpressionText.text = RM_Loc.T("Current Expression: {0} {1} は未生成", baseExpressionKey, mouthShapeKey.ToUpperInvariant());
            }
            return;
        }

        // Maps the base key plus mouth shape to the concrete expression key that
        // ShowExpressionAsync expects.
        string keyToShow = controller.CurrentFacePatch.GetLipSyncVariantExpressionKey(baseExpressionKey, mouthShapeKey);
        bool applied = await controller.CurrentFacePatch.ShowExpressionAsync(
            keyToShow,
            this.GetCancellationTokenOnDestroy());
        Debug.Log($"[PrototypeUI] ShowLipSyncVariant base={baseExpressionKey} mouth={mouthShapeKey} applied={applied} current={controller.CurrentFacePatch.CurrentExpressionKey} debugLog={controller.CurrentFacePatch.DebugLogPath}");
        RefreshExpressions();
        UpdateStateTexts();
    }

    private async UniTaskVoid DeleteExpressionAsync(string expressionKey)
    {
        if (controller == null || controller.CurrentFacePatch == null)
        {
            return;
        }

        // The result is not checked; the lists are rebuilt whatever the delete did.
        await controller.CurrentFacePatch.DeleteExpressionAsync(
            expressionKey,
            this.GetCancellationTokenOnDestroy());
        RefreshExpressions();
        UpdateStateTexts();
    }

    private async UniTaskVoid LoadModelAsync(RM_MeshySave.CreatedCharacter character)
    {
        if (controller == null || character == null)
        {
            return;
        }

        // After loading, both lists and texts are rebuilt so the current-model marker moves.
        await controller.LoadCreatedCharacterAsync(character, this.GetCancellationTokenOnDestroy());
        RefreshAll();
    }

    private void UpdateStateTexts()
    {
        if (currentModelText != null)
        {
            // Shows the file name without its extension, e.g. "C:/m/hero_rigged.glb" gives
            // "Current Model: hero_rigged".
            currentModelText.text = controller != null && !string.IsNullOrWhiteSpace(controller.CurrentRiggedModelPath)
                ? "Current Model: " + Path.GetFileNameWithoutExtension(controller.CurrentRiggedModelPath)
                : "Current Model: none";
        }

        if (currentExpressionText != null)
        {
            currentExpressionText.text = controller != null && controller.CurrentFacePatch != null
                ? "Current Expression: " + controller.CurrentFacePatch.CurrentExpressionKey
                : "Current Expression: none";
        }

        if (generateExpressionButton != null)
        {
            // This is the shared readiness rule for the generate button; the async handlers
            // override it in their finally blocks.
            generateExpressionButton.interactable = controller != null &&
                                                    controller.CurrentFacePatch != null &&
                                                    !controller.IsRunning;
        }
    }

    private void ExpandLayoutIfNeeded()
    {
        // Make the panel taller and wider so all controls are readable
        if (this.TryGetComponent<RectTransform>(out var rt))
        {
            // Each axis keeps the larger value, e.g. (800, 600) becomes (800, 880).
            rt.sizeDelta = new Vector2(Mathf.Max(rt.sizeDelta.x, 760f), Mathf.Max(rt.sizeDelta.y, 880f));
        }

        if (expressionPromptInput != null && expressionPromptInput.TryGetComponent<LayoutElement>(out var le))
        {
            // The prompt height is raised to at least 96, and only if the field has a
            // LayoutElement.
            le.preferredHeight = Mathf.Max(le.preferredHeight, 96);
        }
    }

    /// <summary>
    /// Two lines of text: the summary, or a localized placeholder when blank, then a localized
    /// lip-sync status.
    /// </summary>
    private static string BuildExpressionDetail(string summary, bool hasLipSyncVariants)
    {
        string readableSummary = string.IsNullOrWhiteSpace(summary) ? RM_Loc.T("説明なし") : summary.Trim();
        string lipSyncText = hasLipSyncVariants ? RM_Loc.T("口差分: close + AIUEO 生成済み") : RM_Loc.T("口差分: 未生成");
        return readableSummary + "\n" + lipSyncText;
    }

    private static void ClearSpawned(List<Component> items)
    {
        foreach (Component item in items)
        {
            // Unity's null check is also true for already destroyed rows, so they are skipped.
            if (item == null)
            {
                continue;
            }

            // Destroy takes effect at the end of the frame, so old rows still exist during the
            // rest of this frame.
            Destroy(item.gameObject);
        }

        // The list is emptied so the next rebuild starts from zero tracked rows.
        items.Clear();
    }

    /// <summary>
    /// Title fallback order: label, then the rigged file name without its extension, then "Unnamed
    /// Model".
    /// </summary>
    private static string BuildModelTitle(RM_MeshySave.CreatedCharacter character)
    {
        if (!string.IsNullOrWhiteSpace(character?.label))
        {
            return character.label;
        }

        if (!string.IsNullOrWhiteSpace(character?.rigged))
        {
            return Path.GetFileNameWithoutExtension(character.rigged);
        }

        return "Unnamed Model";
    }

    private static string BuildModelDetail(RM_MeshySave.CreatedCharacter character)
    {
        // Uses the file name with its extension, or "missing"; a non-blank createdAtIso adds a
        // second line, e.g. "hero.fbx\n<createdAtIso>".
        string fileName = !string.IsNullOrWhiteSpace(character?.rigged) ? Path.GetFileName(character.rigged) : "missing";
        string timestamp = string.IsNullOrWhiteSpace(character?.createdAtIso) ? string.Empty : character.createdAtIso;
        if (!string.IsNullOrWhiteSpace(timestamp))
        {
            return fileName + "\n" + timestamp;
        }

        return fileName;
    }

    private static bool SamePath(string lhs, string rhs)
    {
        // A blank path on either side returns false, so two characters with no rigged path never
        // match.
        if (string.IsNullOrWhiteSpace(lhs) || string.IsNullOrWhiteSpace(rhs))
        {
            return false;
        }

        // GetFullPath resolves relative paths against the working directory before an ordinal
        // case-insensitive compare, e.g. "Models/a.glb" and "models/A.GLB" match.
        return string.Equals(Path.GetFullPath(lhs), Path.GetFullPath(rhs), StringComparison.OrdinalIgnoreCase);
    }
}
