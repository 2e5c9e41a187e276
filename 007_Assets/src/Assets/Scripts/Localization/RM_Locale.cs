/*
 * Holds the process-wide display language. The first read of Current resolves it from the saved
 * PlayerPrefs value, or from the device language if nothing valid is saved. Set overwrites the
 * language, persists it, tells RM_Loc and then every Changed subscriber, and finally logs
 * telemetry. CsvColumn, DisplayName and Selectable map the same three languages to table columns,
 * labels and menu order.
 */
using System;
using UnityEngine;

/// <summary>
/// 表示言語の状態を持つ唯一の場所。
///
/// 仕様は docs/LOCALIZATION_SPEC.md。ここに入った変更は <see cref="Changed"/> で通知され、
/// RM_Localization がシーン上の文言を作り替える。
/// </summary>
public static class RM_Locale
{
    /// <summary>ユーザーが選んだ言語を保存する PlayerPrefs のキー。</summary>
    public const string PrefsKey = "RM_Locale_Language";

    // 未解決を「0 = 日本語」で持つと既定と保存済みの日本語が区別できず、
    // 端末が英語環境でもここから引いた値が即座に日本語へ確定してしまう。
    private static RM_Language _current;
    /// <summary>
    /// Guards lazy resolution. Set also raises it, so a later read of Current never replaces an
    /// explicit choice with the saved or device value.
    /// </summary>
    private static bool _resolved;

    /// <summary>現在の表示言語。初回参照時に保存値を読み、無ければ端末ロケールから決める。</summary>
    public static RM_Language Current
    {
        get
        {
            if (!_resolved)
            {
                _current = Resolve();
                _resolved = true;
            }
            return _current;
        }
    }

    /// <summary>表示言語が切り替わった直後に1度だけ発火する。引数は新しい言語。</summary>
    public static event Action<RM_Language> Changed;

    /// <summary>ユーザーが明示的に言語を選んだことがあるか。端末ロケールへの追従判定に使う。</summary>
    public static bool HasUserChoice => PlayerPrefs.HasKey(PrefsKey);

    /// <summary>
    /// 利用者の明示操作から呼ぶ言語設定。
    /// 選択肢の構築（RM_SettingsPanel.BuildRows）から呼ぶと再入になり RM_SettingChoice のフィールド初期化と衝突する。
    /// </summary>
    public static void Set(RM_Language language)
    {
        // Skips only when already resolved. Before the first Current read, a call with the
        // would-be default still saves, notifies and logs.
        if (_resolved && _current == language)
        {
            return;
        }

        // If Current was never read, the logged previous language is the device guess rather than
        // any saved value.
        RM_Language from = _resolved ? _current : DetectFromSystem();
        _current = language;
        _resolved = true;

        // Stores the enum member name, e.g. "ChineseSimplified", which Resolve parses back.
        PlayerPrefs.SetString(PrefsKey, language.ToString());
        PlayerPrefs.Save();

        // 翻訳前の日本語原文の控えを先に片付ける。購読者が再度呼んでも戻らない順序にする。
        RM_Loc.OnLanguageChanged(language);
        Changed?.Invoke(language);

        RM_Telemetry.Track("language.changed", ("from", from.ToString()), ("to", language.ToString()));
    }

    /// <summary>CSV の見出し列名。<see cref="RM_Localization"/> のキーとも厳密に一致している。</summary>
    public static string CsvColumn(RM_Language language)
    {
        // Any value other than the two named cases, including undefined casts, maps to the
        // Japanese column.
        switch (language)
        {
            case RM_Language.English:
                return "en";
            case RM_Language.ChineseSimplified:
                return "zh-Hans";
            default:
                return "ja";
        }
    }

    /// <summary>設定ポップアップ等でそのまま見せる言語名。翻訳しない。</summary>
    public static string DisplayName(RM_Language language)
    {
        switch (language)
        {
            case RM_Language.English:
                return "English";
            case RM_Language.ChineseSimplified:
                return "简体中文";
            default:
                return "日本語";
        }
    }

    /// <summary>端末の言語から選ぶ。表にない言語・複合言語は<b>英語</b>。</summary>
    public static RM_Language DetectFromSystem()
    {
        switch (Application.systemLanguage)
        {
            case SystemLanguage.Japanese:
                return RM_Language.Japanese;
            case SystemLanguage.Chinese:
            case SystemLanguage.ChineseSimplified:
                return RM_Language.ChineseSimplified;
            default:
                // ChineseTraditional・Korean・French はいずれもリリース言語ではないため、決定性のある英語にする。
                return RM_Language.English;
        }
    }

    private static RM_Language Resolve()
    {
        string raw = PlayerPrefs.GetString(PrefsKey, string.Empty);
        // This TryParse overload is case-sensitive and also accepts numeric text. IsDefined then
        // rejects numbers that are not members, e.g. "7", so unknown or stale values fall through
        // to device detection.
        if (!string.IsNullOrEmpty(raw)
            && Enum.TryParse(raw, out RM_Language parsed)
            && Enum.IsDefined(typeof(RM_Language), parsed))
        {
            return parsed;
        }

        return DetectFromSystem();
    }

    /// <summary>設定画面の選択肢。順序はここで決める（Enum.GetValues の並びへ依存しない）。</summary>
    public static readonly RM_Language[] Selectable =
    {
        RM_Language.Japanese,
        RM_Language.English,
        RM_Language.ChineseSimplified,
    };
}
