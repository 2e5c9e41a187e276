/*
 * Translates Japanese source strings into the language in RM_Locale.Current using a CSV table that
 * is loaded lazily, once, from Resources. The Japanese text is itself the key, optionally prefixed
 * by a context and a control-character separator. T and TC return plain lookups, and their
 * argument-taking variants pass the result through SafeFormat, which falls back to the Japanese
 * format if the translated placeholders break. TServerLabel and TServerMessage handle strings that
 * come from a server. They try an exact match first, then a template in which digit runs or ASCII
 * tokens have become {n} placeholders. EnsureLoaded feeds ReadRows output into Parse to fill
 * Table, and Reload clears the table and repeats this.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// RM_Loc（ローカライズ API）
///  - 日本語の文字列をキーに、Resources/Localization/RM_Strings の CSV 翻訳テーブルから
///    選択言語の訳語を引く
///  - 訳が無いときは日本語へフォールバックする
///  - パラメータ付きは string.Format 方式（{0} / {1:F0} 等）
/// </summary>
public static class RM_Loc
{
    /// <summary>
    /// Resources 配下の既定パス（拡張子を含まない）。
    /// </summary>
    public const string TableResourcePath = "Localization/RM_Strings";

    /// <summary>文脈付きキーの区切り</summary>
    private const char ContextSeparator = '\u0001';

    /// <summary>
    /// This flag is set before loading begins, so a missing or broken table is not retried on every
    /// lookup until Reload is called.
    /// </summary>
    private static bool _loaded;
    /// <summary>
    /// Holds the number of RM_Language values, read when the header is parsed. Every row array has
    /// this length and is indexed by (int)language.
    /// </summary>
    private static int _columnCount;

    /// <summary>
    /// ja に対応する訳語を返す。
    /// ・現在の言語が日本語（既定）なら ja をそのまま返す
    /// ・訳が無い／空のときは ja にフォールバックする
    /// </summary>
    public static string T(string ja)
    {
        // No formatting happens here, so braces in ja are returned unchanged.
        return Lookup(ja, null);
    }

    /// <summary>
    /// パラメータ付き。string.Format 方式（{0} / {1:F0} 等の書式をそのまま維持）。
    /// </summary>
    public static string T(string jaFormat, params object[] args)
    {
        // With an empty args array, SafeFormat returns the translation without calling
        // string.Format.
        string translated = Lookup(jaFormat, null);
        return SafeFormat(translated, jaFormat, args);
    }

    // ---------------------------------------------------------------
    // 文脈付き API
    //  - 同じ日本語語が言語ごとに別語になる箇所を context（csv の context 列）で出し分ける
    //  - 文脈付きのエントリが無いときは無印の訳語へフォールバックする
    // ---------------------------------------------------------------

    /// <summary>文脈付き版の T。</summary>
    public static string TC(string ja, string context)
    {
        return Lookup(ja, context);
    }

    /// <summary>文脈付き版の T(jaFormat, args)。</summary>
    public static string TCF(string ja, string context, params object[] args)
    {
        string translated = Lookup(ja, context);
        return SafeFormat(translated, ja, args);
    }

    /// <summary>
    /// サーバー表示名向けの訳語取得。
    /// ・完全一致の訳があればそれを返す
    /// ・末尾が「（数値を含む値）」の表記は本体だけを訳し、丸カッコ内の数値は値として残す
    /// ・現在の言語が日本語の場合は日本語名をそのまま返す
    /// </summary>
    public static string TServerLabel(string label)
    {
        // For Japanese, the label is returned before the table is even loaded.
        if (string.IsNullOrEmpty(label) || RM_Locale.Current == RM_Language.Ja)
        {
            return label;
        }

        string straight;
        if (TryGet(label, null, RM_Locale.Current, out straight))
        {
            return straight;
        }

        // Example: for label X（12/40）, the body is X and the suffix is 12/40. The digit runs
        // become {1}/{2}, and args becomes [Lookup(X), "12", "40"].
        Match suffixMatch = TrailingNumberSuffix.Match(label);
        if (!suffixMatch.Success)
        {
            // Without a bracketed numeric suffix, this falls back to an ordinary lookup that
            // returns the label when no entry exists.
            return Lookup(label, null);
        }

        List<object> args = new List<object>();
        args.Add(Lookup(suffixMatch.Groups["body"].Value, null));

        string suffixWireValue = Digits.Replace(suffixMatch.Groups["suffix"].Value, delegate(Match digits)
        {
            // args[0] already holds the translated body, so the first digit run gets index 1.
            args.Add(digits.Value);
            return "{" + (args.Count - 1) + "}";
        });

        // The rebuilt template is itself looked up as a key, which lets a translation reorder or
        // reshape the brackets. If no entry exists, the Japanese template is formatted, which
        // gives the translated body followed by the original numbers.
        return T("{0}（" + suffixWireValue + "）", args.ToArray());
    }

    /// <summary>
    /// サーバーから届く文言の訳語取得。
    /// 完全一致に加えて、英数字の値を {n} に置き換えた定型文でも引く。
    ///
    /// 引数:
    ///  message  : サーバーの日本語文言
    ///  fallback : 訳が無いときに返す値（空なら message をそのまま返す）
    /// </summary>
    public static string TServerMessage(string message, string fallback)
    {
        return TranslateServerMessage(message, fallback, RM_Locale.Current);
    }

    /// <summary>TServerMessage の本体（言語を明示）。</summary>
    private static string TranslateServerMessage(string message, string fallback, RM_Language language)
    {
        // Empty messages and Japanese output skip all lookups, including the table load.
        if (string.IsNullOrEmpty(message) || language == RM_Language.Ja)
        {
            return message;
        }

        // ① 完全一致
        string straight;
        if (TryGet(message, null, language, out straight))
        {
            return straight;
        }

        // ② 英数字トークンを {n} に置き換えた定型文で引き、値を差し戻す
        List<object> args = new List<object>();
        // Every run of ASCII letters or digits becomes a numbered placeholder. For example, 残り30秒
        // becomes 残り{0}秒 with args ["30"], and a translation of {0} s left then yields 30 s left.
        string template = AsciiToken.Replace(message, delegate(Match token)
        {
            args.Add(token.Value);
            return "{" + (args.Count - 1) + "}";
        });

        string translated;
        // The args.Count check avoids a second lookup of the same key when the message has no
        // tokens.
        if (args.Count > 0 && TryGet(template, null, language, out translated))
        {
            // If the translated format is broken, SafeFormat formats the template with its own
            // tokens, which rebuilds the original message.
            return SafeFormat(translated, template, args.ToArray());
        }

        // The caller's fallback wins over the raw message only when it is non-empty.
        if (!string.IsNullOrEmpty(fallback))
        {
            return fallback;
        }

        return message;
    }

    /// <summary>
    /// 辞書取得（存在しなければ false）。language を明示して引く。
    /// </summary>
    public static bool TryGet(string ja, string context, RM_Language language, out string value)
    {
        // Unlike Lookup, this always loads the table and never falls back from a context key to
        // the plain key.
        EnsureLoaded();
        value = null;

        if (string.IsNullOrEmpty(ja))
        {
            return false;
        }

        string[] row;
        if (!Table.TryGetValue(ComposeKey(ja, context), out row))
        {
            return false;
        }

        int column = (int)language;
        // A row that is too short or an empty cell counts as missing, the same as an absent row.
        if (column < 0 || column >= row.Length || string.IsNullOrEmpty(row[column]))
        {
            return false;
        }

        value = row[column];
        return true;
    }

    /// <summary>翻訳テーブルを再読込する。</summary>
    public static void Reload()
    {
        // The flag is cleared first, because EnsureLoaded returns at once while it is set.
        _loaded = false;
        Table.Clear();

        EnsureLoaded();
    }

    /// <summary>
    /// 言語変更時の通知。翻訳テーブルが未読込なら読み込む。
    /// </summary>
    public static void OnLanguageChanged(RM_Language language)
    {
        // The table already holds every language column, so a language switch only makes sure it
        // has been loaded.
        EnsureLoaded();
    }

    /// <summary>
    /// 選択言語で訳す。訳が無いときは ja をそのまま返す。
    /// </summary>
    private static string Lookup(string ja, string context)
    {
        if (string.IsNullOrEmpty(ja))
        {
            return ja;
        }

        // 日本語（既定）はテーブル検索なし
        RM_Language language = RM_Locale.Current;
        if (language == RM_Language.Ja)
        {
            return ja;
        }

        EnsureLoaded();

        string[] row;
        if (Table.TryGetValue(ComposeKey(ja, context), out row))
        {
            // The language's numeric value is used directly as the column index within the row
            // array.
            int column = (int)language;
            if (column >= 0 && column < row.Length && !string.IsNullOrEmpty(row[column]))
            {
                return row[column];
            }
        }
        else if (!string.IsNullOrEmpty(context))
        {
            // 文脈付きのエントリが無い → 無印の訳語へ戻す
            string[] unmarked;
            // This plain-key fallback is reached only when no context row exists. A context row
            // whose cell is empty skips it and returns ja.
            if (Table.TryGetValue(ja, out unmarked))
            {
                int column = (int)language;
                if (column >= 0 && column < unmarked.Length && !string.IsNullOrEmpty(unmarked[column]))
                {
                    return unmarked[column];
                }
            }
        }

        return ja;
    }

    /// <summary>
    /// args を書式へ当てる。書式が不調なら日本語側の書式へ、それも不調なら日本語の生の文字列へ
    /// フォールバックして例外を呼出側へ漏らさない。
    /// </summary>
    private static string SafeFormat(string format, string japaneseFallback, object[] args)
    {
        // Without args, the text is returned untouched, so literal braces in it survive.
        if (args == null || args.Length == 0)
        {
            return format;
        }

        try
        {
            return string.Format(format, args);
        }
        catch (FormatException)
        {
            Debug.LogWarning("[RM_Loc] 訳文の書式指定が不正です。日本語へフォールバックします: \"" + format + "\"");
        }

        try
        {
            // The Japanese format is the second attempt. If that also throws, the raw Japanese
            // text is returned, so formatting never throws to the caller.
            return string.Format(japaneseFallback, args);
        }
        catch (FormatException)
        {
            return japaneseFallback;
        }
    }

    /// <summary>複合キー（ja のみ／context + 区切り + ja）。</summary>
    private static string ComposeKey(string ja, string context)
    {
        // Example: context btn and ja 保存 give btn, then the separator, then 保存. An empty context
        // gives the bare ja, so rows with an empty context column share the plain key.
        return string.IsNullOrEmpty(context) ? ja : context + ContextSeparator + ja;
    }

    // ---------------------------------------------------------------
    // テーブル読込（CSV → ja + 各言語列）
    // ---------------------------------------------------------------

    private static void EnsureLoaded()
    {
        if (_loaded)
        {
            return;
        }

        // 読み込みは 1 回きり（失敗しても再試行しない。再読込は Reload で行う）
        _loaded = true;

        // If the asset is missing, Table stays empty, and every lookup falls back to the Japanese
        // text.
        TextAsset asset = Resources.Load<TextAsset>(TableResourcePath);
        if (asset == null)
        {
            Debug.LogWarning("[RM_Loc] 翻訳テーブルが見つかりません (Resources/" + TableResourcePath + ")。すべて日本語で表示します。");
            return;
        }

        try
        {
            Parse(asset.text);
        }
        catch (Exception e)
        {
            Debug.LogError("[RM_Loc] 翻訳テーブルの読み込みに失敗しました: " + e.Message);
            // Rows added before the failure are discarded, so a partial table is never used.
            Table.Clear();
        }
    }

    private static void Parse(string csv)
    {
        List<string> columns = null;
        int contextColumn = -1;
        int jaColumn = -1;
        int[] languageColumn = null;

        foreach (List<string> row in ReadRows(csv))
        {
            // The first row returned by ReadRows is always treated as the header.
            if (columns == null)
            {
                // 1 行目はヘッダ
                columns = row;
                contextColumn = IndexOfColumn(columns, "context");
                jaColumn = IndexOfColumn(columns, "ja");

                Array allLanguages = Enum.GetValues(typeof(RM_Language));
                languageColumn = new int[allLanguages.Length];
                for (int i = 0; i < allLanguages.Length; i++)
                {
                    RM_Language language = (RM_Language)allLanguages.GetValue(i);
                    // Each enum value maps to the header column named by RM_Locale.CsvColumn, or
                    // to -1 when that column is absent. Indexing by (int)language requires the
                    // enum values to run from 0 without gaps.
                    languageColumn[(int)language] = IndexOfColumn(columns, RM_Locale.CsvColumn(language));
                }

                _columnCount = allLanguages.Length;

                if (jaColumn < 0)
                {
                    // ja 列が無い表は ja を引けない（ヘッダ不整合）
                    Debug.LogError("[RM_Loc] 翻訳テーブルに ja 列がありません。");
                    // Returning here stops the parse after the header, so the whole table stays
                    // empty.
                    return;
                }

                continue;
            }

            // Rows too short to reach the ja column are skipped. Rows whose ja cell is empty are
            // skipped next.
            if (jaColumn >= row.Count)
            {
                // ja 列が無い行は翻訳の対象にできないためスキップ
                continue;
            }

            string ja = row[jaColumn];
            if (string.IsNullOrEmpty(ja))
            {
                continue;
            }

            // A missing context column or cell gives an empty context, which ComposeKey turns into
            // the plain key.
            string context = contextColumn >= 0 && contextColumn < row.Count ? row[contextColumn] : string.Empty;

            // 言語ごとの訳語配列（先頭＝ja。空欄は空文字）
            string[] translations = new string[_columnCount];
            for (int i = 0; i < _columnCount; i++)
            {
                int column = languageColumn[i];
                // Missing columns and short rows produce empty strings, which every lookup treats
                // as "no translation".
                translations[i] = column >= 0 && column < row.Count ? row[column] : string.Empty;
            }

            // Slot 0 always holds the ja text, whatever the header mapped there.
            translations[0] = ja;
            // The indexer overwrites earlier entries, so when two rows share a key, the later row
            // wins.
            Table[ComposeKey(ja, context)] = translations;
        }
    }

    /// <summary>ヘッダ行に指定名の列が無ければ -1（大文字小文字は区別しない）。</summary>
    private static int IndexOfColumn(List<string> header, string name)
    {
        for (int i = 0; i < header.Count; i++)
        {
            // Header names are trimmed and compared without regard to case, so " JA " matches ja.
            if (string.Equals(header[i].Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// CSV を行ごとに列へ分解して返す（「\r」除去、ダブルクォートは RFC 4180 と同様に対で解く、
    /// 空の行は返さない）。
    /// </summary>
    private static IEnumerable<List<string>> ReadRows(string csv)
    {
        // This is a character-by-character state machine. Commas and newlines inside quotes stay
        // part of the field, and a doubled quote inside quotes becomes one quote. For example,
        // a,"b ""c""",d gives a, b "c" and d.
        List<string> columns = new List<string>(8);
        StringBuilder buffer = new StringBuilder(128);
        bool inQuotes = false;
        bool rowStarted = false;

        for (int i = 0; i < csv.Length; i++)
        {
            char c = csv[i];

            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < csv.Length && csv[i + 1] == '"')
                    {
                        buffer.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    buffer.Append(c);
                }

                continue;
            }

            switch (c)
            {
                // A \r is dropped only outside quotes, which turns CRLF line endings into LF.
                // Inside quotes, \r is kept.
                case '\r':
                    continue;

                case '"':
                    inQuotes = true;
                    rowStarted = true;
                    break;

                case ',':
                    columns.Add(buffer.ToString());
                    buffer.Length = 0;
                    rowStarted = true;
                    break;

                case '\n':
                    columns.Add(buffer.ToString());
                    buffer.Length = 0;
                    // A blank line gives a single empty field with rowStarted false and is
                    // skipped. A line holding only a comma gives two empty fields and is returned.
                    if (rowStarted || columns.Count > 1)
                    {
                        yield return columns;
                    }

                    // A fresh list is allocated after each yield, so rows already returned are
                    // never changed afterward.
                    columns = new List<string>(8);
                    rowStarted = false;
                    break;

                default:
                    buffer.Append(c);
                    rowStarted = true;
                    break;
            }
        }

        // This returns a last row that has no trailing newline.
        if (buffer.Length > 0 || columns.Count > 0)
        {
            columns.Add(buffer.ToString());
            if (rowStarted || columns.Count > 1)
            {
                yield return columns;
            }
        }
    }

    /// <summary>翻訳テーブル（キー → 言語ごとの訳語）。</summary>
    private static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>(2048, StringComparer.Ordinal);

    /// <summary>丸カッコ内が「数値を含む」場合のみ一致する。</summary>
    private static readonly Regex TrailingNumberSuffix = new Regex(
        "^(?<body>.+)（(?<suffix>[^（）{}]*[0-9][^（）{}]*)）$",
        RegexOptions.CultureInvariant);

    /// <summary>丸カッコ内から ASCII 数字列を切り出す。</summary>
    private static readonly Regex Digits = new Regex("[0-9]+", RegexOptions.CultureInvariant);

    /// <summary>英数字トークン（サーバー文言の値の切り出しに使う）。</summary>
    private static readonly Regex AsciiToken = new Regex("[0-9A-Za-z]+", RegexOptions.CultureInvariant);
}
