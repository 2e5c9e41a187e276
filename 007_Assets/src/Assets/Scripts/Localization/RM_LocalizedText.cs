/*
 * Translates one TextMeshPro label from its stored Japanese source. Enabling subscribes to
 * RM_Locale.Changed and translates at once, each language change re-runs Apply, and SetSource
 * swaps the source and re-translates.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// 自動分類で拾えない文言を個別に翻訳する。
///
/// 仕様は docs/LOCALIZATION_SPEC.md 4章。<see cref="RM_Localization"/> は起動完了後に足されるパネルへ
/// 追従できないため、動的に生成する文言はこのコンポーネントを自分に付けて Apply を呼ぶ。
/// </summary>
[DisallowMultipleComponent]
public sealed class RM_LocalizedText : MonoBehaviour
{
    [Header("対象")]
    [SerializeField] private TMP_Text label;

    [Header("原文")]
    [Tooltip("シーンに入っていた日本語。これが翻訳テーブルのキーになる。")]
    [SerializeField, TextArea(1, 6)] private string sourceJa;

    [Tooltip("同じ日本語を画面ごとに訳し分けたいときだけ入れる。通常は空でよい。")]
    [SerializeField] private string context;

    public string SourceJa => sourceJa;

    private void Reset()
    {
        label = GetComponent<TMP_Text>();
        if (label != null)
        {
            sourceJa = label.text;
        }
    }

    /// <summary>
    /// Removing first is a no-op when not subscribed, so repeated enables never stack handlers.
    /// </summary>
    private void OnEnable()
    {
        // 二重購読しない。
        RM_Locale.Changed -= HandleLanguageChanged;
        RM_Locale.Changed += HandleLanguageChanged;
        // A language change made while the component was disabled is picked up here.
        Apply();
    }

    private void OnDisable()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
    }

    /// <summary>原文を差し替えて訳し直す。動的に生成した文言の初期化に使う。</summary>
    public void SetSource(string ja)
    {
        sourceJa = ja;
        Apply();
    }

    /// <summary>現在の言語でラベルへ書き込む。翻訳が無ければ原文のまま残る。</summary>
    public void Apply()
    {
        if (label == null)
        {
            label = GetComponent<TMP_Text>();
            if (label == null)
            {
                return;
            }
        }

        // An empty source leaves the label's current text untouched, including after SetSource
        // with an empty string.
        if (string.IsNullOrEmpty(sourceJa))
        {
            return;
        }

        // A non-empty context switches to the context-aware lookup, so the same Japanese can
        // translate differently per screen.
        label.text = string.IsNullOrEmpty(context)
            ? RM_Loc.T(sourceJa)
            : RM_Loc.TC(sourceJa, context);
    }

    private void HandleLanguageChanged(RM_Language language)
    {
        Apply();
    }
}
