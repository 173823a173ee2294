// Replacement for the Redsys gateway (payment page, REST API, SOAP status query), for local runs and tests.
using System.Globalization;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using MelveVo.Plugin.Payments.RedsysPayment;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Redsys.Replacement;

/// <summary>SerClsWSConsulta (SOAP 1.1): the state of an order's sale or pre-authorization, signed with SignQuery.</summary>
internal static class StatusQuery
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

    public static void Map(WebApplication app) => app.MapPost("/apl02/services/SerClsWSConsulta", Handle);

    private static async Task<IResult> Handle(HttpRequest request, RedsysOptions options, Ledger ledger)
    {
        string messages, versionXml;
        XElement parsed;
        try
        {
            using var reader = new StreamReader(request.Body);
            messages = XElement.Parse(await reader.ReadToEndAsync()).Descendants().First(e => e.Name.LocalName == "cadenaXML").Value;
            parsed = XElement.Parse(messages);
            versionXml = Regex.Match(messages, "<Version[ >].*</Version>", RegexOptions.Singleline).Value; // the signed text as received
        }
        catch (Exception)
        {
            return Answer(ErrorMessage(RedsysDefaults.ErrorXmlStructure));
        }

        string Value(string name) => (parsed.Descendants(name).FirstOrDefault()?.Value ?? "").Trim();
        var order = Value("Ds_Order");
        if (!RedsysSignature.VerifyQuery(options.SecretKey, order, versionXml, Value("Signature")))
            return Answer(ErrorMessage(RedsysDefaults.ErrorSignature));
        if (!RedsysServer.IsOwnTerminal(options, Value("Ds_MerchantCode"), Value("Ds_Terminal")))
            return Answer(ErrorMessage(RedsysDefaults.ErrorMerchantConfig));

        var type = Value("Ds_TransactionType");
        var operation = ledger.Use(order, operations =>
            operations.LastOrDefault(o => o.TransactionType == type && type is ("0" or "1")) ??
            operations.LastOrDefault(o => o.TransactionType is ("0" or "1")));
        if (operation == null)
            return Answer(ErrorMessage(RedsysResponseCodes.QueryNotFound));

        var time = operation.Time;
        // Ds_State is always the confirmed constant and Ds_SecurePayment always "1", whatever the
        // stored operation holds. Redsys itself reports the operation's actual state and whether
        // the payment was authenticated.
        var answer = "<Version Ds_Version=\"0.0\"><Message><Response>" + string.Concat(new (string Name, string Value)[]
        {
            ("Ds_MerchantCode", (options.MerchantCode ?? "").Trim()), ("Ds_Terminal", RedsysApiClient.NormalizeTerminal(options.Terminal)),
            ("Ds_Order", order), ("Ds_TransactionType", operation.TransactionType),
            ("Ds_Date", time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), ("Ds_Hour", time.ToString("HH:mm:ss", CultureInfo.InvariantCulture)),
            ("Ds_Amount", operation.Amount.ToString(CultureInfo.InvariantCulture)), ("Ds_Currency", operation.Currency),
            ("Ds_SecurePayment", "1"), ("Ds_State", RedsysDefaults.QueryStateConfirmed), ("Ds_Response", operation.Response), ("Ds_AuthorisationCode", operation.AuthorisationCode),
        }.Select(e => $"<{e.Name}>{SecurityElement.Escape(e.Value)}</{e.Name}>")) + "</Response></Message></Version>";
        return Answer($"<Messages>{answer}<Signature>{RedsysSignature.SignQuery(options.SecretKey, order, answer)}</Signature></Messages>");
    }

    private static string ErrorMessage(string code) =>
        $"<Messages><Version Ds_Version=\"0.0\"><Message><ErrorMsg><Ds_ErrorCode>{SecurityElement.Escape(code)}</Ds_ErrorCode></ErrorMsg></Message></Version></Messages>";

    /// <summary>The SOAP envelope carrying the answer XML as escaped text.</summary>
    private static IResult Answer(string messages)
    {
        var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", Soap),
            new XElement(Soap + "Body", new XElement("consultaOperacionesResponse", new XElement("consultaOperacionesReturn", messages))));
        return Results.Content("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + envelope.ToString(SaveOptions.DisableFormatting),
            "text/xml; charset=utf-8");
    }
}
