/*
 * Decides whether to offer a saved character a rigging redo and shows that offer. NeedsRepair is
 * the base test. ShouldOffer adds checks for cloud backing, bust body mode, a non-blank id and a
 * per-id opt-out flag in PlayerPrefs. Show runs ShouldOffer first, then opens a two-choice popup
 * whose wording depends on rigRepairNeeded.
 */
using UnityEngine;


public static class RM_RigRetryPrompt
{
    public const int MaxRigValidationAttempts = 3;

    public static bool NeedsRepair(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null) return false;
        // rigRepairNeeded bypasses the attempt cap below.
        if (character.rigRepairNeeded) return true;
        // A failed validation counts only while attempts stay under the cap: 2 attempts gives
        // true, 3 gives false.
        return character.rigValidationFailed
               && character.rigValidationAttempts < MaxRigValidationAttempts;
    }

    public static bool ShouldOffer(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null || !character.isCloudBacked) return false;
        if (!NeedsRepair(character)) return false;
        if (!RM_AituberBodyMode.IsBust(character.bodyMode)) return false;
        // The opt-out key is built from this id, so a blank id could not be opted out.
        if (string.IsNullOrWhiteSpace(character.aituberId)) return false;
        if (PlayerPrefs.GetInt(NeverAskKey(character.aituberId), 0) == 1) return false;
        return true;
    }

    public static bool Show(RM_MeshySave.CreatedCharacter character, System.Action onYes)
    {
        if (!ShouldOffer(character)) return false;

        // Copied into a local so the "never show" callback writes under the id held when the popup
        // opened.
        string aituberId = character.aituberId;
        string title = character.rigRepairNeeded
            ? RM_Loc.T("モデルを修復しますか？")
            : RM_Loc.T("リギングをやり直しますか？");
        string body = character.rigRepairNeeded
            ? RM_Loc.T("このキャラは以前の「リギングやり直し」に不具合があり、台座が残ったり、配信画面で顔の表情がずれたりします。\n" +
                       "3Dモデルとテクスチャはそのままで、リギングをやり直し、標準表情も作り直します（無料・数分かかります）。")
            : RM_Loc.T("このキャラは3Dモデルのリギング（骨入れ）がうまくいかず、動かすと形が崩れることがあります。\n" +
                       "3Dモデルとテクスチャはそのままで、リギングをやり直し、標準表情も作り直します（無料・数分かかります）。");

        // Plain cancel has no handler, so the prompt can appear again on a later check.
        return Co_ModularPopupPresenter.ShowTwoChoiceGlobal(
            title: title,
            message: body,
            subtitle: RM_Loc.T("リギングの確認"),
            firstLabel: RM_Loc.T("はい"),
            onFirst: () => onYes?.Invoke(),
            secondLabel: RM_Loc.T("いいえ（二度と表示しない）"),
            onSecond: () =>
            {
                PlayerPrefs.SetInt(NeverAskKey(aituberId), 1);
                PlayerPrefs.Save();
            },
            cancelLabel: RM_Loc.T("いいえ"),
            onCancel: null);
    }

    private static string NeverAskKey(string aituberId)
    {
        // For id "abc" this gives "RM_RigRetry.NeverAsk.abc".
        return "RM_RigRetry.NeverAsk." + aituberId;
    }
}
