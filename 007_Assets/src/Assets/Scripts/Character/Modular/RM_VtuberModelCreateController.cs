/*
 * Drives the expression editing part of the VTuber model creation screen: switching a generated
 * expression's lip-sync mouth shape, deleting generated expressions after a prompt, and turning
 * expressions on or off for streaming. It also builds scroll lists and scrollbars at runtime and
 * writes status, progress and footer text. Each expression action first takes the current face
 * patch from generationController and stops with a status message when it or the key is missing.
 * Long face-patch awaits run through RunBoolOperationWithProgressAsync, which advances the
 * progress text while they are pending. The Set* helpers write to the _active* text targets when
 * set and fall back to the serialized fields otherwise.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
	/// <summary>
	/// Maps the clicked expression to its lip-sync base key and shows that base's variant for the
	/// chosen mouth shape. If the variant is missing, it tries only to import an already succeeded
	/// job for the variant key; it never starts generation. If the variant is still missing, it
	/// reports whether it is queued and returns. Progress moves to 74, then climbs from 76 toward
	/// 84 while the variant is shown. Cancellation and other exceptions only change the status
	/// text.
	/// </summary>
	private async UniTaskVoid SelectLipSyncMouthShape(string expressionKey, string mouthShapeKey)
	{
		RM_FacePatchController controller = generationController != null
			? generationController.CurrentFacePatch
			: null;
		if (controller == null || string.IsNullOrWhiteSpace(expressionKey) || string.IsNullOrWhiteSpace(mouthShapeKey))
		{
			SetStatus(RM_Loc.T("切り替える口形がありません。"), RM_Loc.T("口形不可"));
			return;
		}
		string baseExpressionKey = controller.ResolveLipSyncBaseExpressionKey(expressionKey);
		// The selection holds the base key, not the variant key, both here and after a successful
		// apply, so a mouth variant is never stored as the selected expression.
		_selectedGeneratedExpressionKey = baseExpressionKey;
		ClearExpressionPromptForGeneratedSelection();
		SetStatus(RM_Loc.T("口形を切り替えています。"), RM_Loc.T("口形切替"));
		SetProgressPercent(74);
		SetPreviewState(RM_Loc.T("選択中の表情の口形を切り替えています。"));
		try
		{
			string variantKey = controller.GetLipSyncVariantExpressionKey(baseExpressionKey, mouthShapeKey);
			Debug.Log($"[VTuberModelCreate][MouthPreview] click base={baseExpressionKey} mouth={mouthShapeKey} variant={variantKey} has={controller.HasLipSyncVariant(baseExpressionKey, mouthShapeKey)} current={controller.CurrentExpressionKey} debugLog={controller.DebugLogPath}");
			if (!controller.HasLipSyncVariant(baseExpressionKey, mouthShapeKey))
			{
				// applyAfterImport is false because the import only has to make the variant
				// available; applying it happens below through ShowExpressionAsync.
				bool imported = await TryImportSucceededExpressionJobByKeyAsync(controller, variantKey, applyAfterImport: false);
				Debug.Log($"[VTuberModelCreate][MouthPreview] import check variant={variantKey} imported={imported} has={controller.HasLipSyncVariant(baseExpressionKey, mouthShapeKey)}");
				if (imported)
				{
					// A successful import can change which variants exist, so the list is redrawn
					// and pending variant chains are resumed before the availability check runs
					// again.
					RefreshExpressionListState();
					await TryContinuePendingExpressionVariantChainsAsync();
				}
			}
			// Checked a second time because the import may have found nothing, or may not have
			// supplied this particular mouth shape.
			if (!controller.HasLipSyncVariant(baseExpressionKey, mouthShapeKey))
			{
				// The queued flag only picks the wording; in both cases the method returns without
				// generating or applying anything.
				bool queued = IsLipSyncVariantQueued(controller, baseExpressionKey, mouthShapeKey);
				string mouthLabel = BuildMouthShapeButtonLabel(mouthShapeKey);
				Debug.LogWarning($"[VTuberModelCreate][MouthPreview] unavailable base={baseExpressionKey} mouth={mouthShapeKey} variant={variantKey} queued={queued} current={controller.CurrentExpressionKey} debugLog={controller.DebugLogPath}");
				SetStatus(queued ? RM_Loc.T("「{0}」の口形差分をBackendで生成中です。完了後に切り替えできます。", new object[]{mouthLabel}) : RM_Loc.T("「{0}」の口形差分は未生成です。口形差分の生成完了後に切り替えできます。", new object[]{mouthLabel}), queued ? RM_Loc.T("口形生成中") : RM_Loc.T("口形未生成"));
				SetPreviewState(queued ? RM_Loc.T("生成中の口形差分は画面下の進捗に表示されます。") : RM_Loc.T("未生成の口形ボタンでは新規生成を開始しません。"));
				RefreshExpressionListState();
				return;
			}
			// Example trace: if ShowExpressionAsync takes about 2 seconds, the 350 ms loop ticks
			// five times and moves the percent from 76 to 81; on success the final value is
			// max(81, 84) = 84, and on failure it stays at 81.
			bool applied = await RunBoolOperationWithProgressAsync(
				() => controller.ShowExpressionAsync(variantKey, this.GetCancellationTokenOnDestroy()),
				startPercent: 76,
				maxPercent: 84,
				progressMessage: RM_Loc.T("口形をプレビューへ反映しています。")
			);
			if (applied)
			{
				_selectedGeneratedExpressionKey = baseExpressionKey;
				// Runs only after a successful apply and receives the newly applied base key; the
				// preview is then redrawn from _previewedCharacterRoot.
				EvictPreviousPreviewedExpressionFamily(controller, baseExpressionKey);
				ShowExpressionModelPreview(_previewedCharacterRoot, false, false);
			}
			Debug.Log($"[VTuberModelCreate][MouthPreview] apply result base={baseExpressionKey} mouth={mouthShapeKey} variant={variantKey} applied={applied} current={controller.CurrentExpressionKey} debugLog={controller.DebugLogPath}");
			SetStatus(applied ? RM_Loc.T("口形を切り替えました。") : RM_Loc.T("口形の切り替えに失敗しました。"), applied ? RM_Loc.T("口形適用") : RM_Loc.T("口形失敗"));
			SetPreviewState(applied ? RM_Loc.T("現在の表情: {0}", new object[]{controller.CurrentExpressionKey}) : RM_Loc.T("口形の反映に失敗しました。"));
			RefreshExpressionListState();
		}
		catch (OperationCanceledException) { SetStatus(RM_Loc.T("口形切り替えをキャンセルしました。"), RM_Loc.T("キャンセル")); }
		catch (Exception ex) { Debug.LogException(ex); SetStatus(RM_Loc.T("口形切り替えエラー: {0}", new object[]{ex.Message}), RM_Loc.T("口形失敗")); }
	}
	/// <summary>
	/// Asks for confirmation before deleting, and the confirm callback starts the async delete.
	/// When ShowChoiceGlobal returns true, the delete starts immediately from this method without
	/// waiting for a choice. When it returns false, only a status saying confirmation is pending is
	/// set, and the popup callbacks decide what happens.
	/// </summary>
	private void DeleteGeneratedExpression(string expressionKey, string label)
	{
		RM_FacePatchController controller = generationController != null
			? generationController.CurrentFacePatch
			: null;
		if (controller == null || string.IsNullOrWhiteSpace(expressionKey))
		{
			SetStatus(RM_Loc.T("削除する生成済み表情がありません。"), RM_Loc.T("削除不可"));
			return;
		}
		// A blank label falls back to the raw key; otherwise surrounding whitespace is trimmed for
		// display.
		string displayName = string.IsNullOrWhiteSpace(label)
			? expressionKey
			: label.Trim();
		if (!Co_ModularPopupPresenter.ShowChoiceGlobal(RM_Loc.T("表情を削除しますか？"), RM_Loc.T("「{0}」と閉じ/A/I/U/E/Oの口形差分を削除します。この操作は取り消せません。", new object[]{displayName}), RM_Loc.T("削除確認"), RM_Loc.T("削除する"), () =>
		{
			DeleteGeneratedExpressionConfirmedAsync(expressionKey).Forget();
		}, RM_Loc.T("キャンセル"), () =>
		{
			SetStatus(RM_Loc.T("表情の削除をキャンセルしました。"), RM_Loc.T("キャンセル"));
		}))
		{
			DeleteGeneratedExpressionConfirmedAsync(expressionKey).Forget();
		}
		else
		{
			SetStatus(RM_Loc.T("表情削除の確認を表示しました。"), RM_Loc.T("確認待ち"));
		}
	}
	/// <summary>
	/// Looks up the face patch again instead of capturing one, so it works on whichever face patch
	/// is current when confirmation arrives.
	/// </summary>
	private async UniTaskVoid DeleteGeneratedExpressionConfirmedAsync(string expressionKey)
	{
		RM_FacePatchController controller = generationController != null
			? generationController.CurrentFacePatch
			: null;
		if (controller == null || string.IsNullOrWhiteSpace(expressionKey))
		{
			SetStatus(RM_Loc.T("削除する生成済み表情がありません。"), RM_Loc.T("削除不可"));
			return;
		}
		try
		{
			bool deleted = await controller.DeleteExpressionAsync(
				expressionKey,
				this.GetCancellationTokenOnDestroy());
			// The selection is cleared only when the deleted key matches it, ignoring case; a
			// failed delete leaves the selection unchanged.
			if (deleted && string.Equals(_selectedGeneratedExpressionKey, expressionKey, StringComparison.OrdinalIgnoreCase))
			{
				_selectedGeneratedExpressionKey = string.Empty;
			}
			SetStatus(deleted ? RM_Loc.T("生成済み表情を削除しました。") : RM_Loc.T("この表情は削除できません。"), deleted ? RM_Loc.T("削除完了") : RM_Loc.T("削除不可"));
			SetProgressPercent(deleted ? 34 : 35);
			if (deleted)
			{
				// The cloud sync is not awaited here, so the list refresh below does not wait for
				// the network.
				ShowExpressionModelPreview(_previewedCharacterRoot);
				// クラウド側 disabledExpressionKeys も同期する
				SyncDisabledExpressionKeysToCloudAsync(controller).Forget();
			}
			RefreshExpressionListState();
		}
		catch (OperationCanceledException)
		{
			SetStatus(RM_Loc.T("表情削除をキャンセルしました。"), RM_Loc.T("キャンセル"));
		}
		catch (Exception ex)
		{
			Debug.LogException(ex);
			SetStatus(RM_Loc.T("表情削除エラー: {0}", new object[]{ex.Message}), RM_Loc.T("削除失敗"));
		}
	}
	/// <summary>
	/// Flips the streaming flag of one expression. A missing controller or key, or a false return
	/// from SetExpressionDisabledInStreaming, ends the method silently with no status and no sync.
	/// Unlike the delete path, this method awaits the cloud sync.
	/// </summary>
	private async UniTaskVoid ToggleExpressionStreamingEnabledAsync(string expressionKey, string label)
	{
		RM_FacePatchController controller = generationController != null
			? generationController.CurrentFacePatch
			: null;
		if (controller == null || string.IsNullOrWhiteSpace(expressionKey))
		{
			return;
		}
		// The new value is the inverse of the current one, so an enabled expression becomes
		// disabled and a disabled one becomes enabled again.
		bool disable = !controller.IsExpressionDisabledInStreaming(expressionKey);
		if (!controller.SetExpressionDisabledInStreaming(expressionKey, disable))
		{
			return;
		}
		string displayName = string.IsNullOrWhiteSpace(label)
			? expressionKey
			: label.Trim();
		SetStatus(
			disable
				? RM_Loc.T("「{0}」を配信で無効にしました（データは保持されています）。", new object[] { displayName })
				: RM_Loc.T("「{0}」を配信で有効にしました。", new object[] { displayName }),
			disable ? RM_Loc.T("配信OFF") : RM_Loc.T("配信ON"));
		RefreshExpressionListState();
		await SyncDisabledExpressionKeysToCloudAsync(controller);
	}
	/// <summary>
	/// Writes the face patch's disabled key set to the local save first, so the local record is
	/// updated even for bundled presets or when the cloud step fails. Only non-bundled characters
	/// are sent to the cloud, and only when CanUseAppApi allows it. Cancellation is swallowed and
	/// any other error inside the try block is logged as a warning, so cloud failures never reach
	/// callers.
	/// </summary>
	private async UniTask SyncDisabledExpressionKeysToCloudAsync(RM_FacePatchController facePatch)
	{
		if (facePatch == null)
		{
			return;
		}
		RM_MeshySave.CreatedCharacter character = ResolveStreamingPreviewCharacter();
		if (character == null)
		{
			return;
		}
		// The same key collection goes to both the local save and the cloud call, so the two
		// stores receive the same set.
		var disabledKeys = facePatch.GetDisabledExpressionKeys();
		RM_MeshySave.UpdateCreatedCharacterDisabledExpressions(character, disabledKeys);
		if (character.isBundledPreset)
		{
			return;
		}
		try
		{
			CancellationToken ct = this.GetCancellationTokenOnDestroy();
			RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
			if (apiConfig != null)
			{
				// The session is refreshed only when a config was built; CanUseAppApi is still
				// checked afterwards with whatever config came back.
				await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
			}
			if (!RM_CloudAituberCharacterService.CanUseAppApi(apiConfig))
			{
				return;
			}
			await RM_CloudAituberCharacterService.SaveDisabledExpressionKeysAsync(apiConfig, character, disabledKeys, ct);
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			Debug.LogWarning($"[VTuberModelCreate] 表情の配信ON/OFFクラウド同期をスキップしました: {ex.Message}");
		}
	}
	/// <summary>
	/// Returns a content transform for a vertical scroll list named contentName under parent,
	/// reusing one when possible. An existing child with that exact name, found among inactive
	/// objects too, is reused if it sits under a ScrollRect, and only the height of that
	/// ScrollRect's LayoutElement is updated. A match that is not under a ScrollRect is destroyed
	/// and rebuilt as root (Image, ScrollRect, LayoutElement) &gt; viewport (RectMask2D) &gt;
	/// content. Unity's Destroy is deferred, so the old object still exists until the end of the
	/// frame.
	/// </summary>
	private static Transform CreateRuntimeScrollListContent(
		string scrollName,
		string contentName,
		Transform parent,
		float preferredHeight)
	{
		Transform existingContent = parent.GetComponentsInChildren<Transform>(true)
			.FirstOrDefault(x => string.Equals(x.name, contentName, StringComparison.Ordinal));
		if (existingContent != null)
		{
			ScrollRect parentScroll = existingContent.GetComponentInParent<ScrollRect>();
			if (parentScroll != null)
			{
				LayoutElement parentLayoutElement = parentScroll.GetComponent<LayoutElement>();
				if (parentLayoutElement != null)
				{
					parentLayoutElement.preferredHeight = preferredHeight;
					parentLayoutElement.flexibleHeight = 1f;
				}
				return existingContent;
			}
			UnityEngine.Object.Destroy(existingContent.gameObject);
		}

		GameObject root = new GameObject(scrollName, typeof(RectTransform), typeof(Image), typeof(ScrollRect), typeof(LayoutElement));
		root.transform.SetParent(parent, false);
		LayoutElement rootLayout = root.GetComponent<LayoutElement>();
		rootLayout.preferredHeight = preferredHeight;
		rootLayout.flexibleWidth = 1f;
		rootLayout.flexibleHeight = 1f;
		Image rootImage = root.GetComponent<Image>();
		rootImage.color = new Color32(247, 250, 250, 255);
		rootImage.raycastTarget = true;

		// The viewport always takes StreamingPresetViewportName, whatever scrollName is passed in.
		GameObject viewport = new GameObject(StreamingPresetViewportName, typeof(RectTransform), typeof(Image), typeof(RectMask2D));
		viewport.transform.SetParent(root.transform, false);
		RectTransform viewportRt = viewport.GetComponent<RectTransform>();
		viewportRt.anchorMin = Vector2.zero;
		viewportRt.anchorMax = Vector2.one;
		viewportRt.offsetMin = Vector2.zero;
		// The 16-unit right inset keeps the content clear of the 10-unit-wide vertical scrollbar
		// on the right edge.
		viewportRt.offsetMax = new Vector2(-16f, 0f);
		Image viewportImage = viewport.GetComponent<Image>();
		// The near-invisible fill together with raycastTarget makes empty parts of the list still
		// receive pointer events.
		viewportImage.color = new Color(1f, 1f, 1f, 0.01f);
		viewportImage.raycastTarget = true;

		GameObject content = new GameObject(contentName, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
		content.transform.SetParent(viewport.transform, false);
		RectTransform contentRt = content.GetComponent<RectTransform>();
		// Anchored across the top with a top pivot, so content whose height grows extends downward
		// from the top edge; the 8-unit offsets indent it on both sides.
		contentRt.anchorMin = new Vector2(0f, 1f);
		contentRt.anchorMax = new Vector2(1f, 1f);
		contentRt.pivot = new Vector2(0.5f, 1f);
		contentRt.offsetMin = new Vector2(8f, 0f);
		contentRt.offsetMax = new Vector2(-8f, 0f);
		contentRt.anchoredPosition = Vector2.zero;
		VerticalLayoutGroup layout = content.GetComponent<VerticalLayoutGroup>();
		layout.padding = new RectOffset(0, 0, 8, 8);
		layout.spacing = 8f;
		layout.childControlWidth = true;
		layout.childControlHeight = true;
		layout.childForceExpandWidth = true;
		layout.childForceExpandHeight = false;
		ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>();
		fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
		// PreferredSize makes the content height follow its children, and ScrollRect uses that
		// height to work out the scroll range.
		fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

		ScrollRect scroll = root.GetComponent<ScrollRect>();
		scroll.viewport = viewportRt;
		scroll.content = contentRt;
		scroll.horizontal = false;
		scroll.vertical = true;
		scroll.movementType = ScrollRect.MovementType.Clamped;
		scroll.inertia = true;
		scroll.scrollSensitivity = 24f;
		scroll.verticalScrollbar = CreateRuntimeVerticalScrollbar(root.transform);
		// Permanent keeps the bar visible even when the content fits, with 2 units between the bar
		// and the viewport.
		scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
		scroll.verticalScrollbarSpacing = 2f;
		return content.transform;
	}
	/// <summary>
	/// Builds a horizontal scrollbar, 10 units high, along the bottom edge of parent. It uses the
	/// same bar, sliding area and handle layout as the vertical version, with the handle filling
	/// its sliding area.
	/// </summary>
	private static Scrollbar CreateRuntimeHorizontalScrollbar(Transform parent)
	{
		GameObject scrollbarObject = new GameObject(
			"ScrollbarHorizontal",
			typeof(RectTransform),
			typeof(Image),
			typeof(Scrollbar));
		scrollbarObject.transform.SetParent(parent, false);
		RectTransform barRt = scrollbarObject.GetComponent<RectTransform>();
		barRt.anchorMin = new Vector2(0f, 0f);
		barRt.anchorMax = new Vector2(1f, 0f);
		barRt.pivot = new Vector2(0.5f, 0f);
		barRt.sizeDelta = new Vector2(0f, 10f);
		barRt.anchoredPosition = Vector2.zero;
		Image barImage = scrollbarObject.GetComponent<Image>();
		barImage.color = new Color32(232, 238, 238, 255);
		barImage.raycastTarget = true;

		GameObject slidingArea = new GameObject("Sliding Area", typeof(RectTransform));
		slidingArea.transform.SetParent(scrollbarObject.transform, false);
		RectTransform slidingRt = slidingArea.GetComponent<RectTransform>();
		slidingRt.anchorMin = Vector2.zero;
		slidingRt.anchorMax = Vector2.one;
		// The 1-unit inset on every side keeps the handle inside the bar's background.
		slidingRt.offsetMin = new Vector2(1f, 1f);
		slidingRt.offsetMax = new Vector2(-1f, -1f);

		GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
		handle.transform.SetParent(slidingArea.transform, false);
		RectTransform handleRt = handle.GetComponent<RectTransform>();
		handleRt.anchorMin = Vector2.zero;
		handleRt.anchorMax = Vector2.one;
		handleRt.offsetMin = Vector2.zero;
		handleRt.offsetMax = Vector2.zero;
		Image handleImage = handle.GetComponent<Image>();
		handleImage.color = new Color32(53, 145, 129, 190);
		handleImage.raycastTarget = true;

		Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
		scrollbar.direction = Scrollbar.Direction.LeftToRight;
		scrollbar.targetGraphic = handleImage;
		scrollbar.handleRect = handleRt;
		return scrollbar;
	}
	/// <summary>
	/// Builds the vertical counterpart: a 10-unit-wide bar stretched along the right edge of
	/// parent, moving bottom to top.
	/// </summary>
	private static Scrollbar CreateRuntimeVerticalScrollbar(Transform parent)
	{
		GameObject scrollbarObject = new GameObject(
			"ScrollbarVertical",
			typeof(RectTransform),
			typeof(Image),
			typeof(Scrollbar));
		scrollbarObject.transform.SetParent(parent, false);
		RectTransform barRt = scrollbarObject.GetComponent<RectTransform>();
		barRt.anchorMin = new Vector2(1f, 0f);
		barRt.anchorMax = new Vector2(1f, 1f);
		barRt.pivot = new Vector2(1f, 0.5f);
		barRt.sizeDelta = new Vector2(10f, 0f);
		barRt.anchoredPosition = Vector2.zero;
		Image barImage = scrollbarObject.GetComponent<Image>();
		barImage.color = new Color32(232, 238, 238, 255);
		barImage.raycastTarget = true;

		GameObject slidingArea = new GameObject("Sliding Area", typeof(RectTransform));
		slidingArea.transform.SetParent(scrollbarObject.transform, false);
		RectTransform slidingRt = slidingArea.GetComponent<RectTransform>();
		slidingRt.anchorMin = Vector2.zero;
		slidingRt.anchorMax = Vector2.one;
		slidingRt.offsetMin = new Vector2(1f, 1f);
		slidingRt.offsetMax = new Vector2(-1f, -1f);

		GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
		handle.transform.SetParent(slidingArea.transform, false);
		RectTransform handleRt = handle.GetComponent<RectTransform>();
		handleRt.anchorMin = Vector2.zero;
		handleRt.anchorMax = Vector2.one;
		handleRt.offsetMin = Vector2.zero;
		handleRt.offsetMax = Vector2.zero;
		Image handleImage = handle.GetComponent<Image>();
		handleImage.color = new Color32(53, 145, 129, 190);
		handleImage.raycastTarget = true;

		Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
		scrollbar.direction = Scrollbar.Direction.BottomToTop;
		scrollbar.targetGraphic = handleImage;
		scrollbar.handleRect = handleRt;
		return scrollbar;
	}
	/// <summary>
	/// Starts operation once and, while it is pending, raises the progress percent by one every 350
	/// ms, capped at maxPercent. Example: start 76, max 84 reaches 84 after eight ticks (about 2.8
	/// s) and stays there. The delay uses the destroy token, so destroying the object throws
	/// OperationCanceledException to the caller. A message in
	/// _activeLipSyncGenerationProgressMessage replaces progressMessage on each tick.
	/// </summary>
	private async UniTask<bool> RunBoolOperationWithProgressAsync(
		Func<UniTask<bool>> operation,
		int startPercent,
		int maxPercent,
		string progressMessage)
	{
		// Cleared first so a message left from an earlier run cannot replace this run's
		// progressMessage.
		_activeLipSyncGenerationProgressMessage = string.Empty;
		SetProgressPercent(startPercent);
		if (_generationOverlayVisible && !string.IsNullOrWhiteSpace(progressMessage))
		{
			Co_GenerationOverlay.SetProgressGlobal(progressMessage);
		}

		// Preserve lets the task have its Status polled in the loop and then be awaited below; a
		// plain UniTask may be awaited only once.
		UniTask<bool> task = operation().Preserve();
		int percent = startPercent;
		while (task.Status == UniTaskStatus.Pending)
		{
			await UniTask.Delay(
				350,
				false,
				PlayerLoopTiming.Update,
				this.GetCancellationTokenOnDestroy());
			percent = Mathf.Min(maxPercent, percent + 1);
			SetProgressPercent(percent);
			string activeProgress = ResolveActiveProgressMessage(progressMessage);
			if (!string.IsNullOrWhiteSpace(activeProgress))
			{
				SetPreviewState(activeProgress);
			}
			if (_generationOverlayVisible && !string.IsNullOrWhiteSpace(activeProgress))
			{
				Co_GenerationOverlay.SetProgressGlobal(activeProgress);
			}
		}

		bool result = await task;
		// Success lifts the percent to at least maxPercent; failure leaves it where the loop
		// stopped.
		SetProgressPercent(result ? Mathf.Max(percent, maxPercent) : percent);
		string finalProgress = ResolveActiveProgressMessage(progressMessage);
		if (_generationOverlayVisible && !string.IsNullOrWhiteSpace(finalProgress))
		{
			Co_GenerationOverlay.SetProgressGlobal(finalProgress);
		}
		return result;
	}
	private string ResolveActiveProgressMessage(string fallbackMessage)
	{
		return string.IsNullOrWhiteSpace(_activeLipSyncGenerationProgressMessage)
			? fallbackMessage
			: _activeLipSyncGenerationProgressMessage;
	}
	/// <summary>
	/// LastStatus is stored before the text update, and SetProgressPercent sends LastStatus to the
	/// overlay, so SetStatus has to run before SetProgressPercent for the overlay to show the
	/// current message.
	/// </summary>
	private void SetStatus(string message, string pill)
	{
		LastStatus = message;
		TMP_Text statusTarget = _activeStatusText != null ? _activeStatusText : statusText;
		TMP_Text pillTarget = _activeStatusPillText != null ? _activeStatusPillText : statusPillText;
		if (statusTarget != null) statusTarget.text = message;
		if (pillTarget != null) pillTarget.text = pill;
	}
	private void SetInputState(string message)
	{
		TMP_Text target = _activeInputStateText != null ? _activeInputStateText : inputStateText;
		if (target != null) target.text = message;
	}
	private void SetPreviewState(string message)
	{
		TMP_Text target = _activePreviewStateText != null ? _activePreviewStateText : previewStateText;
		if (target != null) target.text = message;
	}
	private void SetProgressPercent(int percent)
	{
		// Out-of-range input is clamped, for example 120 shows as 100 and -5 as 0.
		int clamped = Mathf.Clamp(percent, 0, 100);
		TMP_Text target = _activeProgressPercentText != null ? _activeProgressPercentText : progressPercentText;
		if (target != null)
		{
			target.text = RM_Loc.T("進行度 {0}%", new object[]{clamped});
		}
		// The overlay receives the percent only when it is visible and has been set up with
		// progress.
		if (_generationOverlayVisible && _generationOverlayHasProgress)
		{
			Co_GenerationOverlay.SetProgressGlobal(clamped, LastStatus);
		}
	}
	private void SetSelectedTemplate(string message)
	{
		if (selectedTemplateText != null)
		{
			selectedTemplateText.text = RM_Loc.T("選択中: {0}", new object[]{message});
		}
	}
	private void SetPhaseChrome(string phaseLabel, string stepLabel, string bottomMessage)
	{
		if (phasePillText != null)
		{
			phasePillText.text = phaseLabel;
		}
		if (currentStepPillText != null)
		{
			currentStepPillText.text = stepLabel;
		}
		// A null bottom message is stored as empty so RefreshBottomStatusText can join the parts
		// without null checks.
		_phaseBottomMessage = bottomMessage ?? string.Empty;
		RefreshBottomStatusText();
	}
	/// <summary>
	/// Builds the footer line from at most four non-ignored jobs, sorted by updatedAtIso in
	/// descending string order. All counts are taken over those four only. Example: four jobs with
	/// one running, two succeeded and one failed give counts 1 / 2 / 1 plus the running job's
	/// label. With no jobs, the job line is cleared.
	/// </summary>
	private void UpdateSetupJobFooter()
	{
		RM_CloudAituberSetupJob[] jobs = _setupJobs.Values
			.Where(x => x != null && !_ignoredSetupJobIds.Contains(x.jobId))
			.OrderByDescending(x => x != null ? x.updatedAtIso : string.Empty)
			.Take(4)
			.ToArray();
		if (jobs.Length == 0)
		{
			_setupJobStatusMessage = string.Empty;
			RefreshBottomStatusText();
			return;
		}

		int activeCount = jobs.Count(IsActiveSetupJob);
		int failedCount = jobs.Count(x => x != null && string.Equals(x.status, "Failed", StringComparison.OrdinalIgnoreCase));
		int succeededCount = jobs.Count(x => x != null && string.Equals(x.status, "Succeeded", StringComparison.OrdinalIgnoreCase));
		// The summary shows the first active job if there is one, otherwise the first job in sort
		// order.
		RM_CloudAituberSetupJob summaryJob = jobs.FirstOrDefault(IsActiveSetupJob) ?? jobs.FirstOrDefault();
		string summary = summaryJob != null
			? RM_CloudAituberSetupJobService.FormatProgressLabel(summaryJob)
			: string.Empty;
		// A failed summary job shows its label with a failure suffix, or a generic failure text
		// when the label is blank.
		if (summaryJob != null && string.Equals(summaryJob.status, "Failed", StringComparison.OrdinalIgnoreCase))
		{
			summary = string.IsNullOrWhiteSpace(summaryJob.label) ? RM_Loc.T("動画生成: 失敗") : RM_Loc.T("{0}: 失敗", new object[]{summaryJob.label});
		}
		_setupJobStatusMessage = RM_Loc.T("下部キュー: 実行中 {0} / 完了 {1} / 失敗 {2}{3}", new object[]{activeCount, succeededCount, failedCount, string.IsNullOrWhiteSpace(summary) ? string.Empty : " | " + summary});
		RefreshBottomStatusText();
	}
	/// <summary>
	/// Puts the phase message first and the job line after a newline; when either is blank, only
	/// the other is shown.
	/// </summary>
	private void RefreshBottomStatusText()
	{
		if (bottomStatusText == null)
		{
			return;
		}
		if (string.IsNullOrWhiteSpace(_setupJobStatusMessage))
		{
			bottomStatusText.text = _phaseBottomMessage;
			return;
		}
		bottomStatusText.text = string.IsNullOrWhiteSpace(_phaseBottomMessage)
			? _setupJobStatusMessage
			: _phaseBottomMessage + "\n" + _setupJobStatusMessage;
	}
	/// <summary>
	/// Steps 1 to 6 highlight one background each; any other value, such as 0, leaves every step
	/// background inactive.
	/// </summary>
	private void SetStepActive(int activeStep)
	{
		ApplyStepActiveStyle(generationStepBackground, activeStep == 1);
		ApplyStepActiveStyle(expressionStepBackground, activeStep == 2);
		ApplyStepActiveStyle(_voiceStepBackground, activeStep == 3);
		ApplyStepActiveStyle(streamingStepBackground, activeStep == 4);
		ApplyStepActiveStyle(videoGenerationStepBackground, activeStep == 5);
		ApplyStepActiveStyle(otherStepBackground, activeStep == 6);
	}
}
