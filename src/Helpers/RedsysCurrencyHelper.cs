using System.Globalization;
using Nop.Core;

namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

public static class RedsysCurrencyHelper
{
    // ISO 4217 alphabetic → numeric code (compact subset).
    private static readonly Dictionary<string, int> s_codes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EUR"] = 978, ["USD"] = 840, ["GBP"] = 826, ["CHF"] = 756,
        ["BRL"] = 986, ["MXN"] = 484, ["ARS"] = 32, ["CLP"] = 152,
        ["COP"] = 170, ["PEN"] = 604, ["UYU"] = 858,
        ["BOB"] = 68, ["PYG"] = 600, ["CRC"] = 188, ["DOP"] = 214,
        ["GTQ"] = 320,
        ["TRY"] = 949, ["PLN"] = 985, ["CZK"] = 203,
        ["HUF"] = 348, ["RON"] = 946, ["BGN"] = 975, ["DKK"] = 208,
        ["SEK"] = 752, ["NOK"] = 578, ["ISK"] = 352, ["RSD"] = 941,
        ["UAH"] = 980,
        ["RUB"] = 643, ["ZAR"] = 710, ["AED"] = 784, ["SAR"] = 682,
        ["QAR"] = 634, ["KWD"] = 414, ["BHD"] = 48, ["OMR"] = 512,
        ["JPY"] = 392, ["KRW"] = 410, ["CNY"] = 156, ["INR"] = 356,
        ["THB"] = 764, ["MYR"] = 458, ["IDR"] = 360, ["PHP"] = 608,
        ["TWD"] = 901, ["CAD"] = 124, ["AUD"] = 36, ["NZD"] = 554,
        ["HKD"] = 344, ["SGD"] = 702, ["VND"] = 704, ["MAD"] = 504,
        ["TND"] = 788, ["EGP"] = 818, ["ILS"] = 376, ["JOD"] = 400,
        ["XAF"] = 950, ["XOF"] = 952,
    };

    // Currencies whose minor unit has zero decimals (amount already whole).
    private static readonly HashSet<string> s_zeroDecimalCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "JPY",
        "KRW",
        "CLP",
        "ISK",
        "VND",
        "BIF",
        "DJF",
        "GNF",
        "KMF",
        "MGA",
        "PYG",
        "RWF",
        "UGX",
        "VUV",
        "XAF",
        "XOF",
        "XPF",
    };

    // Three-decimal currencies.
    private static readonly HashSet<string> s_threeDecimalCurrencies = new(StringComparer.OrdinalIgnoreCase)
    {
        "BHD",
        "JOD",
        "KWD",
        "OMR",
        "TND",
        "LYD",
        "IQD",
    };

    /// <summary>
    /// Resolves an ISO 4217 alphabetic code ("EUR") to its numeric Ds_Merchant_Currency per the ISO
    /// standard; returns false when the code is unknown.
    /// </summary>
    public static bool TryGetNumeric(string currencyCode, out int numeric)
    {
        numeric = 0;

        return !string.IsNullOrWhiteSpace(currencyCode)
               && s_codes.TryGetValue(currencyCode.Trim(), out numeric);
    }

    /// <summary>
    /// Reverse lookup numeric → alphabetic, null when unknown.
    /// </summary>
    public static string GetCode(int numeric) => s_codes.FirstOrDefault(c => c.Value == numeric).Key;

    /// <summary>
    /// Decimal exponent for a currency (0, 2 or 3).
    /// </summary>
    public static int GetExponent(string currencyCode)
    {
        var cur = (currencyCode ?? "").Trim();

        if (s_zeroDecimalCurrencies.Contains(cur))
            return 0;

        if (s_threeDecimalCurrencies.Contains(cur))
            return 3;

        return 2;
    }

    /// <summary>
    /// Rounds <paramref name="amount"/> to the minor-unit precision of the currency — the SAME
    /// precision <see cref="ToMinor"/> uses (zero-decimal currencies round to a whole number,
    /// three-decimal ones to three places).
    /// </summary>
    public static decimal RoundAmount(decimal amount, string currencyCode)
        => Math.Round(amount, GetExponent(currencyCode), MidpointRounding.AwayFromZero);

    /// <summary>
    /// Converts a decimal amount into the Redsys minor-unit integer.
    /// </summary>
    public static long ToMinor(decimal amount, string currencyCode)
    {
        var exp = GetExponent(currencyCode);
        var factor = exp switch {
            3 => 1000m,
            0 => 1m,
            _ => 100m
        };

        return (long)Math.Round(amount * factor, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Converts a Redsys minor-unit integer back to a decimal amount.
    /// </summary>
    public static decimal FromMinor(long minor, string currencyCode)
    {
        var exp = GetExponent(currencyCode);
        var factor = exp switch {
            3 => 1000m,
            0 => 1m,
            _ => 100m
        };

        return minor / factor;
    }

    /// <summary>
    /// Human-readable (minor unit → display) for log lines/messages.
    /// </summary>
    public static string Format(long minor, int currencyNumeric)
    {
        var code = GetCode(currencyNumeric);

        if (code is null)
            return minor.ToString(CultureInfo.InvariantCulture) + " #" +
                   currencyNumeric.ToString(CultureInfo.InvariantCulture) + " (unknown)";

        var exp = GetExponent(code);
        var value = FromMinor(minor, code);
        var fmt = exp switch {
            3 => "F3",
            0 => "F0",
            _ => "F2"
        };

        return value.ToString(fmt, CultureInfo.InvariantCulture) + " " + code;
    }
}
