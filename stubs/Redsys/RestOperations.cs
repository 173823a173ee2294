// Replacement for the Redsys gateway (payment page, REST API, SOAP status query), for local runs and tests.
using System.Globalization;
using MelveVo.Plugin.Payments.RedsysPayment;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace Redsys.Replacement;

/// <summary>trataPeticionREST: confirmation, refund and cancellation checked against the ledger.</summary>
internal static class RestOperations
{
    public static void Map(WebApplication app) => app.MapPost("/sis/rest/trataPeticionREST", Handle);

    private static async Task<IResult> Handle(HttpRequest request, RedsysOptions options, Ledger ledger)
    {
        RedsysSignedMessage message = null;
        try
        {
            using var reader = new StreamReader(request.Body);
            message = JsonConvert.DeserializeObject<RedsysSignedMessage>(await reader.ReadToEndAsync());
        }
        catch (JsonException)
        {
        }

        var version = RedsysSignature.NormalizeVersion(message?.SignatureVersion);
        var error = RedsysServer.Check(options, version, message?.MerchantParameters, message?.Signature, out var parameters);
        if (error != null)
            return Error(error);
        var order = RedsysServer.Get(parameters, "DS_MERCHANT_ORDER");
        var type = RedsysServer.Get(parameters, "DS_MERCHANT_TRANSACTIONTYPE");
        // Only confirmation, refund and cancellation are handled; the real REST endpoint also
        // takes authorizations carrying card data, which get an error here.
        if (type is not ("2" or "3" or "9"))
            return Error(RedsysDefaults.ErrorResponseModeInvalid);
        if (!long.TryParse(RedsysServer.Get(parameters, "DS_MERCHANT_AMOUNT"), NumberStyles.None, CultureInfo.InvariantCulture, out var amount))
            return Error(RedsysDefaults.ErrorXmlStructure);

        var (operation, errorCode) = ledger.Use(order, operations => Apply(operations, type, amount, RedsysServer.Get(parameters, "DS_MERCHANT_CURRENCY")));
        if (errorCode != null)
            return Error(errorCode);

        // Merchant code and terminal come from this server's options rather than from the request.
        // Language, merchant data and card country are fixed values. The real gateway answers with
        // the request's own values and the card's data.
        var result = new Dictionary<string, string>
        {
            ["Ds_Amount"] = operation.Amount.ToString(CultureInfo.InvariantCulture),
            ["Ds_Currency"] = operation.Currency,
            ["Ds_Order"] = order,
            ["Ds_MerchantCode"] = (options.MerchantCode ?? "").Trim(),
            ["Ds_Terminal"] = RedsysApiClient.NormalizeTerminal(options.Terminal),
            ["Ds_Response"] = operation.Response,
            ["Ds_AuthorisationCode"] = operation.AuthorisationCode,
            ["Ds_TransactionType"] = operation.TransactionType,
            ["Ds_SecurePayment"] = "0",
            ["Ds_Language"] = "1",
            ["Ds_MerchantData"] = "",
            ["Ds_Card_Country"] = "724",
        };
        return Json(RedsysServer.Sign(version, options, order, result));
    }

    /// <summary>Checks the operation against the order's history and records it; runs under the ledger lock.</summary>
    private static (Operation Operation, string ErrorCode) Apply(List<Operation> operations, string type, long amount, string currency)
    {
        Operation operation;
        if (type == "3")
        {
            var charges = operations.Where(o => o.Succeeded && o.TransactionType is ("0" or "2")).ToList();
            if (charges.Count == 0)
                return (null, "SIS0054");
            var refunded = operations.Where(o => o.Succeeded && o.TransactionType == "3").Sum(o => o.Amount);
            if (refunded + amount > charges.Sum(o => o.Amount))
                return (null, "SIS0057");
            operation = new Operation("3", amount, currency, "0900", charges[^1].AuthorisationCode, charges[^1].Bizum, DateTime.Now);
        }
        else
        {
            // The latest successful pre-authorization, unless a confirmation or cancellation already closed it.
            var last = operations.FindLastIndex(o => o.Succeeded && o.TransactionType == "1");
            if (last < 0 || operations.Skip(last + 1).Any(o => o.Succeeded && o.TransactionType is ("2" or "9")))
                return (null, "SIS0059");
            var preauthorization = operations[last];
            if (type == "2" && amount > preauthorization.Amount)
                return (null, "SIS0062");
            operation = new Operation(type, amount, currency, type == "2" ? "0900" : "0400",
                preauthorization.AuthorisationCode, preauthorization.Bizum, DateTime.Now);
        }

        operations.Add(operation);
        return (operation, null);
    }

    private static IResult Error(string code) => Json(new { errorCode = code });

    private static IResult Json(object value) => Results.Content(JsonConvert.SerializeObject(value), "application/json");
}
