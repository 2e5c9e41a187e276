/*
 * Holds one notice whose title and body are kept per language code, and picks the text to show
 * through one shared fallback rule.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// お知らせ 1 件。タイトルと本文は言語コード（ja / en / zh-Hans）ごとに持つ。
/// </summary>
[Serializable]
public sealed class RM_NoticeEntry
{
    public string id;
    public string postedAt;
    public string url;
    public Dictionary<string, string> title = new Dictionary<string, string>();
    public Dictionary<string, string> body = new Dictionary<string, string>();

    public string ResolveTitle(string language)
    {
        return Resolve(title, language);
    }

    public string ResolveBody(string language)
    {
        return Resolve(body, language);
    }

    /// <summary>その言語の文、無ければ日本語、それも無ければ最初の空でない文。</summary>
    private static string Resolve(Dictionary<string, string> texts, string language)
    {
        if (texts == null)
        {
            return string.Empty;
        }

        string value;
        // Example: if language "en" maps to whitespace, the English entry is skipped as if absent
        // and the lookup falls through to "ja".
        if (!string.IsNullOrEmpty(language) && texts.TryGetValue(language, out value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        if (texts.TryGetValue("ja", out value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        // The last fallback follows the dictionary's enumeration order, which Dictionary does not
        // define, so which text wins here is not fixed.
        foreach (string text in texts.Values)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
        }

        return string.Empty;
    }
}
