/*
 * Decides whether a saved character carries an expression regeneration mark and, if it does, reads
 * the marked expression families from JSON stored on that character. ReadFamilies calls IsMarked
 * first, so unmarked characters, bundled presets and characters that are not cloud-backed all
 * yield an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// 通信が確認できた保存済みキャラだけに残す再生成の印。
/// </summary>
public static class RM_ExpressionRegenerationMark
{
    public static bool IsMarked(RM_MeshySave.CreatedCharacter character)
    {
        // All five conditions must hold. A blank marked-at timestamp removes the mark even when
        // the families JSON is still filled in.
        return character != null
            && character.isCloudBacked
            && !character.isBundledPreset
            && !string.IsNullOrWhiteSpace(character.aituberId)
            && !string.IsNullOrWhiteSpace(character.expressionRegenerationMarkedAtIso);
    }

    public static List<RM_CloudExpressionRegenerationFamily> ReadFamilies(RM_MeshySave.CreatedCharacter character)
    {
        var result = new List<RM_CloudExpressionRegenerationFamily>();
        if (!IsMarked(character) || string.IsNullOrWhiteSpace(character.expressionRegenerationFamiliesJson))
            return result;
        try
        {
            var envelope = JsonUtility.FromJson<RM_CloudExpressionRegeneration>(character.expressionRegenerationFamiliesJson);
            // Families that are null or have a blank key are dropped. A parse error is logged and
            // the empty list is returned.
            result.AddRange(envelope?.families != null
                ? envelope.families.Where(family => family != null && !string.IsNullOrWhiteSpace(family.key))
                : Enumerable.Empty<RM_CloudExpressionRegenerationFamily>());
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[ExpressionRegeneration] 表情の再生成の印を読めませんでした aituberId={character.aituberId}: {ex.Message}");
        }
        return result;
    }
}
