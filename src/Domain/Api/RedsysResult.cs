/*
 * Builds a normalized Redsys reply from a loose set of key/value pairs. Keys are matched
 * regardless of case and values are trimmed. Amount, currency and response code are parsed from
 * text into numbers. A missing or unparseable amount leaves AmountMinor at -1 so HasAmount is
 * false, currency falls back to 0, and the response code is left null.
 */
using System.Globalization;

namespace MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;

public class RedsysResult
{
    public RedsysResultSource Source { get; set; }

    public string OrderNumber { get; set; }

    public string MerchantCode { get; set; }

    public string Terminal { get; set; }

    /// <summary>
    /// -1 means "no amount" because HasAmount uses &gt;= 0, so a parsed amount of 0 still counts as
    /// present.
    /// </summary>
    public long AmountMinor { get; set; } = -1;

    public int CurrencyNumeric { get; set; }

    public string TransactionType { get; set; }

    public string Response { get; set; }

    public int? ResponseCode { get; set; }

    public string ResponseDescription { get; set; }

    public string AuthorisationCode { get; set; }

    public string ProcessedPayMethod { get; set; }

    public string CardBrand { get; set; }

    public string CardCountry { get; set; }

    public string SecurePayment { get; set; }

    public string MerchantData { get; set; }

    public string State { get; set; }

    public string ErrorCode { get; set; }

    public string ErrorDescription { get; set; }

    public string Raw { get; set; }

    public bool HasAmount => AmountMinor >= 0;

    public static RedsysResult FromParameters(IDictionary<string, string> values, RedsysResultSource source, string raw)
    {
        // Copying into a case-insensitive dictionary lets "DS_ORDER" and "Ds_Order" both match; if
        // two keys differ only in case, the later pair wins.
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        string Get(string key)
        {
            // An absent key and a null value both give null; otherwise the value is returned
            // trimmed.
            return parameters.TryGetValue(key, out var value) ? value?.Trim() : null;
        }

        if (values != null)
        {
            foreach (var pair in values)
                parameters[pair.Key] = pair.Value;
        }

        var result = new RedsysResult
        {
            Source = source,
            OrderNumber = Get("Ds_Order"),
            MerchantCode = Get("Ds_MerchantCode"),
            Terminal = Get("Ds_Terminal"),
            TransactionType = Get("Ds_TransactionType"),
            Response = Get("Ds_Response"),
            ResponseDescription = Get("Ds_Response_Description"),
            AuthorisationCode = Get("Ds_AuthorisationCode"),
            ProcessedPayMethod = Get("Ds_ProcessedPayMethod"),
            CardBrand = Get("Ds_Card_Brand"),
            CardCountry = Get("Ds_Card_Country"),
            SecurePayment = Get("Ds_SecurePayment"),
            MerchantData = Get("Ds_MerchantData"),
            State = Get("Ds_State"),
            Raw = raw
        };

        result.SetAmount(Get("Ds_Amount"));
        result.SetCurrency(Get("Ds_Currency"));
        // Passing Response back through SetResponse turns a blank value into null and fills
        // ResponseCode from the same text.
        result.SetResponse(result.Response);

        return result;
    }

    public void SetAmount(string value)
    {
        // NumberStyles.None accepts only plain digits, so "1050" gives 1050, while "-5", "10.50",
        // "1,050" or an overflowing value give -1.
        AmountMinor = long.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var amount)
            ? amount
            : -1;
    }

    public void SetCurrency(string value)
    {
        // Parsed the same way as the amount, but with 0 instead of -1 as the fallback.
        CurrencyNumeric = int.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var currency)
            ? currency
            : 0;
    }

    public void SetResponse(string value)
    {
        Response = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        // For example "0000" gives 0 and "9915" gives 9915, while null or non-digit text gives a
        // null ResponseCode.
        ResponseCode = int.TryParse(Response, NumberStyles.None, CultureInfo.InvariantCulture, out var response)
            ? response
            : null;
    }
}
