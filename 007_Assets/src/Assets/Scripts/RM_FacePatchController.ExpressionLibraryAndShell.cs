/*
 * Stores the custom-expression library and per-expression source records as JSON files in the
 * storage directory, and prepares the texture-projection target and face-shell renderer on the
 * source SkinnedMeshRenderer. Library and source data each load lazily on first use and stay
 * cached in fields. Their Save methods write the whole cached object back. Loading drops malformed
 * entries and falls back to empty data when reading or parsing fails. Projection setup picks the
 * best-scoring textured material, while the shell clones the source mesh onto a second skinned
 * renderer that shares the source bones. Two triangle filters return per-triangle flags from a
 * baked mesh seen by a probe camera: one cuts by a patch-depth percentile, the other by a
 * per-pixel depth buffer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
        /// <summary>
        /// Deletes every custom entry whose key matches case-insensitively and also clears out null
        /// entries along the way. The result is true if anything was removed, including only nulls.
        /// Nothing is saved here, so the caller must call SaveExpressionLibrary to persist the
        /// removal.
        /// </summary>
        private bool RemoveCustomExpressionEntry(string expressionKey)
        {
            EnsureExpressionLibraryLoaded();
            int removedCount = _expressionLibrary.customExpressions.RemoveAll(x => x == null || string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase));
            return removedCount > 0;
        }

        /// <summary>
        /// Loads the library once. Any non-null cached value, even an empty one, short-circuits
        /// later calls. With no storage directory or no file, the cache stays an empty library and
        /// is never retried for the rest of this object's life.
        /// </summary>
        private void EnsureExpressionLibraryLoaded()
        {
            if (_expressionLibrary != null)
            {
                return;
            }

            _expressionLibrary = new ExpressionLibraryData();
            string filePath = GetExpressionLibraryPath();
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            try
            {
                // A parse result of null, or one with a null customExpressions list, leaves the
                // empty library created above in place rather than adopting the partial result.
                ExpressionLibraryData loaded = JsonUtility.FromJson<ExpressionLibraryData>(File.ReadAllText(filePath));
                if (loaded != null && loaded.customExpressions != null)
                {
                    // Entries with a blank key or blank prompt are dropped on load, so later code
                    // can rely on every cached custom entry having both.
                    loaded.customExpressions.RemoveAll(
                        x => x == null || string.IsNullOrWhiteSpace(x.key) || string.IsNullOrWhiteSpace(x.prompt));
                    // The field must be assigned before the repair and save below.
                    // SaveExpressionLibrary calls back into this method, and the non-null field
                    // makes that nested call return early instead of reloading the file.
                    _expressionLibrary = loaded;
                    if (RepairLegacyCustomExpressionLabels())
                    {
                        SaveExpressionLibrary();
                    }
                }
            }
            catch (Exception exception)
            {
                AppendDebugLog("EnsureExpressionLibraryLoaded failed error=" + exception.Message);
                // A corrupt or unreadable file is replaced in memory by an empty library. The file
                // on disk is left as it is until the next save overwrites it.
                _expressionLibrary = new ExpressionLibraryData();
            }
        }

        /// <summary>
        /// Derives a short display label from the first line of a prompt. For example, "Big
        /// smile.\nEyes closed" yields first line "Big smile.", and stripping trailing punctuation
        /// gives "Big smile". Lines longer than CustomExpressionLabelMaxLength are cut to that many
        /// characters and get an ellipsis appended. Blank input, or a line that is only
        /// punctuation, falls back to the RM_Loc.T value.
        /// </summary>
        public static string BuildCustomExpressionLabelFromPrompt(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return RM_Loc.T("カスタム");
            }

            // Carriage returns are removed first so CRLF text splits on '\n' alone and the first
            // line carries no stray '\r'.
            string firstLine = prompt.Replace("\r", string.Empty).Split(new[] { '\n' }).FirstOrDefault();
            string trimmed = firstLine == null ? string.Empty : firstLine.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return RM_Loc.T("カスタム");
            }

            // Only trailing full-width or ASCII periods and commas are stripped; a line consisting
            // of nothing else becomes empty and takes the fallback below.
            trimmed = trimmed.TrimEnd('。', '.', '、', ',');
            if (string.IsNullOrEmpty(trimmed))
            {
                return RM_Loc.T("カスタム");
            }

            if (trimmed.Length > CustomExpressionLabelMaxLength)
            {
                return trimmed.Substring(0, CustomExpressionLabelMaxLength) + "…";
            }

            return trimmed;
        }

        /// <summary>
        /// Rewrites entries still labelled with the literal "Custom" into a prompt-derived label.
        /// Built-in entries and entries with blank prompts are skipped. Returns true only when at
        /// least one label actually changed, which is what tells the loader to save.
        /// </summary>
        private bool RepairLegacyCustomExpressionLabels()
        {
            if (_expressionLibrary?.customExpressions == null)
            {
                return false;
            }

            bool changed = false;
            foreach (RM_FaceExpressionEntry entry in _expressionLibrary.customExpressions)
            {
                if (entry == null || entry.isBuiltIn)
                {
                    continue;
                }

                // The comparison is ordinal on the trimmed label, so " Custom " matches but
                // "custom" or "Custom 2" do not.
                if (!string.Equals(entry.label?.Trim(), "Custom", StringComparison.Ordinal))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(entry.prompt))
                {
                    continue;
                }

                string repaired = BuildCustomExpressionLabelFromPrompt(entry.prompt);
                // If the derived label equals the current one, nothing is recorded as changed.
                // This keeps a reload from triggering a save when there is nothing new to write.
                if (string.IsNullOrWhiteSpace(repaired) || string.Equals(repaired, entry.label, StringComparison.Ordinal))
                {
                    continue;
                }

                AppendDebugLog("RepairLegacyCustomExpressionLabels key=" + entry.key + " label=Custom -> " + repaired);
                entry.label = repaired;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Writes the entire cached library as indented JSON. Without a storage directory this is a
        /// no-op. A write failure is only logged, so callers get no signal that the data was not
        /// persisted.
        /// </summary>
        private void SaveExpressionLibrary()
        {
            // Loading first guarantees the serialized object is non-null. On first use it also
            // reads the file, so unsaved in-memory state only exists after an earlier load.
            EnsureExpressionLibraryLoaded();
            string filePath = GetExpressionLibraryPath();
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            try
            {
                string json = JsonUtility.ToJson(_expressionLibrary, true);
                File.WriteAllText(filePath, json);
            }
            catch (Exception exception)
            {
                AppendDebugLog("SaveExpressionLibrary failed error=" + exception.Message);
            }
        }

        /// <summary>
        /// An empty result means no storage directory; the loader and saver treat that as "do not
        /// touch disk".
        /// </summary>
        private string GetExpressionLibraryPath()
        {
            if (string.IsNullOrWhiteSpace(_storageDirectory))
            {
                return string.Empty;
            }

            return Path.Combine(_storageDirectory, "expression_library.json");
        }

        private string GetExpressionSourcePath()
        {
            if (string.IsNullOrWhiteSpace(_storageDirectory))
            {
                return string.Empty;
            }

            return Path.Combine(_storageDirectory, ExpressionSourceFileName);
        }

        /// <summary>
        /// Same lazy-load pattern as the library. The first call fixes the cached object, and
        /// failures or a missing file leave an empty source list.
        /// </summary>
        private void EnsureExpressionSourcesLoaded()
        {
            if (_expressionSources != null)
            {
                return;
            }

            _expressionSources = new ExpressionSourceData();

            string filePath = GetExpressionSourcePath();
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            try
            {
                ExpressionSourceData loaded = JsonUtility.FromJson<ExpressionSourceData>(File.ReadAllText(filePath));
                if (loaded?.records != null)
                {
                    // Records without an expression key are discarded, so lookups and purges can
                    // match on expressionKey without null checks on it.
                    loaded.records.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.expressionKey));
                    _expressionSources = loaded;
                }
            }
            catch (Exception exception)
            {
                AppendDebugLog("EnsureExpressionSourcesLoaded failed error=" + exception.Message);
                _expressionSources = new ExpressionSourceData();
            }
        }

        private void SaveExpressionSources()
        {
            EnsureExpressionSourcesLoaded();

            string filePath = GetExpressionSourcePath();
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            try
            {
                string json = JsonUtility.ToJson(_expressionSources, true);
                File.WriteAllText(filePath, json);
            }
            catch (Exception exception)
            {
                AppendDebugLog("SaveExpressionSources failed error=" + exception.Message);
            }
        }

        /// <summary>
        /// Records which owner and job an expression came from, keeping at most one record per key.
        /// Any existing record for the key, matched case-insensitively, is replaced. The new record
        /// is saved immediately. A blank key is ignored.
        /// </summary>
        private void RecordExpressionSource(string expressionKey, string sourceAituberId, string sourceJobId)
        {
            if (string.IsNullOrWhiteSpace(expressionKey))
            {
                return;
            }

            EnsureExpressionSourcesLoaded();

            // When no owner id is passed, the current SourceAituberId is used. The id then goes
            // through NormalizeExpressionOwnerId with StorageKey, the same mapping the purge
            // applies to stored records.
            string aituberId = string.IsNullOrWhiteSpace(sourceAituberId)
                ? SourceAituberId
                : sourceAituberId.Trim();
            aituberId = RM_PresetCharacterSeeder.NormalizeExpressionOwnerId(StorageKey, aituberId);

            _expressionSources.records.RemoveAll(x =>
                x == null || string.Equals(x.expressionKey, expressionKey, StringComparison.OrdinalIgnoreCase));
            _expressionSources.records.Add(new ExpressionSourceRecord
            {
                expressionKey = expressionKey,
                aituberId = aituberId ?? string.Empty,
                jobId = sourceJobId ?? string.Empty,
                importedAtIso = DateTime.UtcNow.ToString("o")
            });
            SaveExpressionSources();
        }

        /// <summary>
        /// Removes cached textures and source records that belong to an owner other than the
        /// current SourceAituberId. It needs both a current id and a storage directory, or it does
        /// nothing. Records with a blank owner are never treated as foreign.
        /// </summary>
        private void PurgeForeignExpressionCaches()
        {
            if (string.IsNullOrWhiteSpace(SourceAituberId) || string.IsNullOrWhiteSpace(_storageDirectory))
            {
                return;
            }

            EnsureExpressionSourcesLoaded();

            string currentId = RM_CloudAituberSetupJobService.NormalizeAituberId(SourceAituberId);
            if (string.IsNullOrWhiteSpace(currentId))
            {
                return;
            }

            bool migratedSources = false;
            // First pass: rewrites each stored owner id through NormalizeExpressionOwnerId, so
            // records whose ids normalize to the current owner are not purged below. The log
            // message refers to this step.
            foreach (ExpressionSourceRecord record in _expressionSources.records)
            {
                if (record == null)
                {
                    continue;
                }

                string normalized = RM_PresetCharacterSeeder.NormalizeExpressionOwnerId(StorageKey, record.aituberId);
                if (!string.Equals(normalized, record.aituberId, StringComparison.Ordinal))
                {
                    record.aituberId = normalized;
                    migratedSources = true;
                }
            }

            if (migratedSources)
            {
                SaveExpressionSources();
                AppendDebugLog("MigratePresetExpressionOwners preserved bundled expression images.");
            }

            // The foreign set is copied into a list before removal because the loop below removes
            // from the records list it was built from. Owner ids on both sides pass through
            // NormalizeAituberId, and the comparison ignores case.
            List<ExpressionSourceRecord> foreign = _expressionSources.records
                .Where(x => x != null
                    && !string.IsNullOrWhiteSpace(x.aituberId)
                    && !string.Equals(RM_CloudAituberSetupJobService.NormalizeAituberId(x.aituberId), currentId, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (foreign.Count == 0)
            {
                return;
            }

            foreach (ExpressionSourceRecord record in foreign)
            {
                // The cached texture is removed before its record, so a failure afterwards leaves
                // an orphan record rather than an unrecorded file.
                RemoveCachedTexture(record.expressionKey, true);
                _expressionSources.records.Remove(record);
                Debug.LogWarning(
                    "[FacePatch] discarded foreign expression cache key=" + record.expressionKey +
                    " recordedAituberId=" + record.aituberId +
                    " currentAituberId=" + SourceAituberId +
                    " storage=" + _storageDirectory);
                AppendDebugLog("PurgeForeignExpressionCaches removed key=" + record.expressionKey + " recorded=" + record.aituberId + " current=" + SourceAituberId);
            }

            // All removals are saved in one write after the loop.
            SaveExpressionSources();
        }

        /// <summary>
        /// Builds a key of the form custom_&lt;stem&gt;_&lt;8 hash chars&gt;. The stem is the
        /// sanitized label, or "expression" if sanitizing leaves nothing. The hash covers the label
        /// plus the whitespace-normalized prompt, so prompts that differ only in spacing give the
        /// same key.
        /// </summary>
        private static string BuildCustomExpressionKey(string preferredLabel, string prompt)
        {
            string label = BuildCustomExpressionLabel(preferredLabel, prompt);
            string hash = Hash128.Compute(label + "\n" + NormalizePrompt(prompt)).ToString();
            string safeStem = RM_RuntimeImageIO.SanitizeFileStem(label);
            if (string.IsNullOrWhiteSpace(safeStem))
            {
                safeStem = "expression";
            }
            return "custom_" + safeStem + "_" + hash.Substring(0, 8);
        }

        private static string BuildUniqueCustomExpressionKey(string preferredLabel, string prompt)
        {
            // Appends an underscore and a 17-digit UTC timestamp down to milliseconds. Two calls
            // with identical input therefore differ unless they fall in the same millisecond.
            return string.Format("{0}_{1:yyyyMMddHHmmssfff}", BuildCustomExpressionKey(preferredLabel, prompt), DateTime.UtcNow);
        }
        /// <summary>
        /// Chooses the preferred label when it is non-blank, otherwise the prompt. It flattens line
        /// breaks and collapses whitespace runs to one space. Text longer than FaceCaptureLayer
        /// characters is truncated there with "..." appended. All-blank input becomes "Custom
        /// Expression".
        /// </summary>
        private static string BuildCustomExpressionLabel(string preferredLabel, string prompt)
        {
            string source = !string.IsNullOrWhiteSpace(preferredLabel) ? preferredLabel : prompt;
            source = (source ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(source))
            {
                return "Custom Expression";
            }

            source = source.Replace('\n', ' ').Replace('\r', ' ');
            source = Regex.Replace(source, @"\s+", " ").Trim();
            if (source.Length > FaceCaptureLayer)
            {
                return source.Substring(0, FaceCaptureLayer).TrimEnd() + "...";
            }

            return source;
        }

        /// <summary>
        /// Trims and collapses every whitespace run to one space, for example "  a \n\t b " becomes
        /// "a b". Blank or null input gives an empty string.
        /// </summary>
        private static string NormalizePrompt(string prompt)
        {
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return string.Empty;
            }

            return Regex.Replace(prompt.Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Unparseable or null input gives DateTime.MinValue, so such records sort as oldest rather
        /// than throwing.
        /// </summary>
        private static DateTime ParseIsoTimestamp(string iso)
        {
            DateTime parsed;
            return DateTime.TryParse(iso, null, DateTimeStyles.RoundtripKind, out parsed) ? parsed : DateTime.MinValue;
        }

        /// <summary>
        /// Cache file name is ProjectedTextureFilePrefix plus the sanitized key plus ".png" inside
        /// the storage directory. It is empty when either the directory or the key is blank.
        /// </summary>
        private string GetProjectedTextureCachePath(string key)
        {
            if (string.IsNullOrWhiteSpace(_storageDirectory) || string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            return Path.Combine(_storageDirectory, ProjectedTextureFilePrefix + RM_RuntimeImageIO.SanitizeFileStem(key) + ".png");
        }

        private string GetDiagnosticTexturePath(string fileStem)
        {
            if (string.IsNullOrWhiteSpace(_storageDirectory) || string.IsNullOrWhiteSpace(fileStem))
            {
                return string.Empty;
            }

            return Path.Combine(_storageDirectory, RM_RuntimeImageIO.SanitizeFileStem(fileStem) + ".png");
        }

        /// <summary>
        /// Picks the material on sourceRenderer that receives the projected face texture and
        /// captures its original texture, UV scale, offset and wrap mode. All projection state is
        /// reset first, so a failed search leaves no stale target from an earlier call.
        /// </summary>
        private void EnsureProjectionTarget()
        {
            _projectionMaterial = null;
            _projectionMaterialIndex = -1;
            _originalProjectionTexture = null;
            _originalProjectionTextureReadable = null;
            _appliedProjectionTexture = null;
            _projectionUvScale = Vector2.one;
            _projectionUvOffset = Vector2.zero;
            _projectionWrapMode = TextureWrapMode.Repeat;
            if (!UsesTextureProjection || sourceRenderer == null)
            {
                return;
            }

            Material[] materials = sourceRenderer.materials;
            float bestScore = float.MinValue;
            for (int i = 0; i < materials.Length; i++)
            {
                Material candidate = materials[i];
                Texture candidateTexture = GetMaterialMainTexture(candidate);
                AppendDebugLog(string.Format(
                    "Projection material candidate index={0} material={1} texture={2} scale={3} offset={4}",
                    i,
                    candidate != null ? candidate.name : "<null>",
                    candidateTexture != null ? candidateTexture.name : "<null>",
                    FormatVector2(GetMaterialMainTextureScale(candidate)),
                    FormatVector2(GetMaterialMainTextureOffset(candidate))));
                // Candidates need a material, a main texture, and must not be auxiliary by
                // RM_FaceProjectionSurface.IsAuxiliary.
                if (candidate == null || candidateTexture == null || RM_FaceProjectionSurface.IsAuxiliary(candidate))
                {
                    continue;
                }
                // The head-weight check only applies outside bust mode and when head weights are
                // considered reliable. In those cases a material whose triangles are not
                // head-weighted on this submesh index is skipped.
                if (!_bustMode && !_headWeightsUnreliable && !HasHeadWeightedProjectionTriangles(sourceRenderer, headBone, i))
                {
                    continue;
                }

                float score = ScoreProjectionMaterial(sourceRenderer, candidate, i);
                AppendDebugLog(string.Format("Projection material score index={0} score={1:F2}", i, score));
                // Only a strictly higher score replaces the current pick, so when scores tie the
                // lowest material index wins.
                if (score <= bestScore)
                {
                    continue;
                }

                bestScore = score;
                _projectionMaterial = candidate;
                _projectionMaterialIndex = i;
                _originalProjectionTexture = candidateTexture;
                _projectionUvScale = GetMaterialMainTextureScale(candidate);
                _projectionUvOffset = GetMaterialMainTextureOffset(candidate);
                _projectionWrapMode = candidateTexture.wrapMode;
            }

            if (_projectionMaterial == null)
            {
                AppendDebugLog("Projection target not found: no material with a base texture on sourceRenderer.");
                return;
            }

            // A readable copy of the original texture is kept alongside the reference; the
            // reference is what the restore methods put back on the material.
            _originalProjectionTextureReadable = CloneReadableTexture(_originalProjectionTexture);
            AppendDebugLog(
                string.Format(
                    "Projection target materialIndex={0} material={1} texture={2} readableCopy={3} uvScale={4} uvOffset={5} wrapMode={6}",
                    _projectionMaterialIndex,
                    _projectionMaterial != null ? _projectionMaterial.name : "<null>",
                    _originalProjectionTexture != null ? _originalProjectionTexture.name : "<null>",
                    _originalProjectionTextureReadable != null ? _originalProjectionTextureReadable.width + "x" + _originalProjectionTextureReadable.height : "<null>",
                    FormatVector2(_projectionUvScale),
                    FormatVector2(_projectionUvOffset),
                    _projectionWrapMode));

            SaveDiagnosticTexture(_originalProjectionTextureReadable, "original_body_texture");
            SaveDiagnosticTexture(CloneReadableTexture(GetMaterialMainTexture(_projectionMaterial)), "material_live_texture_before_projection");
        }

        /// <summary>
        /// Puts the original texture back without clearing _appliedProjectionTexture or the shell
        /// texture. RestoreOriginalProjectionTexture, by contrast, also drops the applied texture
        /// and destroys the shell texture.
        /// </summary>
        private void RestoreProjectionTextureForCapture()
        {
            if (!UsesTextureProjection || _projectionMaterial == null || _originalProjectionTexture == null)
            {
                return;
            }

            SetMaterialMainTexture(_projectionMaterial, _originalProjectionTexture);
        }

        private void RestoreOriginalProjectionTexture()
        {
            if (!UsesTextureProjection || _projectionMaterial == null || _originalProjectionTexture == null)
            {
                return;
            }

            SetMaterialMainTexture(_projectionMaterial, _originalProjectionTexture);
            _appliedProjectionTexture = null;
            // The shell texture is owned here and destroyed, while the original texture is only
            // referenced and left alive.
            if (_appliedFaceShellTexture != null)
            {
                Destroy(_appliedFaceShellTexture);
                _appliedFaceShellTexture = null;
            }
        }

        /// <summary>
        /// Creates or updates the face-shell renderer so it overlays the source mesh exactly. The
        /// shell is hidden whenever projected-patch overlay is active, shell overlay is off, or the
        /// source mesh or head bone is missing. It is also hidden when setup finishes, so showing
        /// it is left to other code.
        /// </summary>
        private void EnsureFaceShellObjects()
        {
            if (UsesProjectedPatchOverlay || !UsesFaceShellOverlay || sourceRenderer == null || sourceRenderer.sharedMesh == null)
            {
                SetFaceShellVisible(false);
                return;
            }
            if (headBone == null)
            {
                SetFaceShellVisible(false);
                return;
            }

            if (faceShellRoot == null)
            {
                GameObject root = new GameObject("RuntimeFaceShell");
                faceShellRoot = root.transform;
            }

            // The shell sits under the source renderer's parent, or modelRoot when there is none,
            // with the same local transform. Sharing rootBone and bones below means skinning
            // places shell vertices on top of the source vertices.
            Transform shellParent = sourceRenderer.transform.parent != null ? sourceRenderer.transform.parent : modelRoot;
            faceShellRoot.SetParent(shellParent, false);
            faceShellRoot.localPosition = sourceRenderer.transform.localPosition;
            faceShellRoot.localRotation = sourceRenderer.transform.localRotation;
            faceShellRoot.localScale = sourceRenderer.transform.localScale;

            if (faceShellRenderer == null)
            {
                faceShellRenderer = faceShellRoot.GetComponent<SkinnedMeshRenderer>();
                if (faceShellRenderer == null)
                {
                    faceShellRenderer = faceShellRoot.gameObject.AddComponent<SkinnedMeshRenderer>();
                }
            }

            if (_faceShellMaterial == null)
            {
                _faceShellMaterial = BuildFaceShellMaterial();
                _faceShellMaterial.name = "RuntimeFaceShellMaterial";
                // The render queue is raised to at least 3010 so the shell draws after anything at
                // or below that queue.
                _faceShellMaterial.renderQueue = Mathf.Max(_faceShellMaterial.renderQueue, 3010);
            }

            // One material slot per submesh, at least one, all using the single shell material.
            // The array is rebuilt only when the submesh count changes.
            int subMeshCount = sourceRenderer.sharedMesh != null ? Mathf.Max(1, sourceRenderer.sharedMesh.subMeshCount) : 1;
            if (_faceShellMaterials == null || _faceShellMaterials.Length != subMeshCount)
            {
                _faceShellMaterials = new Material[subMeshCount];
                for (int i = 0; i < subMeshCount; i++)
                {
                    _faceShellMaterials[i] = _faceShellMaterial;
                }
            }
            faceShellRenderer.sharedMaterials = _faceShellMaterials;
            faceShellRenderer.shadowCastingMode = ShadowCastingMode.Off;
            faceShellRenderer.receiveShadows = false;
            faceShellRenderer.lightProbeUsage = LightProbeUsage.Off;
            faceShellRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            // Updating when offscreen keeps the skinned shell posed even while its bounds are
            // culled.
            faceShellRenderer.updateWhenOffscreen = true;
            faceShellRenderer.rootBone = sourceRenderer.rootBone;
            faceShellRenderer.bones = sourceRenderer.bones;
            faceShellRenderer.quality = sourceRenderer.quality;
            AppendDebugLog("EnsureFaceShellObjects shellRoot=" + DescribeTransform(faceShellRoot));
            AppendDebugLog("EnsureFaceShellObjects sourceRendererTransform=" + DescribeTransform(sourceRenderer.transform));
            AppendDebugLog("EnsureFaceShellObjects shellRootBone=" + DescribeTransform(faceShellRenderer.rootBone));

            // The mesh is rebuilt when flagged dirty or when no clone is in place yet.
            if (_faceShellDirty || _faceShellMesh == null || faceShellRenderer.sharedMesh == null)
            {
                RebuildFaceShellMesh("neutral", null, 0, 0);
            }

            SetFaceShellVisible(false);
        }

        /// <summary>
        /// Replaces the shell mesh with a fresh copy of the source shared mesh and copies the
        /// source local bounds. The dirty flag is cleared before the null checks, so an early
        /// return also leaves it cleared.
        /// </summary>
        private void RebuildFaceShellMesh(string expressionKey, bool[] sourceMask, int maskWidth, int maskHeight)
        {
            _faceShellDirty = false;
            if (faceShellRenderer == null || sourceRenderer == null || sourceRenderer.sharedMesh == null)
            {
                return;
            }

            // The previous clone is destroyed before the new one is made, so repeated rebuilds do
            // not accumulate mesh instances.
            if (_faceShellMesh != null)
            {
                Destroy(_faceShellMesh);
                _faceShellMesh = null;
            }

            _faceShellMesh = Instantiate(sourceRenderer.sharedMesh);
            _faceShellMesh.name = "RuntimeFaceShellMesh";
            faceShellRenderer.sharedMesh = _faceShellMesh;
            faceShellRenderer.localBounds = sourceRenderer.localBounds;
            AppendDebugLog(string.Format(
                "RebuildFaceShellMesh cloned source mesh vertices={0} subMeshes={1}",
                _faceShellMesh.vertexCount,
                _faceShellMesh.subMeshCount));
            AppendDebugLog("RebuildFaceShellMesh shellBoundsCenter=" + FormatVector(faceShellRenderer.localBounds.center) + " shellBoundsSize=" + FormatVector(faceShellRenderer.localBounds.size));
        }

        /// <summary>
        /// Returns one true flag per whole triangle, for example nine indices give three flags.
        /// Fewer than three indices return null, which callers treat as no restriction.
        /// </summary>
        private static bool[] BuildAllProjectionTriangles(int[] triangles)
        {
            if (triangles == null || triangles.Length < 3)
            {
                return null;
            }

            bool[] allowed = new bool[triangles.Length / 3];
            for (int i = 0; i < allowed.Length; i++)
            {
                allowed[i] = true;
            }

            return allowed;
        }

        /// <summary>
        /// Narrows the allowed triangles to those no deeper than a percentile of front-surface
        /// depths. The input array is returned unchanged whenever inputs are missing or there are
        /// too few samples or survivors. A null allowedTriangles counts as all triangles allowed.
        /// </summary>
        private bool[] FilterTrianglesToPreferredShellSurface(Camera probeCamera, Mesh bakedMesh, int[] triangles, bool[] allowedTriangles)
        {
            if (probeCamera == null || bakedMesh == null || triangles == null || triangles.Length < 3 || sourceRenderer == null || modelRoot == null)
            {
                return allowedTriangles;
            }

            Vector3[] bakedVertices = bakedMesh.vertices;
            if (bakedVertices == null || bakedVertices.Length == 0)
            {
                return allowedTriangles;
            }

            int triCount = triangles.Length / 3;
            // NaN marks triangles that were never measured; the keep pass below drops them.
            float[] triangleDepths = new float[triCount];
            for (int i = 0; i < triangleDepths.Length; i++)
            {
                triangleDepths[i] = float.NaN;
            }

            List<float> sampledDepths = new List<float>(triCount);
            for (int i = 0; i < triCount; i++)
            {
                if (allowedTriangles != null && (i >= allowedTriangles.Length || !allowedTriangles[i]))
                {
                    continue;
                }

                int triOffset = i * 3;
                int i0 = triangles[triOffset + 0];
                int i1 = triangles[triOffset + 1];
                int i2 = triangles[triOffset + 2];
                if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= bakedVertices.Length || i1 >= bakedVertices.Length || i2 >= bakedVertices.Length)
                {
                    continue;
                }

                Vector3 worldP0 = sourceRenderer.transform.TransformPoint(bakedVertices[i0]);
                Vector3 worldP1 = sourceRenderer.transform.TransformPoint(bakedVertices[i1]);
                Vector3 worldP2 = sourceRenderer.transform.TransformPoint(bakedVertices[i2]);
                Vector3 viewport0 = probeCamera.WorldToViewportPoint(worldP0);
                Vector3 viewport1 = probeCamera.WorldToViewportPoint(worldP1);
                Vector3 viewport2 = probeCamera.WorldToViewportPoint(worldP2);
                // Triangles with any vertex at or behind the camera plane are skipped, as are
                // triangles outside the shell region.
                if (viewport0.z <= 0f || viewport1.z <= 0f || viewport2.z <= 0f)
                {
                    continue;
                }
                if (!IsTriangleInsideShellRegion(worldP0, worldP1, worldP2, viewport0, viewport1, viewport2))
                {
                    continue;
                }

                Vector3 worldCenter = (worldP0 + worldP1 + worldP2) / 3.0f;
                // Depth is the z of the triangle centroid in patch-local coordinates. Every
                // in-region triangle gets a depth, but only those whose viewport centroid lies
                // inside the shell source core mask feed the percentile.
                float depth = GetPatchLocalCoordinates(worldCenter).z;
                triangleDepths[i] = depth;
                float centerX = (viewport0.x + viewport1.x + viewport2.x) / 3.0f;
                float centerY = (viewport0.y + viewport1.y + viewport2.y) / 3.0f;
                if (IsInsideShellSourceCoreMask(centerX, centerY))
                {
                    sampledDepths.Add(depth);
                }
            }

            // The minimum sample count reuses CustomExpressionLabelMaxLength.
            if (sampledDepths.Count < CustomExpressionLabelMaxLength)
            {
                AppendDebugLog("FilterTrianglesToPreferredShellSurface fallback: insufficient depth samples.");
                return allowedTriangles;
            }

            sampledDepths.Sort();
            // For example, 20 samples with a percentile of 0.9 give index round(19 * 0.9) = 17.
            // The threshold is then the eighteenth-smallest depth plus shellSurfaceDepthTolerance.
            int percentileIndex = Mathf.Clamp(
                Mathf.RoundToInt((sampledDepths.Count - 1) * shellSurfaceDepthPercentile),
                0,
                sampledDepths.Count - 1);
            float threshold = sampledDepths[percentileIndex] + shellSurfaceDepthTolerance;

            bool[] filtered = new bool[triCount];
            int kept = 0;
            for (int i = 0; i < triCount; i++)
            {
                if (allowedTriangles != null && (i >= allowedTriangles.Length || !allowedTriangles[i]))
                {
                    continue;
                }

                float depth = triangleDepths[i];
                // Only measured triangles at or below the threshold are kept; deeper ones are
                // treated as lying behind the preferred surface.
                if (float.IsNaN(depth) || depth > threshold)
                {
                    continue;
                }

                filtered[i] = true;
                kept++;
            }

            if (kept < CustomExpressionLabelMaxLength)
            {
                AppendDebugLog(string.Format("FilterTrianglesToPreferredShellSurface fallback: kept={0} threshold={1:F4}", kept, threshold));
                return allowedTriangles;
            }

            AppendDebugLog(string.Format(
                "FilterTrianglesToPreferredShellSurface kept={0}/{1} percentile={2:F2} threshold={3:F4}",
                kept,
                triCount,
                shellSurfaceDepthPercentile,
                threshold));
            return filtered;
        }

        /// <summary>
        /// Rasterizes allowed, in-region triangles into a width by height viewport grid. Each pixel
        /// tracks the closest and second-closest triangle by interpolated viewport depth. A
        /// triangle is marked when some pixel selects it, and a pixel selects its second-closest
        /// triangle when it has one and its closest otherwise. When inputs are unusable it returns
        /// allowedTriangles unchanged.
        /// </summary>
        private bool[] BuildVisibleProjectionTriangles(
            Camera probeCamera,
            Mesh bakedMesh,
            int[] triangles,
            bool[] allowedTriangles,
            int width,
            int height,
            bool[] sourceMask)
        {
            if (probeCamera == null || bakedMesh == null || triangles == null || triangles.Length < 3 || width <= 0 || height <= 0)
            {
                return allowedTriangles;
            }

            Vector3[] bakedVertices = bakedMesh.vertices;
            if (bakedVertices == null || bakedVertices.Length == 0)
            {
                return allowedTriangles;
            }

            int triCount = triangles.Length / 3;
            float[] nearestDepth = new float[width * height];
            float[] secondNearestDepth = new float[width * height];
            int[] nearestTri = new int[width * height];
            int[] secondTri = new int[width * height];
            for (int i = 0; i < nearestDepth.Length; i++)
            {
                nearestDepth[i] = float.PositiveInfinity;
                secondNearestDepth[i] = float.PositiveInfinity;
                nearestTri[i] = -1;
                secondTri[i] = -1;
            }

            for (int triIndex = 0; triIndex < triCount; triIndex++)
            {
                if (allowedTriangles != null && (triIndex >= allowedTriangles.Length || !allowedTriangles[triIndex]))
                {
                    continue;
                }

                int triOffset = triIndex * 3;
                int i0 = triangles[triOffset + 0];
                int i1 = triangles[triOffset + 1];
                int i2 = triangles[triOffset + 2];
                if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= bakedVertices.Length || i1 >= bakedVertices.Length || i2 >= bakedVertices.Length)
                {
                    continue;
                }

                Vector3 worldP0 = sourceRenderer.transform.TransformPoint(bakedVertices[i0]);
                Vector3 worldP1 = sourceRenderer.transform.TransformPoint(bakedVertices[i1]);
                Vector3 worldP2 = sourceRenderer.transform.TransformPoint(bakedVertices[i2]);
                Vector3 vp0 = probeCamera.WorldToViewportPoint(worldP0);
                Vector3 vp1 = probeCamera.WorldToViewportPoint(worldP1);
                Vector3 vp2 = probeCamera.WorldToViewportPoint(worldP2);
                if (vp0.z <= 0f || vp1.z <= 0f || vp2.z <= 0f)
                {
                    continue;
                }
                if (!IsTriangleInsideShellRegion(worldP0, worldP1, worldP2, vp0, vp1, vp2))
                {
                    continue;
                }

                // Viewport coordinates map onto pixel indices 0 to width-1. With width 64, x = 0.5
                // lands at 31.5, and pixel centres are tested at x + 0.5.
                Vector2 p0 = new Vector2(vp0.x * (width - 1), vp0.y * (height - 1));
                Vector2 p1 = new Vector2(vp1.x * (width - 1), vp1.y * (height - 1));
                Vector2 p2 = new Vector2(vp2.x * (width - 1), vp2.y * (height - 1));

                // Twice the signed screen area; near-degenerate triangles would make barycentric
                // weights unstable, so they are skipped.
                float area = (p1.x - p0.x) * (p2.y - p0.y) - (p1.y - p0.y) * (p2.x - p0.x);
                if (Mathf.Abs(area) <= 0.0001f)
                {
                    continue;
                }

                int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x))), 0, width - 1);
                int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x))), 0, width - 1);
                int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y))), 0, height - 1);
                int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y))), 0, height - 1);

                for (int y = minY; y <= maxY; y++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        // With a source mask, only pixels whose y * width + x entry is true are
                        // rasterized, so the mask must use the same dimensions and row order.
                        if (sourceMask != null)
                        {
                            int maskIndex = y * width + x;
                            if (maskIndex < 0 || maskIndex >= sourceMask.Length || !sourceMask[maskIndex])
                            {
                                continue;
                            }
                        }

                        Vector3 barycentric;
                        if (!TryComputeBarycentric(new Vector2(x + 0.5f, y + 0.5f), p0, p1, p2, out barycentric))
                        {
                            continue;
                        }
                        // A small negative tolerance keeps pixels exactly on shared edges so
                        // neighbouring triangles leave no gaps.
                        if (barycentric.x < -1e-4f || barycentric.y < -1e-4f || barycentric.z < -1e-4f)
                        {
                            continue;
                        }

                        // Depth is the viewport z, distance from the camera, interpolated by the
                        // barycentric weights.
                        float depth = vp0.z * barycentric.x + vp1.z * barycentric.y + vp2.z * barycentric.z;
                        if (depth <= 0f)
                        {
                            continue;
                        }

                        int index = y * width + x;
                        // A new closest must win by more than 1e-4, and it pushes the previous
                        // closest triangle down to second place. When the same triangle was
                        // already closest, the second slot is left alone.
                        if (depth < nearestDepth[index] - 1e-4f)
                        {
                            if (nearestTri[index] != triIndex)
                            {
                                secondNearestDepth[index] = nearestDepth[index];
                                secondTri[index] = nearestTri[index];
                            }

                            nearestDepth[index] = depth;
                            nearestTri[index] = triIndex;
                        }
                        else if (triIndex != nearestTri[index] && depth < secondNearestDepth[index] - 1e-4f)
                        {
                            secondNearestDepth[index] = depth;
                            secondTri[index] = triIndex;
                        }
                    }
                }
            }

            bool[] visible = new bool[triCount];
            int selectedSecondSurfacePixels = 0;
            for (int i = 0; i < nearestTri.Length; i++)
            {
                // Choosing the second-closest triangle when one exists marks the surface behind
                // the front one at that pixel. Pixels with a single hit mark their only triangle,
                // and pixels with no hit mark nothing.
                int selectedTri = secondTri[i] >= 0 ? secondTri[i] : nearestTri[i];
                if (secondTri[i] >= 0)
                {
                    selectedSecondSurfacePixels++;
                }

                if (selectedTri >= 0 && selectedTri < visible.Length)
                {
                    visible[selectedTri] = true;
                }
            }

            AppendDebugLog(string.Format("BuildVisibleProjectionTriangles preferSecondSurface secondSurfacePixels={0} triCount={1}", selectedSecondSurfacePixels, triCount));
            return visible;
        }
}
