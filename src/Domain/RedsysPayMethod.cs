namespace MelveVo.Plugin.Payments.RedsysPayment.Domain;

public static class RedsysPayMethod
{
    /// <summary>Card payment.</summary>
    public const string Card = "card";

    /// <summary>Bizum mobile payment.</summary>
    public const string Bizum = "bizum";

    /// <summary>
    /// Normalizes a stored method back to a known value; anything unrecognized
    /// returns <see langword="null"/>.
    /// </summary>
    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var candidate = value.Split(',')[0].Trim();
        if (string.Equals(candidate, Bizum, StringComparison.OrdinalIgnoreCase))
            return Bizum;

        if (string.Equals(candidate, Card, StringComparison.OrdinalIgnoreCase))
            return Card;

        return null;
    }

    public static bool IsBizum(string method)
    {
        return string.Equals(method, Bizum, StringComparison.OrdinalIgnoreCase);
    }
}
