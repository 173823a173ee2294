// Replacement for the Redsys gateway (payment page, REST API, SOAP status query), for local runs and tests.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using MelveVo.Plugin.Payments.RedsysPayment;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Redsys.Replacement;

/// <summary>The redirect payment page: checks the signed form, lets the buyer pay, decline or cancel, notifies the store.</summary>
internal static class PaymentPage
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static void Map(WebApplication app)
    {
        app.MapGet("/", () => Html(200, "Redsys payment", "<p>Paste the three fields of the store's payment form:</p>" +
            "<form method=\"post\" action=\"/sis/realizarPago\">" +
            string.Concat(new[] { "Ds_SignatureVersion", "Ds_MerchantParameters", "Ds_Signature" }
                .Select(name => $"<p><label>{name} <input name=\"{name}\" size=\"80\"></label></p>")) +
            "<button type=\"submit\">Send</button></form>"));
        // The request is checked only for its signature, a transaction type of 0 or 1, the order's
        // length and the amount's digits; unlike the real gateway, no card data is ever asked for.
        app.MapPost("/sis/realizarPago", Start);
        app.MapPost("/sis/realizarPago/{token}", Finish);
    }

    private static async Task<IResult> Start(HttpRequest request, RedsysOptions options, Ledger ledger)
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        var version = (string)form["Ds_SignatureVersion"];
        var error = RedsysServer.Check(options, version, form["Ds_MerchantParameters"], form["Ds_Signature"], out var parameters);
        string Get(string key) => RedsysServer.Get(parameters, key);
        if (error == null && Get("DS_MERCHANT_TRANSACTIONTYPE") is not ("0" or "1"))
            error = RedsysDefaults.ErrorResponseModeInvalid;
        var amount = 0L;
        if (error == null && (Get("DS_MERCHANT_ORDER").Length is < 4 or > 12 ||
                              !long.TryParse(Get("DS_MERCHANT_AMOUNT"), NumberStyles.None, Invariant, out amount)))
            error = RedsysDefaults.ErrorXmlStructure;
        if (error != null)
            return Html(400, "Redsys error", $"<p>The payment request was refused.</p><p>Error code: <strong>{error}</strong></p>");

        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        ledger.Pending[token] = new PendingPayment(RedsysSignature.NormalizeVersion(version), parameters, amount);

        string Row(string label, string value) => $"<tr><th>{label}</th><td>{WebUtility.HtmlEncode(value)}</td></tr>";
        return Html(200, "Redsys payment", "<table>" + Row("Merchant", Get("DS_MERCHANT_MERCHANTCODE")) +
            Row("Order", Get("DS_MERCHANT_ORDER")) + Row("Amount", (amount / 100m).ToString("0.00", Invariant)) +
            Row("Currency", Get("DS_MERCHANT_CURRENCY")) + Row("Description", Get("DS_MERCHANT_PRODUCTDESCRIPTION")) +
            $"</table><form method=\"post\" action=\"/sis/realizarPago/{token}\">" +
            "<p><label><input type=\"checkbox\" name=\"notify\" value=\"on\" checked> Send the notification to the store</label></p>" +
            "<button type=\"submit\" name=\"choice\" value=\"pay\">Pay</button> " +
            "<button type=\"submit\" name=\"choice\" value=\"decline\">Decline</button> " +
            "<button type=\"submit\" name=\"choice\" value=\"cancel\">Cancel</button></form>");
    }

    private static async Task<IResult> Finish(string token, HttpRequest request, RedsysOptions options, Ledger ledger,
        IHttpClientFactory httpClientFactory)
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
        if (!ledger.Pending.TryRemove(token, out var payment))
            return Results.NotFound();

        string Get(string key) => RedsysServer.Get(payment.Parameters, key);
        var order = Get("DS_MERCHANT_ORDER");
        var choice = (string)form["choice"];
        var paid = choice == "pay";
        var bizum = Get("DS_MERCHANT_PAYMETHODS") == "z";
        var now = DateTime.Now;
        var operation = new Operation(Get("DS_MERCHANT_TRANSACTIONTYPE"), payment.Amount, Get("DS_MERCHANT_CURRENCY"),
            paid ? "0000" : choice == "decline" ? "0190" : "9915", // anything else counts as cancel
            paid ? RandomNumberGenerator.GetInt32(100000, 1000000).ToString(Invariant) : "", bizum, now);
        ledger.Use(order, operations => { operations.Add(operation); return true; });

        // Several values here are fixed, or come from this server's clock: the secure-payment
        // flag, card country and card brand (or pay method). The authorisation code is random. The
        // real gateway reports what the bank and the card actually gave.
        var result = new Dictionary<string, string>
        {
            ["Ds_Date"] = now.ToString("dd/MM/yyyy", Invariant),
            ["Ds_Hour"] = now.ToString("HH:mm", Invariant),
            ["Ds_SecurePayment"] = "1",
            ["Ds_Amount"] = operation.Amount.ToString(Invariant),
            ["Ds_Currency"] = operation.Currency,
            ["Ds_Order"] = order,
            ["Ds_MerchantCode"] = Get("DS_MERCHANT_MERCHANTCODE"),
            ["Ds_Terminal"] = Get("DS_MERCHANT_TERMINAL"),
            ["Ds_Response"] = operation.Response,
            ["Ds_MerchantData"] = Get("DS_MERCHANT_MERCHANTDATA"),
            ["Ds_TransactionType"] = operation.TransactionType,
            ["Ds_ConsumerLanguage"] = Get("DS_MERCHANT_CONSUMERLANGUAGE"),
            ["Ds_AuthorisationCode"] = operation.AuthorisationCode,
            ["Ds_Card_Country"] = "724",
            [bizum ? "Ds_ProcessedPayMethod" : "Ds_Card_Brand"] = bizum ? "68" : "1",
        };
        var fields = RedsysServer.Sign(payment.SignatureVersion, options, order, result);

        // Notify the store (unless the buyer unticked it); its answer and any failure to reach it are only logged.
        var notify = ((string)form["notify"] ?? "").ToLowerInvariant();
        // Here the buyer decides whether the store is notified, whereas the real gateway sends the
        // notification without asking.
        if (notify is not ("" or "false" or "0" or "off"))
        {
            var merchantUrl = Get("DS_MERCHANT_MERCHANTURL");
            try
            {
                using var response = await httpClientFactory.CreateClient().PostAsync(merchantUrl, new FormUrlEncodedContent(fields));
                Console.WriteLine($"Redsys replacement: notification to {merchantUrl} answered {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
            }
            catch (Exception exc)
            {
                Console.WriteLine($"Redsys replacement: notification to {merchantUrl} failed: {exc.Message}");
            }
        }

        var url = Get(paid ? "DS_MERCHANT_URLOK" : "DS_MERCHANT_URLKO");
        return Results.Redirect(url + (url.Contains('?') ? "&" : "?") +
                                string.Join("&", fields.Select(f => f.Key + "=" + Uri.EscapeDataString(f.Value))));
    }

    private static IResult Html(int status, string title, string body) => Results.Content(
        $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>",
        "text/html; charset=utf-8", statusCode: status);
}
