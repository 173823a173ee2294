/*
 * Talks to Redsys over two channels on one injected HttpClient. SendOperationAsync serializes the
 * parameters to JSON, encodes them, signs them with the secret key and the order number, and posts
 * them as a JSON message. It then rejects HTTP errors, Redsys error bodies and answers whose
 * signature does not verify, all by throwing RedsysException. QueryTransactionAsync builds a
 * signed XML request, wraps it in a SOAP envelope and reads the XML answer from inside the SOAP
 * reply. It never throws: every failure becomes a RedsysResult with an ErrorCode. Sandbox or
 * production URLs are chosen by UseSandbox for both channels.
 */
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml.Linq;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

/// <summary>
/// Client of the Redsys REST operations (trataPeticionREST) and of the SOAP status query (SerClsWSConsulta).
/// </summary>
public class RedsysApiClient(HttpClient httpClient) : IRedsysApiClient
{
    /// <summary>
    /// Sends a signed operation; a refused or unsigned answer throws <see cref="RedsysException"/>.
    /// </summary>
    public async Task<RedsysResult> SendOperationAsync(RedsysPaymentSettings settings, IDictionary<string, string> parameters)
    {
        var version = RedsysSignature.ToVersionString(settings.SignatureVersion);
        // The signature covers this encoded string, so the same string must be both signed and
        // sent.
        var merchantParameters = RedsysSignature.EncodeParameters(JsonConvert.SerializeObject(parameters));
        // The parameters must contain DS_MERCHANT_ORDER, because the order number is part of the
        // signing input. A dictionary without it throws before anything is sent.
        var request = new RedsysSignedMessage
        {
            SignatureVersion = version,
            MerchantParameters = merchantParameters,
            Signature = RedsysSignature.Sign(version, settings.SecretKey, parameters["DS_MERCHANT_ORDER"], merchantParameters)
        };

        using var response = await httpClient.PostAsync(GetRestUrl(settings),
            new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"));
        // The body is read before the status check so that an HTTP error can carry it in RawBody.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new RedsysException("HTTP " + (int)response.StatusCode, response.ReasonPhrase) { Status = (int)response.StatusCode, RawBody = body };

        // A normal signed answer has no ErrorCode, so the field stays empty. A body that
        // deserializes to null also passes this check.
        var error = JsonConvert.DeserializeObject<RedsysRestError>(body);
        if (!string.IsNullOrWhiteSpace(error?.ErrorCode))
            throw new RedsysException(error.ErrorCode, error.ErrorCodeDescription) { Status = (int)response.StatusCode, RawBody = body };

        var answer = JsonConvert.DeserializeObject<RedsysSignedMessage>(body);
        // The decoded JSON becomes the result's parameters, and the raw decoded text is kept
        // alongside them.
        var decoded = RedsysSignature.DecodeParameters(answer.MerchantParameters);
        var result = RedsysResult.FromParameters(ParseParameters(decoded), RedsysResultSource.Rest, decoded);
        // Verification uses the order number taken from the answer and the MerchantParameters
        // string exactly as received, not a re-encoding of it.
        if (!RedsysSignature.Verify(answer.SignatureVersion, settings.SecretKey, result.OrderNumber, answer.MerchantParameters, answer.Signature))
            throw new RedsysException(RedsysDefaults.ErrorSignature, "The signature of the Redsys answer is not valid.") { RawBody = body };

        return result;
    }

    /// <summary>
    /// Asks for the state of an operation; any failure comes back as the result's error code.
    /// </summary>
    public async Task<RedsysResult> QueryTransactionAsync(RedsysPaymentSettings settings, string orderNumber, string transactionType)
    {
        try
        {
            // This Version element is both sent and signed, so its text must be byte-identical in
            // both places. Values are XML-escaped, and the terminal is normalized so that "001"
            // and "1" produce the same request.
            var versionXml = "<Version Ds_Version=\"0.0\"><Message><Transaction>" +
                          $"<Ds_MerchantCode>{SecurityElement.Escape((settings.MerchantCode ?? "").Trim())}</Ds_MerchantCode>" +
                          $"<Ds_Terminal>{SecurityElement.Escape(NormalizeTerminal(settings.Terminal))}</Ds_Terminal>" +
                          $"<Ds_Order>{SecurityElement.Escape(orderNumber)}</Ds_Order>" +
                          $"<Ds_TransactionType>{SecurityElement.Escape(transactionType)}</Ds_TransactionType>" +
                          "</Transaction></Message></Version>";
            var messages = $"<Messages>{versionXml}<Signature>{RedsysSignature.SignQuery(settings.SecretKey, orderNumber, versionXml)}</Signature>" +
                           $"<SignatureVersion>{RedsysSignature.V1}</SignatureVersion></Messages>";
            // The envelope uses the standard SOAP 1.1 namespace. The operation element is in the
            // Redsys web-service namespace, while cadenaXML has no namespace.
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace ws = "http://webservice.sis.sermepa.es";
            var envelope = new XElement(soap + "Envelope", new XElement(soap + "Body",
                new XElement(ws + "consultaOperaciones", new XElement("cadenaXML", messages))));

            using var response = await httpClient.PostAsync(settings.UseSandbox ? RedsysDefaults.SandboxQueryUrl : RedsysDefaults.ProductionQueryUrl,
                new StringContent(envelope.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml"));
            var body = await response.Content.ReadAsStringAsync();
            // The reply carries the Redsys answer as escaped XML text inside
            // consultaOperacionesReturn. First throws if that element is missing, and the catch
            // below turns this into RequestFailed.
            var answer = XElement.Parse(body).Descendants().First(e => e.Name.LocalName == "consultaOperacionesReturn").Value;
            var answerXml = XElement.Parse(answer);

            // An answer with Ds_ErrorCode is returned without checking its signature.
            var errorCode = answerXml.Descendants("Ds_ErrorCode").FirstOrDefault()?.Value;
            if (errorCode != null)
                return new RedsysResult { Source = RedsysResultSource.Query, OrderNumber = orderNumber, ErrorCode = errorCode, Raw = answer };

            // The signature covers the raw Version text, so it is cut from the answer string, not
            // from the parsed XElement. If "</Version>" is missing, IndexOf gives -1 and end
            // becomes 9. A missing "<Version" gives start -1, the slice throws, and the result is
            // RequestFailed.
            var start = answer.IndexOf("<Version", StringComparison.Ordinal);
            var end = answer.IndexOf("</Version>", StringComparison.Ordinal) + "</Version>".Length;
            if (!RedsysSignature.VerifyQuery(settings.SecretKey, orderNumber, answer[start..end], answerXml.Element("Signature")?.Value))
                return new RedsysResult { Source = RedsysResultSource.Query, OrderNumber = orderNumber, ErrorCode = RedsysDefaults.ErrorSignature, ErrorDescription = "The signature of the Redsys answer is not valid.", Raw = answer };

            // Only the first Response element is read. Two children with the same name make
            // ToDictionary throw, which ends up as RequestFailed.
            var values = answerXml.Descendants("Response").First().Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
            return RedsysResult.FromParameters(values, RedsysResultSource.Query, answer);
        }
        catch (Exception exc)
        {
            // Timeouts, network errors, unparsable bodies and non-SOAP HTTP error pages all reach
            // this point. The HTTP status is never checked directly.
            return new RedsysResult { Source = RedsysResultSource.Query, OrderNumber = orderNumber, ErrorCode = "RequestFailed", ErrorDescription = exc.Message };
        }
    }

    /// <summary>
    /// The start of a signature, enough to tell two apart in a log.
    /// </summary>
    public static string TruncateSignature(string signature) =>
        string.IsNullOrEmpty(signature) || signature.Length <= 12 ? signature : signature[..12] + "...";

    /// <summary>
    /// "001" and "1" name the same terminal.
    /// </summary>
    public static string NormalizeTerminal(string terminal)
    {
        // A null terminal becomes an empty string.
        var value = (terminal ?? "").Trim();
        // NumberStyles.None accepts digits only, with no sign or inner spaces. So "00042" becomes
        // "42", while "T1" or a number above int.MaxValue is returned trimmed but otherwise
        // unchanged.
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            ? number.ToString(CultureInfo.InvariantCulture)
            : value;
    }

    /// <summary>
    /// The values of a Ds_MerchantParameters JSON object, as text.
    /// </summary>
    public static IDictionary<string, string> ParseParameters(string json) =>
        JObject.Parse(json).Properties().ToDictionary(p => p.Name,
            p => p.Value.Type == JTokenType.Null ? null : p.Value.ToString(Formatting.None).Trim('"'),
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Chooses the REST endpoint for both sending and logging from the UseSandbox flag alone.
    /// </summary>
    public static string GetRestUrl(RedsysPaymentSettings settings) =>
        settings.UseSandbox ? RedsysDefaults.SandboxRestUrl : RedsysDefaults.ProductionRestUrl;

    /// <summary>
    /// A key of 8 characters or fewer is masked completely. A longer one keeps its first and last 4
    /// characters, so "ABCDEFGHIJKL" becomes "ABCD****IJKL".
    /// </summary>
    public static string MaskKey(string key) =>
        string.IsNullOrEmpty(key) || key.Length <= 8 ? "****" : key[..4] + "****" + key[^4..];
}
