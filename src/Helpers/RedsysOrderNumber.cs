using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

/// <summary>
/// Retail-safe 12-character Redsys order number.
/// </summary>
public static class RedsysOrderNumber
{
    private const string NumericChars = "0123456789";
    private const string AlphanumericChars = NumericChars + "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

    private static readonly Regex OrderNumberRegex = new(@"^\d{4}[0-9A-Za-z]{8}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Creates a random 12-character order number: 4 digits followed by 8 alphanumeric characters.</summary>
    public static string New()
    {
        var sb = new StringBuilder(12);
        for (var i = 0; i < 4; i++)
            sb.Append(NumericChars[RandomNumberGenerator.GetInt32(NumericChars.Length)]);
        for (var i = 0; i < 8; i++)
            sb.Append(AlphanumericChars[RandomNumberGenerator.GetInt32(AlphanumericChars.Length)]);
        return sb.ToString();
    }

    /// <summary>True when the order number is exactly 4 digits followed by 8 alphanumeric characters.</summary>
    public static bool IsValid(string orderNumber) =>
        !string.IsNullOrEmpty(orderNumber) && OrderNumberRegex.IsMatch(orderNumber);
}
