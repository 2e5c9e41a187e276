/*
 * Holds the paint modal's tile-based undo and redo, session reset, restore and cancel requests,
 * and the save path that writes painted textures into a new GLB. Undo steps hold per-slot before
 * and after copies of 128x128 tiles; undo and redo copy them back into the live texture's raw
 * buffer and then force a GPU flush. Saving compares every texel with the slot's initial pixels,
 * builds a coarse UV dirty grid per material, pads seams, encodes PNGs off the main thread and
 * then sets _result and _finished for the caller. The remaining helpers read UV transforms from
 * materials and build the UI sprites this component owns and later destroys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using TMPro;

public sealed partial class RM_ModelTexturePaintModal : MonoBehaviour
{
	/// <summary>
	/// Compares two tiles channel by channel; null or different lengths count as not identical.
	/// </summary>
	private static bool AreTilesIdentical(Color32[] a, Color32[] b)
	{
		if (a == null || b == null || a.Length != b.Length) return false;
		for (int i = 0; i < a.Length; i++)
		{
			if (a[i].r != b[i].r || a[i].g != b[i].g || a[i].b != b[i].b || a[i].a != b[i].a)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Extracts a sparse 128x128 tile (16,384 pixels) from a texture slot into a flat RGBA array without materializing giant 4 MB arrays.
	/// </summary>
	private static Color32[] CaptureTile(EditableTextureSlot slot, int tx, int ty)
	{
		// Full 128x128 buffer even for a clipped edge tile, so texels past the texture edge stay
		// transparent black.
		Color32[] tile = new Color32[128 * 128];
		// Indexing the raw data as Color32 assumes a 4-byte-per-texel format laid out row-major as
		// Width times Height.
		var src = slot.LiveTexture.GetRawTextureData<Color32>();
		int startX = tx * 128;
		int startY = ty * 128;
		// Clips edge tiles: with Width 1000 and tx 7, startX is 896 and copyW is min(128, 104) =
		// 104.
		int copyW = Mathf.Min(128, slot.Width - startX);
		int copyH = Mathf.Min(128, slot.Height - startY);

		for (int localY = 0; localY < copyH; localY++)
		{
			int srcOffset = (startY + localY) * slot.Width + startX;
			int tileOffset = localY * 128;
			for (int localX = 0; localX < copyW; localX++)
			{
				tile[tileOffset + localX] = src[srcOffset + localX];
			}
		}
		return tile;
	}

	/// <summary>
	/// Restores a single sparse 128x128 tile into the live texture's raw pixel buffer.
	/// </summary>
	private static void RestoreTile(EditableTextureSlot slot, int tileKey, Color32[] tile)
	{
		// Tile keys are row-major, ty * TilesX + tx: with TilesX 8, key 19 gives tx 3 and ty 2, so
		// pixels start at x 384 and y 256.
		int tx = tileKey % slot.TilesX;
		int ty = tileKey / slot.TilesX;
		var dst = slot.LiveTexture.GetRawTextureData<Color32>();

		int startX = tx * 128;
		int startY = ty * 128;
		int copyW = Mathf.Min(128, slot.Width - startX);
		int copyH = Mathf.Min(128, slot.Height - startY);

		for (int localY = 0; localY < copyH; localY++)
		{
			int dstOffset = (startY + localY) * slot.Width + startX;
			int tileOffset = localY * 128;
			for (int localX = 0; localX < copyW; localX++)
			{
				// Writes into the texture's raw memory, so the change only reaches the GPU after
				// an Apply, which GpuDirty requests.
				dst[dstOffset + localX] = tile[tileOffset + localX];
			}
		}
		slot.GpuDirty = true;
	}

	private void PerformUndo()
	{
		// Refused while saving or mid-stroke so the stacks and live pixels cannot change under
		// those operations.
		if (_undoStack.Count == 0 || _saving || _strokeActive) return;

		var step = _undoStack[_undoStack.Count - 1];
		_undoStack.RemoveAt(_undoStack.Count - 1);

		foreach (var diff in step.SlotDiffs)
		{
			foreach (var kvp in diff.BeforeTiles)
			{
				// BeforeTiles hold each touched tile as it was before the step, so writing them
				// back reverses it.
				RestoreTile(diff.Slot, kvp.Key, kvp.Value);
			}
		}

		_redoStack.Add(step);
		// Forced immediately so the model shows the reverted pixels right away instead of waiting
		// for a later flush.
		FlushDirtyTexturesToGpu(forceImmediate: true);
		RefreshInteractiveStates();
	}

	private void PerformRedo()
	{
		if (_redoStack.Count == 0 || _saving || _strokeActive) return;

		var step = _redoStack[_redoStack.Count - 1];
		_redoStack.RemoveAt(_redoStack.Count - 1);

		foreach (var diff in step.SlotDiffs)
		{
			foreach (var kvp in diff.AfterTiles)
			{
				// AfterTiles reapply the step's painted state, the mirror of PerformUndo.
				RestoreTile(diff.Slot, kvp.Key, kvp.Value);
			}
		}

		_undoStack.Add(step);
		FlushDirtyTexturesToGpu(forceImmediate: true);
		RefreshInteractiveStates();
	}

	private void RequestResetCurrentSession()
	{
		if (!HasUnsavedChanges || _saving) return;
		ShowInlineConfirm(
			RM_Loc.T("今回の加筆をリセットしますか？"),
			RM_Loc.T("この画面を開いてからのペイント内容をすべて取り消します。"),
			RM_Loc.T("リセットする"),
			() =>
			{
				foreach (var slot in _editableSlots)
				{
					// Writes the whole initial image back rather than replaying tiles, and the
					// Apply that follows uploads it at once, so GpuDirty can be cleared.
					slot.LiveTexture.SetPixels32(slot.InitialPixels);
					slot.LiveTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
					slot.GpuDirty = false;
					slot.HasAnyModifiedTiles = false;
				}
				// Both stacks are dropped because their tiles describe states of the session that
				// was just discarded.
				_undoStack.Clear();
				_redoStack.Clear();
				RefreshInteractiveStates();
				_noticeText.text = RM_Loc.T("今回の加筆内容をリセットしました。");
			});
	}

	private void RequestRestoreInitialTexture()
	{
		if (_saving || !RM_CloudAituberCharacterService.CanRestoreInitialTexture(_character)) return;
		ShowInlineConfirm(
			RM_Loc.T("初期テクスチャに戻しますか？（0pt）"),
			RM_Loc.T("これまでの加筆をすべて破棄し、モデル生成直後の初期テクスチャへ 0pt で復元します。"),
			RM_Loc.T("初期テクスチャに戻す"),
			() =>
			{
				// Only records the request and ends the modal; the restore itself is carried out
				// by whoever reads _result.
				_result = new PaintModalResult { Action = PaintModalAction.RequestRestoreInitial };
				_finished = true;
			});
	}

	private void RequestCancelModal()
	{
		if (_saving) return;
		// With nothing to lose the modal closes at once without a confirmation.
		if (!HasUnsavedChanges)
		{
			_result = new PaintModalResult { Action = PaintModalAction.Canceled };
			_finished = true;
			return;
		}
		ShowInlineConfirm(
			RM_Loc.T("変更を破棄して閉じますか？"),
			RM_Loc.T("保存していない加筆内容は失われます。"),
			RM_Loc.T("破棄して閉じる"),
			() =>
			{
				_result = new PaintModalResult { Action = PaintModalAction.Canceled };
				_finished = true;
			});
	}

	private async UniTaskVoid SaveAndCloseAsync()
	{
		if (_saving || !_loaded) return;
		// Set before the first await so a second save, undo, redo or cancel is refused while this
		// one runs.
		_saving = true;
		RefreshInteractiveStates();
		_noticeText.text = RM_Loc.T("加筆したテクスチャをGLBへ書き込んでいます…");
		// Waits one frame so the disabled buttons and the notice can render before the heavy
		// per-slot work starts.
		await UniTask.NextFrame(_ct);

		try
		{
			var replacements = new Dictionary<int, RM_GlbTextureReplacer.ReplacedImagePayload>();
			// Keys are compared case-insensitively; a later slot that shares a material name
			// replaces the earlier grid.
			Dictionary<string, bool[]> gridsByMat = new Dictionary<string, bool[]>(StringComparer.OrdinalIgnoreCase);
			bool[] combinedGrid = new bool[DirtyUvGridResolution * DirtyUvGridResolution];

			foreach (var slot in _editableSlots)
			{
				// Also pads seams by writing into the live pixels, which is why the Apply below
				// comes after this call.
				bool[] texelDirtyGrid = ComputeModifiedUvGridAndPadSeams(slot, out bool anyChanged);
				if (anyChanged)
				{
					// The combined grid is the OR of every changed slot's grid.
					for (int i = 0; i < combinedGrid.Length; i++)
					{
						if (texelDirtyGrid[i]) combinedGrid[i] = true;
					}

					// Register mapping grid for every material tapping this same texture image
					foreach (var nm in slot.NormalizedMaterialNames)
					{
						if (!string.IsNullOrWhiteSpace(nm))
						{
							gridsByMat[nm] = texelDirtyGrid;
						}
					}

					// Uploads the padded pixels so the on-screen texture matches what is about to
					// be encoded.
					slot.LiveTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
					
					uint texW = (uint)slot.Width;
					uint texH = (uint)slot.Height;
					UnityEngine.Experimental.Rendering.GraphicsFormat texFormat = slot.LiveTexture.graphicsFormat;
					var pixelData = slot.LiveTexture.GetRawTextureData<byte>();
					// Size of the top mip level only, falling back to the whole raw buffer when
					// the computed size is zero, negative or larger than the data.
					int exactByteSize = (int)UnityEngine.Experimental.Rendering.GraphicsFormatUtility.ComputeMipmapSize((int)texW, (int)texH, texFormat);
					if (exactByteSize <= 0 || exactByteSize > pixelData.Length) exactByteSize = (int)pixelData.Length;
					// The managed copy gives the thread-pool encoder a snapshot that does not
					// touch texture memory.
					var rawCopy = new byte[exactByteSize];
					NativeArray<byte>.Copy(pixelData, 0, rawCopy, 0, exactByteSize);

					byte[] pngBytes = await UniTask.RunOnThreadPool(() => UnityEngine.ImageConversion.EncodeArrayToPNG(rawCopy, texFormat, texW, texH), cancellationToken: _ct);
					
					// Keeps the untagged PNG if tagging fails.
					if (RM_AiProvenance.TryMarkPngBytes(pngBytes, out var taggedPng)) pngBytes = taggedPng;
					// Keyed by GLB image index, so each image is replaced once even when several
					// materials share it.
					replacements[slot.ImageIndex] = new RM_GlbTextureReplacer.ReplacedImagePayload(pngBytes, "image/png");
				}
			}

			// Every slot matched its initial pixels; the modal stays open and usable.
			if (replacements.Count == 0)
			{
				_saving = false;
				RefreshInteractiveStates();
				_noticeText.text = RM_Loc.T("変更された箇所がありません。ペイントしてから保存してください。");
				return;
			}

			// Prefers the character's id and otherwise a key built from the character, sanitized
			// for use as a directory name.
			string assetKey = RM_RuntimeImageIO.SanitizeFileStem(!string.IsNullOrWhiteSpace(_character.aituberId) ? _character.aituberId : RM_MeshySave.BuildCreatedCharacterKey(_character));
			string savedModelsDir = System.IO.Path.Combine(Application.persistentDataPath, "meshy", "painted_models", assetKey);
			System.IO.Directory.CreateDirectory(savedModelsDir);
			
			string timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
			// The file name has a prefix telling rigged from generated output and a UTC timestamp
			// to the second.
			string outputPath = System.IO.Path.Combine(savedModelsDir, (_updateRiggedGlb ? "painted_rigged_" : "painted_generated_") + timestamp + ".glb");

			RM_GlbTextureReplacer.ReplaceImagesToFile(_sourceGlbPath, outputPath, replacements);
			
			// Chooses the provenance provider label from the generation mode and whether VRM
			// export supports this character.
			string provider = (_character.generationMode == "chest-blend" || !RM_VrmExporter.Supports(_character)) ? "Tripo AI" : "Meshy";
			RM_AiProvenance.TryMarkGlbFile(outputPath, provider, "Meshy");

			_result = new PaintModalResult
			{
				Action = PaintModalAction.SavedPaint,
				PaintedLocalGlbPath = outputPath,
				UpdateRiggedGlbInsteadOfGenerated = _updateRiggedGlb,
				UvGridSize = DirtyUvGridResolution,
				ModifiedUvGridsByMaterialName = gridsByMat,
				CombinedModifiedUvGrid = combinedGrid
			};
			// Only set after the file is written, so a failure above leaves the modal open.
			_finished = true;
		}
		catch (OperationCanceledException) { }
		catch (Exception ex)
		{
			Debug.LogError($"[ModelTexturePaint] 保存に失敗しました: {ex}");
			_saving = false;
			RefreshInteractiveStates();
			_noticeText.text = RM_Loc.T("保存に失敗しました: {0}", ex.Message);
		}
	}

	/// <summary>
	/// Identifies modified texels within a texture atlas slot, records them on the UV grid, and applies UV-seam dilation (padding)
	/// into adjacent texels that lie outside the mapped mesh triangles.
	/// </summary>
	private bool[] ComputeModifiedUvGridAndPadSeams(EditableTextureSlot slot, out bool anyChanged)
	{
		// The grid is DirtyUvGridResolution squared cells over the whole texture, in the same
		// row-major layout as the texels.
		bool[] globalGrid = new bool[DirtyUvGridResolution * DirtyUvGridResolution];
		anyChanged = false;
		bool hasNonBleedingChanges = false;

		int w = slot.Width;
		int h = slot.Height;
		int totalTexels = w * h;

		var currentPixels = slot.LiveTexture.GetRawTextureData<Color32>();
		var originalPixels = slot.InitialPixels;

		bool[] isDirectlyModified = new bool[totalTexels];

		// 1. Mark all directly edited texels
		for (int i = 0; i < totalTexels; i++)
		{
			// Change is measured against InitialPixels, so a texel painted and later restored to
			// its original color is not counted.
			if (currentPixels[i].r != originalPixels[i].r ||
				currentPixels[i].g != originalPixels[i].g ||
				currentPixels[i].b != originalPixels[i].b ||
				currentPixels[i].a != originalPixels[i].a)
			{
				isDirectlyModified[i] = true;
				anyChanged = true;
				
				int x = i % w;
				int y = i / w;
				// A null mask means occupancy is unknown and every changed texel counts; otherwise
				// only texels inside mapped triangles mark the grid.
				if (slot.OccupiedBitMask == null || IsTexelOccupied(slot, x, y))
				{
					// Scales texel to cell with integer division: with a resolution of 32 and w
					// 1024, x 500 gives 500 * 32 / 1024 = 15.
					int gridX = Mathf.Clamp((x * DirtyUvGridResolution) / w, 0, DirtyUvGridResolution - 1);
					int gridY = Mathf.Clamp((y * DirtyUvGridResolution) / h, 0, DirtyUvGridResolution - 1);
					globalGrid[gridY * DirtyUvGridResolution + gridX] = true;
					hasNonBleedingChanges = true;
				}
			}
		}

		if (!anyChanged) return globalGrid;

		// Fallback when no modified texel lies inside the mapped triangles
		if (!hasNonBleedingChanges)
		{
			for (int i = 0; i < totalTexels; i++)
			{
				if (isDirectlyModified[i])
				{
					int x = i % w;
					int y = i / w;
					int gridX = Mathf.Clamp((x * DirtyUvGridResolution) / w, 0, DirtyUvGridResolution - 1);
					int gridY = Mathf.Clamp((y * DirtyUvGridResolution) / h, 0, DirtyUvGridResolution - 1);
					globalGrid[gridY * DirtyUvGridResolution + gridX] = true;
				}
			}
		}

		// 2. Dilate modified texels into adjacent unmapped texels (seam padding)
		var working = new List<int>(4096);
		for (int i = 0; i < totalTexels; i++)
		{
			if (isDirectlyModified[i]) working.Add(i);
		}

		// The eight neighbors: four edge neighbors first, then the four diagonals.
		int[] dx = new[] { -1, 1, 0, 0, -1, 1, -1, 1 };
		int[] dy = new[] { 0, 0, -1, 1, -1, -1, 1, 1 };

		int dilationIterations = 0;
		// Two rounds pad at most two texels outward from the painted area.
		while (dilationIterations < 2 && working.Count > 0)
		{
			List<int> nextFrontier = new List<int>();
			for (int idx = 0; idx < working.Count; idx++)
			{
				int i = working[idx];
				int x = i % w;
				int y = i / w;
				Color32 sourceColor = currentPixels[i];

				for (int d = 0; d < 8; d++)
				{
					int nx = x + dx[d];
					int ny = y + dy[d];
					if (nx >= 0 && nx < w && ny >= 0 && ny < h)
					{
						int ni = ny * w + nx;
						// Only unoccupied texels are overwritten, so mapped surface outside the
						// painted area keeps its color; marking a texel stops later sources from
						// overwriting it in the same pass.
						if (!isDirectlyModified[ni] && !IsTexelOccupied(slot, nx, ny))
						{
							// Padding changes the live pixels but not the grid, which only records
							// the painted texels.
							currentPixels[ni] = sourceColor;
							isDirectlyModified[ni] = true;
							nextFrontier.Add(ni);
						}
					}
				}
			}
			working = nextFrontier;
			dilationIterations++;
		}

		return globalGrid;
	}

	private void RefreshInteractiveStates()
	{
		// Every action but cancel needs a loaded, non-saving modal.
		bool ready = _loaded && !_saving;
		bool canUndo = ready && _undoStack.Count > 0;
		bool canRedo = ready && _redoStack.Count > 0;
		bool canResetSession = ready && HasUnsavedChanges;
		bool canRestoreInitial = ready && RM_CloudAituberCharacterService.CanRestoreInitialTexture(_character);
		bool canSave = ready && HasUnsavedChanges;

		if (_undoButton != null) _undoButton.interactable = canUndo;
		if (_redoButton != null) _redoButton.interactable = canRedo;
		if (_undoLabel != null)
		{
			// The label shows how many steps are stacked, for example "(3)".
			_undoLabel.text = _undoStack.Count > 0 ? $"{RM_Loc.T("元に戻す")} ({_undoStack.Count})" : RM_Loc.T("元に戻す");
			_undoLabel.alpha = canUndo ? 1f : 0.42f;
		}
		if (_undoIconImage != null)
		{
			Color c = PaintTheme.TextPrimary;
			c.a = canUndo ? 1f : 0.38f;
			_undoIconImage.color = c;
		}
		if (_redoLabel != null)
		{
			_redoLabel.text = _redoStack.Count > 0 ? $"{RM_Loc.T("やり直す")} ({_redoStack.Count})" : RM_Loc.T("やり直す");
			_redoLabel.alpha = canRedo ? 1f : 0.42f;
		}
		if (_redoIconImage != null)
		{
			Color c = PaintTheme.TextPrimary;
			c.a = canRedo ? 1f : 0.38f;
			_redoIconImage.color = c;
		}
		if (_resetSessionButton != null)
		{
			_resetSessionButton.interactable = canResetSession;
			var label = _resetSessionButton.GetComponentInChildren<TMP_Text>();
			if (label != null) label.alpha = canResetSession ? 1f : 0.42f;
			if (_resetIconImage != null)
			{
				Color c = PaintTheme.TextSecondary;
				c.a = canResetSession ? 1f : 0.38f;
				_resetIconImage.color = c;
			}
		}
		if (_restoreInitialButton != null)
		{
			_restoreInitialButton.interactable = canRestoreInitial;
			if (_restoreInitialLabel != null) _restoreInitialLabel.alpha = canRestoreInitial ? 1f : 0.42f;
			if (_restoreInitialBgImage != null)
			{
				Color b = PaintTheme.CoralSoftBg;
				b.a = canRestoreInitial ? 1f : 0.5f;
				_restoreInitialBgImage.color = b;
			}
		}
		// Cancel stays available before loading finishes; only a save in progress blocks it.
		if (_cancelButton != null) _cancelButton.interactable = !_saving;
		if (_saveButton != null)
		{
			_saveButton.interactable = canSave;
			if (_saveBgImage != null) _saveBgImage.color = canSave ? PaintTheme.TealPrimary : new Color32(168, 198, 192, 255);
			if (_saveLabel != null) _saveLabel.alpha = canSave ? 1f : 0.8f;
			if (_saveIconImage != null)
			{
				Color c = Color.white;
				c.a = canSave ? 1f : 0.8f;
				_saveIconImage.color = c;
			}
		}
	}

	private void OnDestroy()
	{
		// Everything this component created is destroyed here, since nothing else holds these
		// objects.
		if (_sceneRoot != null) { Destroy(_sceneRoot); _sceneRoot = null; }
		foreach (var mesh in _ownedColliderMeshes)
		{
			if (mesh != null) Destroy(mesh);
		}
		_ownedColliderMeshes.Clear();
		foreach (var mat in _ownedMaterials)
		{
			if (mat != null) Destroy(mat);
		}
		_ownedMaterials.Clear();
		foreach (var slot in _editableSlots)
		{
			if (slot?.LiveTexture != null) Destroy(slot.LiveTexture);
		}
		_editableSlots.Clear();
		// Release frees the GPU memory before the object is destroyed.
		if (_renderTexture != null) { _renderTexture.Release(); Destroy(_renderTexture); _renderTexture = null; }
		DisposeProceduralUiAssets();
	}

	#region UV & Material Math Utilities

	private static Vector2 TransformUv(Vector2 uv, Vector2 scale, Vector2 offset, TextureWrapMode wrapMode)
	{
		// Applies the material's tiling and offset, then clamps for Clamp mode and wraps for any
		// other wrap mode: with Repeat, 1.25 becomes 0.25.
		Vector2 transformed = Vector2.Scale(uv, scale) + offset;
		if (wrapMode == TextureWrapMode.Clamp)
		{
			transformed.x = Mathf.Clamp01(transformed.x);
			transformed.y = Mathf.Clamp01(transformed.y);
		}
		else
		{
			transformed.x = Mathf.Repeat(transformed.x, 1f);
			transformed.y = Mathf.Repeat(transformed.y, 1f);
		}
		return transformed;
	}

	private static void TransformTriangleUvs(Vector2 uv0, Vector2 uv1, Vector2 uv2, Vector2 scale, Vector2 offset, TextureWrapMode wrapMode, out Vector2 tuv0, out Vector2 tuv1, out Vector2 tuv2)
	{
		Vector2 t0 = Vector2.Scale(uv0, scale) + offset;
		Vector2 t1 = Vector2.Scale(uv1, scale) + offset;
		Vector2 t2 = Vector2.Scale(uv2, scale) + offset;

		if (wrapMode == TextureWrapMode.Clamp)
		{
			tuv0 = new Vector2(Mathf.Clamp01(t0.x), Mathf.Clamp01(t0.y));
			tuv1 = new Vector2(Mathf.Clamp01(t1.x), Mathf.Clamp01(t1.y));
			tuv2 = new Vector2(Mathf.Clamp01(t2.x), Mathf.Clamp01(t2.y));
		}
		else
		{
			// The whole triangle moves by the tile that holds its centroid rather than wrapping
			// each corner, so a triangle crossing a tile edge stays in one piece: x values 0.95,
			// 1.15 and 1.05 average 1.05, floor 1, giving -0.05, 0.15 and 0.05, which can fall
			// outside 0 to 1.
			float minX = Mathf.Floor((t0.x + t1.x + t2.x) * 0.33333334f);
			float minY = Mathf.Floor((t0.y + t1.y + t2.y) * 0.33333334f);
			Vector2 tile = new Vector2(minX, minY);
			tuv0 = t0 - tile;
			tuv1 = t1 - tile;
			tuv2 = t2 - tile;
		}
	}

	private static void SetMaterialDoubleSided(Material mat)
	{
		if (mat == null) return;
		// Sets both cull property names the code checks, for shaders that use either one.
		if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
		if (mat.HasProperty("_CullMode")) mat.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
	}

	private static Texture GetMaterialPrimaryTexture(Material mat)
	{
		if (mat == null) return null;
		// The first property in this order that holds a texture wins.
		string[] props = { "_BaseMap", "_MainTex", "baseColorTexture", "_BaseColorTexture" };
		foreach (var prop in props)
		{
			if (mat.HasProperty(prop) && mat.GetTexture(prop) != null)
			{
				return mat.GetTexture(prop);
			}
		}
		return null;
	}

	private static Vector2 GetMaterialUvScale(Material mat)
	{
		if (mat == null) return Vector2.one;
		// Same order and non-null check as GetMaterialPrimaryTexture, so the scale belongs to the
		// property that supplied the texture.
		string[] props = { "_BaseMap", "_MainTex", "baseColorTexture", "_BaseColorTexture" };
		foreach (var prop in props)
		{
			if (mat.HasProperty(prop) && mat.GetTexture(prop) != null)
			{
				return mat.GetTextureScale(prop);
			}
		}
		return Vector2.one;
	}

	private static Vector2 GetMaterialUvOffset(Material mat)
	{
		if (mat == null) return Vector2.zero;
		string[] props = { "_BaseMap", "_MainTex", "baseColorTexture", "_BaseColorTexture" };
		foreach (var prop in props)
		{
			if (mat.HasProperty(prop) && mat.GetTexture(prop) != null)
			{
				return mat.GetTextureOffset(prop);
			}
		}
		return Vector2.zero;
	}

	private static void SetMaterialPrimaryTexture(Material mat, Texture tex, Vector2 scale, Vector2 offset)
	{
		if (mat == null) return;
		string[] props = { "_BaseMap", "_MainTex", "baseColorTexture", "_BaseColorTexture" };
		foreach (var prop in props)
		{
			// Unlike the getters, every property that exists is written, not only the first.
			if (mat.HasProperty(prop))
			{
				mat.SetTexture(prop, tex);
				mat.SetTextureScale(prop, scale);
				mat.SetTextureOffset(prop, offset);
			}
		}
	}

	#endregion

	#region Procedural UI Sprite & Texture Management

	private Texture2D RegisterUiTexture(Texture2D tex)
	{
		// Tracked so DisposeProceduralUiAssets can destroy it; returns its argument so creation
		// can be wrapped inline.
		if (tex != null) _ownedUiTextures.Add(tex);
		return tex;
	}

	private Sprite RegisterUiSprite(Sprite sp)
	{
		if (sp != null) _ownedUiSprites.Add(sp);
		return sp;
	}

	private void DisposeProceduralUiAssets()
	{
		foreach (var sp in _ownedUiSprites)
		{
			if (sp != null) Destroy(sp);
		}
		_ownedUiSprites.Clear();

		foreach (var tex in _ownedUiTextures)
		{
			if (tex != null) Destroy(tex);
		}
		_ownedUiTextures.Clear();

		// Clearing the cached references lets EnsureProceduralSprites build a fresh set on its
		// next call.
		_sprites = null;
		_hueRingTexture = null;
		_svSquareTexture = null;
		_brushPreviewTexture = null;
	}

	private void EnsureProceduralSprites()
	{
		// Built once and cached until disposed.
		if (_sprites != null) return;

		_sprites = new ProceduralUiSprites
		{
			Card = CreateRoundedBoxSprite(96, 16f, 1.5f, PaintTheme.CardBg, PaintTheme.CardBorder, 22),
			SubCard = CreateRoundedBoxSprite(64, 12f, 1.25f, PaintTheme.SubSurfaceBg, PaintTheme.SubSurfaceBorder, 16),
			FlatRound = CreateRoundedBoxSprite(64, 12f, 0f, Color.white, Color.white, 16),
			Pill = CreateRoundedBoxSprite(64, 30f, 0f, Color.white, Color.white, 30),
			SliderPill = CreateRoundedBoxSprite(32, 5f, 0f, Color.white, Color.white, 6),
			PillOutline = CreateRoundedBoxSprite(64, 30f, 1.5f, Color.white, PaintTheme.SubSurfaceBorder, 30),
			SwatchChip = CreateRoundedBoxSprite(48, 9f, 0f, Color.white, Color.white, 12),
			SwatchRing = CreateRoundedRingSprite(48, 9f, 2.2f, 12),
			SoftShadow = CreateSoftShadowSprite(96, 20f, 14f, 32),
			Circle = CreateCircleFillSprite(64),
			SliderKnob = CreateSliderKnobSprite(64),
			DualRingCursor = CreateDualRingCursorSprite(96)
		};

		foreach (PaintIconKind kind in (PaintIconKind[])Enum.GetValues(typeof(PaintIconKind)))
		{
			// One icon per enum value, so new icon kinds need a case in CreateVectorIconSprite.
			_sprites.Icons[kind] = CreateVectorIconSprite(64, kind);
		}
	}

	private Sprite CreateRoundedBoxSprite(int size, float radius, float borderThickness, Color32 fillColor, Color32 borderColor, int sliceBorder)
	{
		var tex = RegisterUiTexture(new Texture2D(size, size, TextureFormat.RGBA32, false))!;
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Bilinear;

		var pixels = new Color32[size * size];
		Vector2 center = new Vector2((size - 1) * 0.5f, (size - 1) * 0.5f);
		// Insetting the half size by 1.2 texels keeps the anti-aliased edge inside the texture.
		Vector2 halfSize = new Vector2(size * 0.5f - 1.2f, size * 0.5f - 1.2f);
		Color fillBase = fillColor;
		Color borderBase = borderColor;

		for (int y = 0; y < size; y++)
		{
			for (int x = 0; x < size; x++)
			{
				Vector2 p = new Vector2(x, y) - center;
				float sd = SdRoundBox(p, halfSize, radius);
				// Maps signed distance to a one-texel soft edge: sd -0.5 gives alpha 1, 0 gives
				// 0.5 and 0.5 or more is transparent.
				float alpha = Mathf.Clamp01(0.5f - sd);
				if (alpha <= 0f)
				{
					pixels[y * size + x] = new Color32(0, 0, 0, 0);
				}
				else
				{
					Color pixelCol = fillBase;
					if (borderThickness > 0.01f)
					{
						// Blends from border to fill inward: with thickness 1.5, sd -1 gives t 0
						// (all border) and sd -3 gives t 1 (all fill).
						float t = Mathf.Clamp01(0.5f - (sd + borderThickness));
						pixelCol = Color.Lerp(borderBase, fillBase, t);
					}
					pixelCol.a *= alpha;
					pixels[y * size + x] = pixelCol;
				}
			}
		}
		tex.SetPixels32(pixels);
		tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);

		Vector4 borders = new Vector4(sliceBorder, sliceBorder, sliceBorder, sliceBorder);
		// The slice border on each side lets the sprite stretch as a nine-slice without distorting
		// its corners.
		return RegisterUiSprite(Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, borders))!;
	}
	#endregion
}
