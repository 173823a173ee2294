using System;
using System.Globalization;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

/// <summary>
/// Ds_Response codes and which Redsys result codes are treated as success.
/// </summary>
public static class RedsysResponseCodes
{
    /// <summary>Generic result code for a successful operation.</summary>
    public const string OperationAccepted = "0900";

    /// <summary>Result code Redsys returns for an accepted void (0400).</summary>
    public const string CancellationAccepted = "0400";

    /// <summary>Ds_Response code 9915: the payment was explicitly canceled by the customer.</summary>
    public const int CanceledByCustomer = 9915;

    /// <summary>ConsultaPeticionSIS result code 'XML0024': the queried operation was not found (never processed).</summary>
    public const string QueryNotFound = "XML0024";

    /// <summary>ConsultaPeticionSIS Ds_EMV3DS.processedPayMethod value that identifies a Bizum operation.</summary>
    public const string BizumProcessedPayMethod = "68";

    /// <summary>
    /// Resolves the final payment state from a normalized <see cref="RedsysResult" />.
    /// Ds_Response between 000 and 099 is successful.
    /// </summary>
    public static RedsysPaymentState Resolve(RedsysResult result, string expectedType)
    {
        if (result is null || !string.IsNullOrWhiteSpace(result.ErrorCode))
            return RedsysPaymentState.Unknown;

        var type = string.IsNullOrWhiteSpace(result.TransactionType) ? expectedType : result.TransactionType.Trim();
        if (type != expectedType && type != RedsysDefaults.TransactionTypeAuthorize)
            return RedsysPaymentState.Unknown;

        if (result.Source == RedsysResultSource.Query &&
            string.Equals(result.State, RedsysDefaults.QueryStateInProgress, StringComparison.OrdinalIgnoreCase))
            return RedsysPaymentState.Pending;

        if (!result.ResponseCode.HasValue)
            return RedsysPaymentState.Pending;

        var code = result.ResponseCode.Value;
        if (code is >= 0 and <= 99)
        {
            // A query result must also report the confirmed state.
            if (result.Source == RedsysResultSource.Query &&
                !string.Equals(result.State, RedsysDefaults.QueryStateConfirmed, StringComparison.OrdinalIgnoreCase))
                return RedsysPaymentState.Pending;

            return type == RedsysDefaults.TransactionTypeAuthorize
                ? RedsysPaymentState.Authorized
                : RedsysPaymentState.Paid;
        }

        if (code is 9998 or 9999)
            return RedsysPaymentState.Pending;

        if (code == CanceledByCustomer)
            return RedsysPaymentState.Canceled;

        return RedsysPaymentState.Failed;
    }

    /// <summary>Maps a raw Ds_Response (119 declined, 9915 canceled, etc.) to a failure state.</summary>
    public static RedsysPaymentState FailureState(string response) =>
        TryParse(response, out var code) && code == CanceledByCustomer
            ? RedsysPaymentState.Canceled
            : RedsysPaymentState.Failed;

    /// <summary>True when the raw response is a declined operation (100 to 299).</summary>
    public static bool IsDeclined(string response) =>
        TryParse(response, out var code) && code is >= 100 and <= 299;

    /// <summary>Parses a numeric response code.</summary>
    public static bool TryParse(string response, out int code)
    {
        code = 0;
        return !string.IsNullOrWhiteSpace(response) &&
               int.TryParse(response.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out code);
    }

    /// <summary>True when the raw response equals the expected numeric code.</summary>
    public static bool Is(string response, string expected) =>
        TryParse(response, out var code) && TryParse(expected, out var expectedCode) && code == expectedCode;

    /// <summary>Resolves the card brand name from Ds_Card_Brand, or null when unknown.</summary>
    public static string GetCardBrand(string brand)
    {
        if (!TryParse(brand, out var code)) return null;
        return code switch
        {
            1 => "Visa",
            2 => "MasterCard",
            6 => "JCB",
            7 => "UnionPay",
            8 => "American Express",
            9 => "Diners Club",
            22 => "Maestro",
            _ => null,
        };
    }

    /// <summary>True when the operation was paid with Bizum.</summary>
    public static bool IsBizumPayment(RedsysResult result) =>
        string.Equals(result?.ProcessedPayMethod?.Trim(), BizumProcessedPayMethod, StringComparison.Ordinal);

    /// <summary>Builds a human-readable admin message from a Redsys error code.</summary>
    public static string GetAdminErrorText(string code, string description)
    {
        var label = (code ?? "").Trim().ToUpperInvariant() switch
        {
            RedsysDefaults.ErrorSignature => "Signature error",
            RedsysDefaults.ErrorNotification => "Notification error",
            RedsysDefaults.ErrorXmlStructure => "Invalid XML structure",
            RedsysDefaults.ErrorXmlContent => "Invalid XML content",
            _ => null,
        };

        if (label is not null)
            return label + " (" + code + ")";

        return string.IsNullOrWhiteSpace(description) ? "Redsys error " + code : code + ": " + description;
    }

    /// <summary>Classifies a response from the built-in connectivity test operation.</summary>
    public static RedsysTestOutcome ClassifyTestCode(string code)
    {
        code = (code ?? "").Trim().ToUpperInvariant();
        if (code == RedsysDefaults.ErrorResponseModeInvalid)
            return RedsysTestOutcome.Success;
        if (code == RedsysDefaults.ErrorSignature)
            return RedsysTestOutcome.SignatureError;
        if (code is RedsysDefaults.ErrorXmlStructure or RedsysDefaults.ErrorXmlContent
                 or RedsysDefaults.ErrorWrongFunction or RedsysDefaults.ErrorProcessType
                 or RedsysDefaults.ErrorMerchantConfig)
            return RedsysTestOutcome.MerchantError;
        return RedsysTestOutcome.Unexpected;
    }
}
