/*
 * Builds and compares the text signatures that decide whether cached face captures and generated
 * expression textures still match the current model and settings. It also resolves expression
 * keys, including lip-sync variants, into entries whose prompts drive an image editing request.
 * EnsureExpressionCacheValidity compares the output of BuildExpressionCacheSignature with a stored
 * signature file, after first normalising the renderer path in the stored text; on any difference
 * it marks the face shell dirty and drops projected texture caches. A lip-sync key joins a base
 * expression key and a mouth shape key with LipSyncVariantSeparator, and building, parsing,
 * resolving and prompting all use the same trim and lower-case normalisation. Custom expressions
 * live in _expressionLibrary: the readers here load it on demand through
 * EnsureExpressionLibraryLoaded, and the writers save it back through SaveExpressionLibrary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Cysharp.Threading.Tasks;
using RuntimeMeshy;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Does nothing when no storage directory is set, so no signature is read or written. On a
    /// mismatch it invalidates only the projected textures and the face shell, and the expression
    /// texture files stay on disk.
    /// </summary>
    private void EnsureExpressionCacheValidity()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return;
        }

        string signature = BuildExpressionCacheSignature();
        string signaturePath = GetExpressionSignaturePath();
        // Starts empty, so a missing file or a failed read ends in a mismatch with the non-empty
        // fresh signature, and the signature file is then rewritten.
        string storedSignature = string.Empty;

        try
        {
            if (!string.IsNullOrWhiteSpace(signaturePath) && File.Exists(signaturePath))
            {
                storedSignature = File.ReadAllText(signaturePath);
            }
        }
        catch (Exception ex)
        {
            AppendDebugLog("EnsureExpressionCacheValidity read failed error=" + ex.Message);
        }

        // The stored renderer field may hold a longer scene path or a numbered instance name.
        // Normalising it first keeps a moved or re-instantiated model from counting as a change.
        // Passing false skips the bust-field rewrite, which applies only to capture signatures.
        storedSignature = NormalizeStoredRendererSignature(storedSignature, false);
        if (string.Equals(
            storedSignature,
            signature,
            StringComparison.Ordinal))
        {
            AppendDebugLog("EnsureExpressionCacheValidity matched existing signature.");
            return;
        }

        AppendDebugLog("EnsureExpressionCacheValidity detected signature change. Preserving server-managed expression cache files.");
        // Marks the shell for rebuild and drops the projected caches, so nothing projected under
        // the old settings is reused after the signature changes.
        _faceShellDirty = true;
        DiscardProjectedTextureCaches("expression-signature-changed");

        // The new signature is written only after the caches are discarded. A failed write is only
        // logged, so the next call sees the mismatch again and discards again.
        try
        {
            if (!string.IsNullOrWhiteSpace(signaturePath))
            {
                File.WriteAllText(signaturePath, signature);
            }
        }
        catch (Exception ex)
        {
            AppendDebugLog("EnsureExpressionCacheValidity write failed error=" + ex.Message);
        }
    }

    /// <summary>
    /// Builds the key for a face-patch capture from the renderer path, capture resolution, facing
    /// flip, and the patch frame and depth bounds in model-local space. Each float is written with
    /// five decimals, so values that agree to that precision give the same key. The override
    /// renderer lets a caller key a renderer other than sourceRenderer.
    /// </summary>
    private string BuildCaptureCacheSignature(SkinnedMeshRenderer rendererOverride = null)
    {
        SkinnedMeshRenderer rendererForSignature = rendererOverride != null ? rendererOverride : sourceRenderer;
        string rendererIdentity = GetProjectionRendererIdentity(rendererForSignature);

        string baseSignature = string.Join("|",
            CaptureCacheSignatureVersion,
            _bustMode ? "bust=v3" : "bust=0",
            "renderer=" + rendererIdentity,
            captureResolution.ToString(),
            facingFlipped ? "flip=1" : "flip=0",
            string.Format("center={0:F5},{1:F5},{2:F5}",
                patchCenterLocal.x,
                patchCenterLocal.y,
                patchCenterLocal.z),
            string.Format("forward={0:F5},{1:F5},{2:F5}",
                patchForwardLocal.x,
                patchForwardLocal.y,
                patchForwardLocal.z),
            string.Format("up={0:F5},{1:F5},{2:F5}",
                patchUpLocal.x,
                patchUpLocal.y,
                patchUpLocal.z),
            string.Format("size={0:F5},{1:F5}", patchSize.x, patchSize.y),
            string.Format("front={0:F5}", patchFrontZ),
            string.Format("back={0:F5}", patchBackZ)
        );

        // The head-frame suffix is added only when head weights are unreliable and the legacy head
        // frame is not kept, so captures made with the geometry-based head frame get a different
        // key from the others.
        return _headWeightsUnreliable
            && !_keepLegacyHeadFrame
                ? baseSignature + "|headFrame=geometry-v1"
                : baseSignature;
    }

    /// <summary>
    /// Removes a trailing "(Clone)" and then one trailing numeric " (n)" suffix, so instances
    /// compare by their base name. Example: "Avatar (2)(Clone)" becomes "Avatar (2)"; " (" is found
    /// at index 6, the inner text "2" parses, and the result is "Avatar". "Head (Left)" keeps its
    /// suffix because "Left" is not an integer.
    /// </summary>
    private static string StripRuntimeInstanceSuffix(string name)
    {
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
        {
            name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        }

        // The inner text runs from just after " (" to just before the closing ")", hence the start
        // offset of 2 and the length of name.Length minus suffixStart minus 3.
        int suffixStart = name.LastIndexOf(" (", StringComparison.Ordinal);
        if (suffixStart >= 0
            && name.EndsWith(")", StringComparison.Ordinal)
            && int.TryParse(
                name.Substring(
                    suffixStart + 2,
                    name.Length - suffixStart - 3),
                out _))
        {
            name = name.Substring(0, suffixStart);
        }

        return name;
    }

    /// <summary>
    /// Returns "&lt;null&gt;" when there is no renderer, and the full transform path when the
    /// renderer lies outside modelRoot. Otherwise it returns a path from the suffix-stripped root
    /// name down to the renderer. Example: root "Avatar(Clone)" with renderer Mesh/Body beneath it
    /// gives "Avatar/Mesh/Body", the same result as a root named "Avatar (1)".
    /// </summary>
    private string GetProjectionRendererIdentity(SkinnedMeshRenderer renderer)
    {
        if (renderer == null)
        {
            return "<null>";
        }

        if (modelRoot == null
            || !renderer.transform.IsChildOf(modelRoot))
        {
            return GetTransformPath(renderer.transform);
        }

        List<string> segments = new List<string>();
        Transform current = renderer.transform;
        // Walks up the parents to modelRoot without including it; IsChildOf above guarantees the
        // walk reaches it. When the renderer sits on modelRoot itself, IsChildOf is still true,
        // the loop never runs, and only the root name is used.
        while (current != modelRoot)
        {
            segments.Add(current.name);
            current = current.parent;
        }

        // Key the projection cache by the stable character path.
        segments.Add(StripRuntimeInstanceSuffix(modelRoot.name));
        // Segments were collected from the leaf upward, so reversing them puts the root first.
        segments.Reverse();
        return string.Join("/", segments);
    }

    /// <summary>
    /// Rewrites each "renderer=" field of a stored signature so it starts at the last segment whose
    /// stripped name equals the stripped modelRoot name. Stored paths then compare against
    /// GetProjectionRendererIdentity output. Example: "renderer=Scene/Stage/Avatar (1)/Mesh/Body"
    /// becomes "renderer=Avatar/Mesh/Body". Blank signatures, calls with no modelRoot, and fields
    /// with no matching segment pass through unchanged.
    /// </summary>
    private string NormalizeStoredRendererSignature(string signature, bool capture)
    {
        if (string.IsNullOrWhiteSpace(signature) || modelRoot == null)
        {
            return signature;
        }

        // Splitting on single bars and joining back loses nothing, so the "||" separators inside
        // the preset part of an expression signature survive as empty fields.
        string[] parts = signature.Split('|');
        for (int i = 0; i < parts.Length; i++)
        {
            if (!parts[i].StartsWith("renderer=", StringComparison.Ordinal))
            {
                continue;
            }

            string[] segments = parts[i]
                .Substring("renderer=".Length)
                .Split('/');
            string rootName = StripRuntimeInstanceSuffix(modelRoot.name);
            // FindLastIndex picks the matching segment closest to the renderer, so an ancestor
            // higher up with the same name as the root is cut off along with everything above it.
            int rootIndex = Array.FindLastIndex(
                segments,
                s => string.Equals(
                    StripRuntimeInstanceSuffix(s),
                    rootName,
                    StringComparison.Ordinal));

            if (rootIndex < 0)
            {
                continue;
            }

            // The matched segment is replaced by the stripped root name and every earlier segment
            // is dropped, so "Avatar (1)" and "Avatar(Clone)" both normalise to "Avatar".
            segments[rootIndex] = rootName;
            parts[i] = "renderer=" + string.Join(
                "/",
                segments.Skip(rootIndex));
        }

        signature = string.Join("|", parts);
        // Applies only to capture signatures with bust mode off. A stored value starting
        // "capture_pose_v4|renderer=" has no bust field, so "bust=0" is inserted after the
        // version, where BuildCaptureCacheSignature places it. The stored value can then match a
        // fresh non-bust signature of that version.
        if (capture
            && !_bustMode
            && signature.StartsWith("capture_pose_v4|renderer=", StringComparison.Ordinal))
        {
            signature = signature.Replace(
                "capture_pose_v4|renderer=",
                "capture_pose_v4|bust=0|renderer=");
        }

        return signature;
    }

    /// <summary>
    /// Joins the face model id and label, the renderer path, the projection material and texture,
    /// and the settings for preparing, projecting and overlaying expression images. It also
    /// includes every default preset's key and prompt. Changing any of these, including editing a
    /// preset prompt, gives a new signature, and EnsureExpressionCacheValidity then invalidates the
    /// projected caches.
    /// </summary>
    private string BuildExpressionCacheSignature()
    {
        string rendererIdentity = GetProjectionRendererIdentity(sourceRenderer);
        string materialIdentity = _projectionMaterial != null ? _projectionMaterial.name : "<null>";
        string textureIdentity = _originalProjectionTexture != null ? _originalProjectionTexture.name : "<null>";
        // The size comes from the readable copy of the projection texture, while the name comes
        // from the original texture.
        string textureSizeIdentity = _originalProjectionTextureReadable != null
            ? _originalProjectionTextureReadable.width + "x" + _originalProjectionTextureReadable.height
            : "<null>";
        // Each preset adds "key:prompt", joined with "||", so reordering the presets also changes
        // the signature.
        string presetSignature = string.Join("||", DefaultPresets.Select(p => p.key + ":" + p.prompt));
        // Floats are rounded to three or four decimals, and booleans and ints are written as text,
        // so only changes visible at that precision alter the signature. The apply mode enum is
        // written as its integer value.
        string signature = string.Join("|",
            ExpressionCacheSignatureVersion,
            _bustMode ? "bustProj=v4" : "bustProj=0",
            "faceModel=" + GetFaceExpressionModelIdForSignature(),
            "faceModelLabel=" + GetFaceExpressionModelLabel(),
            "renderer=" + rendererIdentity,
            "projectionMaterial=" + materialIdentity,
            "projectionTexture=" + textureIdentity,
            "projectionTextureSize=" + textureSizeIdentity,
            string.Format("projectionUv={0:F3},{1:F3},{2:F3},{3:F3}",
                _projectionUvScale.x,
                _projectionUvScale.y,
                _projectionUvOffset.x,
                _projectionUvOffset.y),
            string.Format("flattenI2I={0}", flattenNeutralOnWhiteForImageToImage),
            string.Format("applyMode={0}", (int)expressionApplyMode),
            string.Format("align={0}", alignExpressionToNeutral),
            string.Format("colorMatch={0}", matchExpressionColorToNeutral),
            string.Format("neutralAlpha={0}", keyBlackWithNeutralAlpha),
            string.Format("diff={0:F3}", expressionDiffThreshold),
            string.Format("alpha={0:F3}", projectionAlphaThreshold),
            string.Format("opaque={0}", projectionUseOpaqueReplace),
            string.Format("brush={0}", projectionBrushRadius),
            string.Format("seamPadding={0}", projectionSeamPaddingRadius),
            string.Format("faceMask={0}", limitProjectionToFaceMask),
            string.Format("projMask={0:F3},{1:F3},{2:F3},{3:F3}",
                projectionFaceMaskCenter.x,
                projectionFaceMaskCenter.y,
                projectionFaceMaskRadius.x,
                projectionFaceMaskRadius.y),
            string.Format("projRegion={0:F3},{1:F3},{2:F3},{3:F3},{4:F3}",
                projectionFaceRegionWidthScale,
                projectionFaceRegionHeightUpScale,
                projectionFaceRegionHeightDownScale,
                projectionFaceRegionFrontScale,
                projectionFaceRegionBackScale),
            string.Format("projNormal={0:F3},{1:F3}",
                projectionTriangleHeadWeightThreshold,
                projectionFaceNormalDotThreshold),
            string.Format("projHits={0},{1:F3}",
                projectionMaxSurfaceHits,
                projectionSurfaceDepthWindow),
            string.Format("shell={0}", useFaceShellOverlay),
            string.Format("shellCore={0}", shellUseCoreFaceMask),
            string.Format("shellUv={0:F3},{1:F3},{2:F3},{3:F3}",
                shellUvScaleX,
                shellUvScaleY,
                shellUvCenter.x,
                shellUvCenter.y),
            string.Format("shellMask={0:F3},{1:F3},{2:F3},{3:F3}",
                shellSourceMaskCenter.x,
                shellSourceMaskCenter.y,
                shellSourceMaskRadius.x,
                shellSourceMaskRadius.y),
            string.Format("shellDepth={0:F4},{1:F3},{2:F3},{3:F4},{4:F3},{5:F4}",
                faceShellForwardOffset,
                shellRegionFrontDepthScale,
                shellRegionBackDepthScale,
                faceShellNormalOffset,
                shellSurfaceDepthPercentile,
                shellSurfaceDepthTolerance),
            string.Format("featureMask={0:F3},{1:F3}",
                sourceHeadVerticalFraction,
                sourceHeadBottomWidthFraction),
            presetSignature
        );

        // Unlike the capture signature, this head-weight suffix depends only on
        // _headWeightsUnreliable and ignores _keepLegacyHeadFrame.
        return _headWeightsUnreliable ? signature + "|headWeights=geometry-v1" : signature;
    }

    /// <summary>
    /// Prepares the image sent for image-to-image editing. With flattening on, each pixel is
    /// blended over white by its alpha and made opaque. With flattening off, or when the pixel
    /// count differs from width times height, the method returns source itself, so the result may
    /// be the input object or a new texture. A null source gives null.
    /// </summary>
    private Texture2D BuildImageToImageInputTexture(Texture2D source)
    {
        if (source == null)
        {
            return null;
        }

        if (!flattenNeutralOnWhiteForImageToImage)
        {
            return source;
        }

        Color32[] sourcePixels = source.GetPixels32();
        if (sourcePixels == null || sourcePixels.Length != source.width * source.height)
        {
            return source;
        }

        Texture2D whiteBackedTexture = new Texture2D(
            source.width,
            source.height,
            TextureFormat.RGBA32,
            false,
            false)
        {
            name = source.name + "_I2IWhite",
        };

        Color32[] whiteBackedPixels = new Color32[sourcePixels.Length];
        for (int i = 0; i < sourcePixels.Length; i++)
        {
            Color32 pixel = sourcePixels[i];
            // Lerps from white toward the pixel colour by alpha: alpha 0 gives pure white and
            // alpha 255 keeps the colour. A black pixel with alpha 128 gives Lerp(255, 0, 0.502) =
            // 127.0, rounded to 127 in each channel.
            float alpha = pixel.a / 255f;
            int red = Mathf.RoundToInt(Mathf.Lerp(255f, pixel.r, alpha));
            int green = Mathf.RoundToInt(Mathf.Lerp(255f, pixel.g, alpha));
            int blue = Mathf.RoundToInt(Mathf.Lerp(255f, pixel.b, alpha));
            // Lerp clamps its factor and both ends lie in 0..255, so each rounded channel fits the
            // byte cast. Alpha is forced to 255 because the background is now baked in.
            whiteBackedPixels[i] = new Color32((byte)red, (byte)green, (byte)blue, 255);
        }

        whiteBackedTexture.SetPixels32(whiteBackedPixels);
        // Uploads the pixels without generating mipmaps and keeps the texture readable on the CPU.
        whiteBackedTexture.Apply(false, false);
        return whiteBackedTexture;
    }

    /// <summary>
    /// Lazily yields the expression keys whose cached data may need invalidating, in this order:
    /// the default lip-sync base's variants, then each default preset with its variants, then each
    /// custom expression with its variants. Generated entries carry only a key. Because the
    /// iterator is lazy, the library loads only when enumeration gets past the presets, and a null
    /// library ends the sequence there.
    /// </summary>
    private IEnumerable<RM_FaceExpressionEntry> EnumerateExpressionEntriesForCacheInvalidation()
    {
        foreach (string variantKey in EnumerateLipSyncVariantKeys(DefaultLipSyncBaseExpressionKey))
        {
            yield return new RM_FaceExpressionEntry
            {
                key = variantKey,
            };
        }

        foreach (RM_FaceExpressionPreset preset in DefaultPresets)
        {
            yield return new RM_FaceExpressionEntry
            {
                key = preset.key,
            };

            foreach (string variantKey in EnumerateLipSyncVariantKeys(preset.key))
            {
                yield return new RM_FaceExpressionEntry
                {
                    key = variantKey,
                };
            }
        }

        EnsureExpressionLibraryLoaded();
        if (_expressionLibrary == null)
        {
            yield break;
        }

        foreach (RM_FaceExpressionEntry entry in _expressionLibrary.customExpressions)
        {
            // Null entries and entries with a blank key are skipped together with their variants.
            if (entry == null
                || string.IsNullOrWhiteSpace(entry.key))
            {
                continue;
            }

            yield return entry;
            foreach (string variantKey in EnumerateLipSyncVariantKeys(entry.key))
            {
                yield return new RM_FaceExpressionEntry
                {
                    key = variantKey,
                };
            }
        }
    }

    /// <summary>
    /// Looks up a key in a fixed order: a valid lip-sync variant key first, then the default
    /// presets by case-insensitive key, then the custom library. A variant key whose base does not
    /// resolve returns null without trying the other sources. Preset matches return a new built-in
    /// entry on each call.
    /// </summary>
    private RM_FaceExpressionEntry ResolveExpressionEntry(string expressionKey)
    {
        string baseExpressionKey;
        string mouthShapeKey;
        if (TryParseLipSyncVariantKey(expressionKey, out baseExpressionKey, out mouthShapeKey))
        {
            return BuildLipSyncVariantEntry(baseExpressionKey, mouthShapeKey);
        }

        RM_FaceExpressionPreset preset = DefaultPresets.FirstOrDefault(x => string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase));
        if (preset != null)
        {
            return new RM_FaceExpressionEntry
            {
                key = preset.key,
                label = preset.label,
                prompt = preset.prompt,
                isBuiltIn = true,
            };
        }

        EnsureExpressionLibraryLoaded();
        return _expressionLibrary.customExpressions.FirstOrDefault(x => string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase));
    }

    private bool IsBuiltInExpressionKey(string expressionKey)
    {
        return DefaultPresets.Any(x => string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Pairs the resolved entry with the expression its image is derived from; unknown keys give
    /// null. Plain keys derive from "neutral". For a variant of base "smile", the "a" shape derives
    /// from smile's "close" variant, and that "close" variant derives from "smile" itself. Only the
    /// default base's "close" variant derives from "neutral".
    /// </summary>
    private ResolvedExpressionRequest ResolveExpressionRequest(string expressionKey)
    {
        RM_FaceExpressionEntry targetEntry = ResolveExpressionEntry(expressionKey);
        if (targetEntry == null)
        {
            return null;
        }

        ResolvedExpressionRequest request = new ResolvedExpressionRequest
        {
            entry = targetEntry,
            sourceExpressionKey = "neutral",
        };

        string baseExpressionKey;
        string mouthShapeKey;
        if (TryParseLipSyncVariantKey(expressionKey, out baseExpressionKey, out mouthShapeKey))
        {
            request.lipSyncBaseExpressionKey = baseExpressionKey;
            request.mouthShapeKey = mouthShapeKey;
            if (string.Equals(mouthShapeKey, "close", StringComparison.OrdinalIgnoreCase))
            {
                request.sourceExpressionKey = string.Equals(baseExpressionKey, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase)
                    ? "neutral"
                    : baseExpressionKey;
            }
            else
            {
                request.sourceExpressionKey = BuildLipSyncVariantKey(baseExpressionKey, "close");
            }
        }

        return request;
    }

    /// <summary>
    /// Reduces the base through ResolveExpressionFamilyKey, so a base that is itself a variant key
    /// becomes the text before its first separator. Returns null for a blank base or shape, or when
    /// the base does not resolve. Only variants of the default base are marked built-in, and the
    /// timestamps are copied from the base entry.
    /// </summary>
    private RM_FaceExpressionEntry BuildLipSyncVariantEntry(string baseExpressionKey, string mouthShapeKey)
    {
        string normalizedBaseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);
        string normalizedMouthShapeKey = NormalizeLipSyncMouthShapeKey(mouthShapeKey);
        if (string.IsNullOrWhiteSpace(normalizedBaseExpressionKey) || string.IsNullOrWhiteSpace(normalizedMouthShapeKey))
        {
            return null;
        }

        RM_FaceExpressionEntry baseExpression = ResolveLipSyncBaseExpression(normalizedBaseExpressionKey);
        // A shape missing from DefaultLipSyncMouthShapes does not stop the entry; the label falls
        // back to the upper-cased key, so "o" shows as "O".
        RM_FaceLipSyncMouthShape mouthShape = DefaultLipSyncMouthShapes.FirstOrDefault(shape => string.Equals(shape.key, normalizedMouthShapeKey, StringComparison.OrdinalIgnoreCase));
        if (baseExpression == null)
        {
            return null;
        }

        return new RM_FaceExpressionEntry
        {
            key = BuildLipSyncVariantKey(normalizedBaseExpressionKey, normalizedMouthShapeKey),
            label = baseExpression.label + " " + (mouthShape != null ? mouthShape.label : normalizedMouthShapeKey.ToUpperInvariant()),
            prompt = BuildLipSyncPrompt(baseExpression, normalizedMouthShapeKey),
            isBuiltIn = string.Equals(normalizedBaseExpressionKey, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase),
            createdAtIso = baseExpression.createdAtIso,
            updatedAtIso = baseExpression.updatedAtIso,
        };
    }

    /// <summary>
    /// Answers the default base key with a synthesised "Natural" entry. Any other key is looked up
    /// case-insensitively among custom expressions only, so default presets are not matched as
    /// lip-sync bases here.
    /// </summary>
    private RM_FaceExpressionEntry ResolveLipSyncBaseExpression(string baseExpressionKey)
    {
        if (string.Equals(baseExpressionKey, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            return new RM_FaceExpressionEntry
            {
                key = DefaultLipSyncBaseExpressionKey,
                label = "Natural",
                prompt = "current resting face",
                isBuiltIn = true,
            };
        }

        EnsureExpressionLibraryLoaded();
        return _expressionLibrary.customExpressions.FirstOrDefault(x => string.Equals(x.key, baseExpressionKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Chooses among three prompts: a closed mouth on the default face, a closed mouth on any other
    /// base, and an open vowel shape built from a shared template. Each asks the editor to change
    /// only the mouth and keep hand-painted strokes where they are. The default-face prompt also
    /// lists eye details and the upper-face expression to keep, while the other closed prompt asks
    /// to keep the current emotion.
    /// </summary>
    private static string BuildLipSyncPrompt(RM_FaceExpressionEntry baseExpression, string mouthShapeKey)
    {
        bool naturalClosedMouth = string.Equals(NormalizeLipSyncMouthShapeKey(mouthShapeKey), "close", StringComparison.OrdinalIgnoreCase);
        if (naturalClosedMouth)
        {
            bool usesDefaultFace = string.Equals(baseExpression != null ? baseExpression.key : null, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase);
            if (usesDefaultFace)
            {
                return "Please edit this input character face image. Keep the character identity and anime-style 3D rendering exactly the same. Keep the face position, face size, head angle, camera angle, framing, left-right orientation, hairstyle, hair color, hair accessories, outfit, neck, choker, colors, and lighting exactly the same. Keep the eyes exactly as they are: the same eye shape, eye size, iris color, pupil, eye highlights, eyelids, eyelashes, eyeline, and eyebrows. Never change the eye color. Keep the nose, cheeks, forehead, skin tone, face outline, jawline, and current upper-face expression exactly the same. IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image. Edit only the mouth: set only the mouth to a natural fully closed mouth for silence without auto-correcting, symmetrizing, or tidying up any painted strokes on the face or neck. Do not change anything outside the mouth area. Do not redraw, clean up, auto-correct, or reinterpret the face from imagination; this is a strictly localized mouth-only retouch of the given image. Do not mirror the image.";
            }

            return "Please edit this input character face image. Keep the character identity and anime-style 3D rendering exactly the same. Keep the face position, face size, head angle, camera angle, framing, left-right orientation, hairstyle, hair color, hair accessories, outfit, clothing design, neck, choker, body pose, colors, lighting, eyes, eyelids, eyelashes, eyebrows, nose, cheeks, forehead, skin tone, and current emotion exactly the same. IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image. Do not recreate, clean up, auto-correct, or reinterpret the expression or face from text. Edit only the mouth: set only the mouth to a natural fully closed mouth for silence without auto-correcting, symmetrizing, or tidying up any painted strokes on the face or neck. Do not change anything outside the mouth area. Do not mirror the image.";
        }

        // Slot {0} takes the keep-list and the stroke-preservation text, and {1} takes the
        // vowel-specific instruction. The Japanese sentence between them repeats the request to
        // leave freehand lines and asymmetric paint untouched and change only the mouth.
        string mouthShapeInstruction = BuildLipSyncMouthInstruction(mouthShapeKey);
        return string.Format(
            "Please edit this input character face image. Keep the character identity and anime-style 3D rendering exactly the same. {0}" +
            "顔や首元に描かれたフリーハンドの線・非対称な塗り・模様を自動補正や左右対称化せずそのまま残し、口だけを変更してください。 " +
            "Make it look like a subtle natural conversational lip-sync mouth shape. Avoid exaggerated anime-style mouth opening. " +
            "Keep teeth and inner mouth visibility minimal unless naturally necessary. {1}",
            "Keep the face position, face size, head angle, camera angle, framing, left-right orientation, hairstyle, hair color, hair accessories, outfit, colors, lighting, eyes, eyelids, eyelashes, eyebrows, nose, cheeks, forehead, neck, choker, skin tone, and the current emotion exactly the same. " +
            "IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image. Do not mirror the image. Edit only the mouth while keeping all surrounding painted strokes and custom colors asymmetric and untouched. Do not change anything outside the mouth area. ",
            mouthShapeInstruction);
    }

    /// <summary>
    /// Maps a normalised shape key to a bilingual instruction for the vowels a, i, u, e and o, each
    /// asking for a small conversational opening. "close" and unknown keys fall to the generic
    /// slightly-open instruction, though BuildLipSyncPrompt handles "close" before it reaches here.
    /// </summary>
    private static string BuildLipSyncMouthInstruction(string mouthShapeKey)
    {
        switch (NormalizeLipSyncMouthShapeKey(mouthShapeKey))
        {
            case "a":
                return "口だけを日本語の「あ」の形にしてください。 " +
                    "ただし会話中の自然な小さめの口にしてください。 " +
                    "少し縦に開き、あごは軽く下げる程度にしてください。 " +
                    "大きく開けすぎないでください。 " +
                    "English: make only the mouth into a natural conversational Japanese vowel A shape with a slightly vertical small-to-medium opening.";
            case "i":
                return "口だけを日本語の「い」の形にしてください。 " +
                    "口角をやや左右に引き、細く浅く開いた自然な口にしてください。 " +
                    "横に引きすぎないでください。 " +
                    "English: make only the mouth into a natural conversational Japanese vowel I shape with gently stretched lips and a small narrow opening.";
            case "u":
                return "口だけを日本語の「う」の形にしてください。 " +
                    "唇を軽く丸めて少し前にすぼめ、小さく控えめな丸い開口にしてください。 " +
                    "強くすぼめすぎないでください。 " +
                    "English: make only the mouth into a natural conversational Japanese vowel U shape with a small soft rounded puckered opening.";
            case "e":
                return "口だけを日本語の「え」の形にしてください。 " +
                    "少しだけ開き、横幅が縦幅よりやや広い自然で控えめな口にしてください。 " +
                    "平たすぎず大きすぎないでください。 " +
                    "English: make only the mouth into a natural conversational Japanese vowel E shape with a subtle medium-wide opening.";
            case "o":
                return "口だけを日本語の「お」の形にしてください。 " +
                    "小さめで自然な丸い開口にしてください。 " +
                    "驚いた時のような大きな丸口にしないでください。 " +
                    "English: make only the mouth into a natural conversational Japanese vowel O shape with a small soft rounded opening.";
            default:
                return "口だけを会話中の自然な小さめの開いた口にしてください。 " +
                    "大きく開けすぎないでください。 " +
                    "English: make only the mouth slightly open for natural speech.";
        }
    }

    /// <summary>
    /// Yields one key per mouth shape with a non-blank key in DefaultLipSyncMouthShapes, in list
    /// order; the base key itself is not checked.
    /// </summary>
    private IEnumerable<string> EnumerateLipSyncVariantKeys(string baseExpressionKey)
    {
        foreach (RM_FaceLipSyncMouthShape mouthShape in DefaultLipSyncMouthShapes)
        {
            if (mouthShape == null || string.IsNullOrWhiteSpace(mouthShape.key))
            {
                continue;
            }

            yield return BuildLipSyncVariantKey(baseExpressionKey, mouthShape.key);
        }
    }

    /// <summary>
    /// Produces the trimmed base, the separator, then the lower-cased shape. A blank base gives a
    /// key that starts with the separator, which TryParseLipSyncVariantKey rejects because its base
    /// part is empty.
    /// </summary>
    private static string BuildLipSyncVariantKey(string baseExpressionKey, string mouthShapeKey)
    {
        return (string.IsNullOrWhiteSpace(baseExpressionKey) ? string.Empty : baseExpressionKey.Trim()) +
               LipSyncVariantSeparator +
               NormalizeLipSyncMouthShapeKey(mouthShapeKey);
    }

    /// <summary>
    /// Accepts a key only if it splits into exactly two parts on the separator, the second part
    /// names a shape in DefaultLipSyncMouthShapes after normalising, and the first part is not
    /// blank. A key containing the separator twice fails. The outputs stay null on an early
    /// failure. With a blank base, they hold an empty base and the normalised shape while the
    /// method returns false.
    /// </summary>
    private static bool TryParseLipSyncVariantKey(string expressionKey, out string baseExpressionKey, out string mouthShapeKey)
    {
        baseExpressionKey = null;
        mouthShapeKey = null;
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return false;
        }

        string[] parts = expressionKey.Split(new[] { LipSyncVariantSeparator }, StringSplitOptions.None);
        if (parts.Length != 2)
        {
            return false;
        }

        string normalizedMouthShapeKey = NormalizeLipSyncMouthShapeKey(parts[1]);
        bool validShape = DefaultLipSyncMouthShapes.Any(shape => string.Equals(shape.key, normalizedMouthShapeKey, StringComparison.OrdinalIgnoreCase));
        if (!validShape)
        {
            return false;
        }

        baseExpressionKey = string.IsNullOrWhiteSpace(parts[0]) ? string.Empty : parts[0].Trim();
        mouthShapeKey = normalizedMouthShapeKey;
        return !string.IsNullOrWhiteSpace(baseExpressionKey);
    }

    /// <summary>
    /// Returns the trimmed text before the first separator, or the whole trimmed key when there is
    /// no separator. Unlike TryParseLipSyncVariantKey, it does not check the mouth shape or the
    /// number of parts.
    /// </summary>
    private static string ResolveExpressionFamilyKey(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return string.Empty;
        }

        int separatorIndex = expressionKey.IndexOf(LipSyncVariantSeparator, StringComparison.Ordinal);
        if (separatorIndex < 0)
        {
            return expressionKey.Trim();
        }

        return expressionKey.Substring(0, separatorIndex).Trim();
    }

    /// <summary>
    /// Applies the same acceptance rules as TryParseLipSyncVariantKey and discards the mouth shape.
    /// </summary>
    private static bool TryGetLipSyncBaseExpressionKey(string expressionKey, out string baseExpressionKey)
    {
        string unusedMouthShapeKey;
        return TryParseLipSyncVariantKey(expressionKey, out baseExpressionKey, out unusedMouthShapeKey);
    }

    /// <summary>
    /// Null or blank becomes empty; otherwise the key is trimmed and lower-cased, so " A " becomes
    /// "a" and matches the switch cases elsewhere.
    /// </summary>
    private static string NormalizeLipSyncMouthShapeKey(string mouthShapeKey)
    {
        return string.IsNullOrWhiteSpace(mouthShapeKey) ? string.Empty : mouthShapeKey.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Known shapes map to localised labels through RM_Loc.T. An unknown key is shown trimmed as
    /// given, and a blank key gets a generic label.
    /// </summary>
    private static string ResolveLipSyncMouthShapeDisplayLabel(string mouthShapeKey)
    {
        switch (NormalizeLipSyncMouthShapeKey(mouthShapeKey))
        {
            case "close":
                return RM_Loc.T("閉じ");
            case "a":
                return RM_Loc.T("あ");
            case "i":
                return RM_Loc.T("い");
            case "u":
                return RM_Loc.T("う");
            case "e":
                return RM_Loc.T("え");
            case "o":
                return RM_Loc.T("お");
            default:
                return string.IsNullOrWhiteSpace(mouthShapeKey) ? RM_Loc.T("口形") : mouthShapeKey.Trim();
        }
    }

    /// <summary>
    /// Reports a texture as cached if the in-memory cache holds a non-destroyed texture or the
    /// texture file exists. A projected texture file counts only while texture projection is on and
    /// the face shell overlay is off.
    /// </summary>
    private bool HasCachedExpressionTexture(string expressionKey)
    {
        if (_textureCache.TryGetValue(expressionKey, out Texture2D cachedTexture) && cachedTexture != null)
        {
            return true;
        }

        string texturePath = GetTextureCachePath(expressionKey);
        if (!string.IsNullOrWhiteSpace(texturePath) && File.Exists(texturePath))
        {
            return true;
        }

        string projectedPath = GetProjectedTextureCachePath(expressionKey);
        return UsesTextureProjection
            && !UsesFaceShellOverlay
            && !string.IsNullOrWhiteSpace(projectedPath)
            && File.Exists(projectedPath);
    }

    /// <summary>
    /// Returns the first custom entry whose prompt, after NormalizePrompt, equals the normalised
    /// input under ordinal comparison; a blank prompt returns null.
    /// </summary>
    private RM_FaceExpressionEntry FindCustomExpressionByPrompt(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return null;
        }

        EnsureExpressionLibraryLoaded();
        return _expressionLibrary.customExpressions.FirstOrDefault(x => string.Equals(NormalizePrompt(x.prompt), NormalizePrompt(prompt), StringComparison.Ordinal));
    }

    /// <summary>
    /// Reuses a custom entry whose normalised prompt matches, refreshing its update time and, when
    /// a non-blank label is given, its label. Otherwise it creates an entry keyed by
    /// BuildCustomExpressionKey. Both paths save the library before returning.
    /// </summary>
    private RM_FaceExpressionEntry UpsertCustomExpressionEntry(string preferredLabel, string prompt)
    {
        EnsureExpressionLibraryLoaded();

        string normalizedPrompt = NormalizePrompt(prompt);
        RM_FaceExpressionEntry existing = _expressionLibrary.customExpressions.FirstOrDefault(x => string.Equals(NormalizePrompt(x.prompt), normalizedPrompt, StringComparison.Ordinal));
        if (existing != null)
        {
            // Times are stored as UTC round-trip ISO 8601 strings.
            existing.updatedAtIso = DateTime.UtcNow.ToString("o");
            if (!string.IsNullOrWhiteSpace(preferredLabel))
            {
                existing.label = preferredLabel.Trim();
            }
            SaveExpressionLibrary();
            return existing;
        }

        string nowIso = DateTime.UtcNow.ToString("o");
        RM_FaceExpressionEntry entry = new RM_FaceExpressionEntry
        {
            key = BuildCustomExpressionKey(preferredLabel, prompt),
            label = BuildCustomExpressionLabel(preferredLabel, prompt),
            prompt = prompt.Trim(),
            isBuiltIn = false,
            createdAtIso = nowIso,
            updatedAtIso = nowIso,
        };

        // Null and keyless entries are pruned before the new entry goes in at index 0, so the
        // newest entry comes first. The reuse path above neither prunes nor reorders.
        _expressionLibrary.customExpressions.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.key));
        _expressionLibrary.customExpressions.Insert(0, entry);
        SaveExpressionLibrary();
        return entry;
    }

    /// <summary>
    /// Always adds a new entry, even when another custom expression has the same prompt, and keys
    /// it with BuildUniqueCustomExpressionKey. Its creation and update times are the same UTC
    /// instant.
    /// </summary>
    private RM_FaceExpressionEntry CreateCustomExpressionEntry(string preferredLabel, string prompt)
    {
        EnsureExpressionLibraryLoaded();

        string nowIso = DateTime.UtcNow.ToString("o");
        RM_FaceExpressionEntry entry = new RM_FaceExpressionEntry
        {
            key = BuildUniqueCustomExpressionKey(preferredLabel, prompt),
            label = BuildCustomExpressionLabel(preferredLabel, prompt),
            prompt = prompt.Trim(),
            isBuiltIn = false,
            createdAtIso = nowIso,
            updatedAtIso = nowIso,
        };

        _expressionLibrary.customExpressions.RemoveAll(x => x == null || string.IsNullOrWhiteSpace(x.key));
        _expressionLibrary.customExpressions.Insert(0, entry);
        SaveExpressionLibrary();
        return entry;
    }
}
