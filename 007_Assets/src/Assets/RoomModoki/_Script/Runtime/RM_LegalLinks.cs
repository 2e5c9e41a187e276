using UnityEngine;

/// <summary>
/// URLs of the terms, privacy notice and tokushoho pages. Japanese pages are served without a
/// prefix; English and Simplified Chinese pages live in their own locale folder, chosen from the
/// user's selected language.
/// </summary>
public static class RM_LegalLinks
{
    private const string SiteBaseUrl = "https://legal-site.example/";

    /// <summary>The version the user consented against.</summary>
    public const string ConsentVersion = "2026-09-15";

    /// <summary>PlayerPrefs key holding the version the user agreed to.</summary>
    public const string AcceptedVersionPrefsKey = "RM_Legal.AcceptedVersion";

    /// <summary>
    /// Whether the localized variants are deployed under the en/ and zh/ folders.
    /// </summary>
    private const bool LocalizedPagesAvailable = true;

    public static string TermsUrl
    {
        get { return BuildUrl("terms.html"); }
    }

    public static string PrivacyUrl
    {
        get { return BuildUrl("privacy.html"); }
    }

    public static string TokushohoUrl
    {
        get { return BuildUrl("tokushoho.html"); }
    }

    public static void OpenTerms()
    {
        Open(TermsUrl, "terms");
    }

    public static void OpenPrivacy()
    {
        Open(PrivacyUrl, "privacy");
    }

    public static void OpenTokushoho()
    {
        Open(TokushohoUrl, "tokushoho");
    }

    private static string BuildUrl(string fileName)
    {
        // The chosen UI language selects the localized page folder.
        string prefix = LanguagePathPrefix();
        return SiteBaseUrl + prefix + "legal/" + fileName;
    }

    /// <summary>en and zh use their locale folder; every other language is served unprefixed.</summary>
    private static string LanguagePathPrefix()
    {
        switch (RM_Locale.Current)
        {
            case RM_Language.English:
                return "en/";
            case RM_Language.ChineseSimplified:
                return "zh/";
            default:
                return string.Empty;
        }
    }

    private static void Open(string url, string page)
    {
        Application.OpenURL(url);
        RM_Telemetry.Track("legal.page.opened", ("page", page), ("lang", RM_Locale.Current.ToString()));
    }
}
