/// <summary>
/// 表示言語。値は RM_Loc が引く CSV の言語列の並び（0 = ja, 1 = en, 2 = zh-Hans）と一致させる。
/// </summary>
public enum RM_Language
{
    Japanese = 0,

    /// <summary>Japanese の別名（RM_Loc の比較で使う）。</summary>
    Ja = Japanese,

    English = 1,
    ChineseSimplified = 2,
}
