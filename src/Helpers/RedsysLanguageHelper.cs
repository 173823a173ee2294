
namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

/// <summary>
/// Maps a BCP-47 "language-culture" (e.g. "es-es", "en-us") to the Redsys Ds_Merchant_ConsumerLanguage numeric code.
/// </summary>
public static class RedsysLanguageHelper
{
    private static readonly Dictionary<string, string> s_codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["es"] = RedsysDefaults.Language_Spanish,
        ["ca"] = RedsysDefaults.Language_Catalan,
        ["fr"] = RedsysDefaults.Language_French,
        ["en"] = RedsysDefaults.Language_English,
        ["it"] = RedsysDefaults.Language_Italian,
        ["no"] = RedsysDefaults.Language_NorskNy,
        ["sv"] = RedsysDefaults.Language_Swedish,
        ["pt"] = RedsysDefaults.Language_Portuguese,
        ["val"] = RedsysDefaults.Language_Valencian,
        ["pl"] = RedsysDefaults.Language_Polish,
        ["da"] = RedsysDefaults.Language_Danish,
        ["ru"] = RedsysDefaults.Language_Russian,
        ["eu"] = RedsysDefaults.Language_Basque,
        ["bg"] = RedsysDefaults.Language_Bulgarian,
        ["et"] = RedsysDefaults.Language_Estonian,
        ["fi"] = RedsysDefaults.Language_Finnish,
        ["el"] = RedsysDefaults.Language_Greek,
        ["gl"] = RedsysDefaults.Language_Galician,
        ["hr"] = RedsysDefaults.Language_Croatian,
        ["lt"] = RedsysDefaults.Language_Lithuanian,
        ["lv"] = RedsysDefaults.Language_Latvian,
        ["nl"] = RedsysDefaults.Language_Netherlands,
    };

    /// <summary>
    /// Returns the Redsys numeric language code for a culture; falls back to the default language for unknown values.
    /// </summary>
    public static string Map(string languageCulture)
    {
        if (string.IsNullOrWhiteSpace(languageCulture))
            return RedsysDefaults.DefaultLanguage;

        var culture = languageCulture.Trim();

        // "nb" (Norwegian Bokmål) is matched on the whole culture, before the dash/underscore split below.
        if (culture.Contains("nb", StringComparison.OrdinalIgnoreCase))
            return RedsysDefaults.Language_NorskNy;

        var lang = culture.Replace('_', '-').Split('-')[0];

        return s_codes.TryGetValue(lang, out var code) ? code : RedsysDefaults.DefaultLanguage;
    }
}
