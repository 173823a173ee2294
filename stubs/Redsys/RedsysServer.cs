// Replacement for the Redsys gateway (payment page, REST API, SOAP status query), for local runs and tests.
using MelveVo.Plugin.Payments.RedsysPayment;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Redsys.Replacement;

/// <summary>Builds the replacement gateway: payment page, REST operations and SOAP status query.</summary>
public static class RedsysServer
{
    /// <summary>A built, not started app listening on <paramref name="url"/> (port 0 picks a free port).</summary>
    public static WebApplication Create(string url, RedsysOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var builder = WebApplication.CreateSlimBuilder();
        // Ignore the host process's appsettings and environment: their Kestrel endpoints or urls would win over url.
        builder.Configuration.Sources.Clear();
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter("System.Net.Http", LogLevel.Warning);
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<Ledger>();
        builder.Services.AddHttpClient();

        var app = builder.Build();
        app.Urls.Add(url);
        PaymentPage.Map(app);
        RestOperations.Map(app);
        StatusQuery.Map(app);
        return app;
    }

    /// <summary>Decodes and checks a signed message; returns the Redsys error code, or null when it is good.</summary>
    internal static string Check(RedsysOptions options, string version, string encoded, string signature,
        out IDictionary<string, string> parameters)
    {
        try
        {
            parameters = RedsysApiClient.ParseParameters(RedsysSignature.DecodeParameters(encoded));
        }
        catch (Exception)
        {
            parameters = null;
            return RedsysDefaults.ErrorXmlStructure;
        }

        if (!RedsysSignature.Verify(version, options.SecretKey, Get(parameters, "DS_MERCHANT_ORDER"), encoded, signature))
            return RedsysDefaults.ErrorSignature;
        return IsOwnTerminal(options, Get(parameters, "DS_MERCHANT_MERCHANTCODE"), Get(parameters, "DS_MERCHANT_TERMINAL"))
            ? null
            : RedsysDefaults.ErrorMerchantConfig;
    }

    /// <summary>The signed message (Ds_SignatureVersion, Ds_MerchantParameters, Ds_Signature) carrying <paramref name="values"/>.</summary>
    internal static Dictionary<string, string> Sign(string version, RedsysOptions options, string order, Dictionary<string, string> values)
    {
        var encoded = RedsysSignature.EncodeParameters(JsonConvert.SerializeObject(values));
        return new Dictionary<string, string>
        {
            ["Ds_SignatureVersion"] = version,
            ["Ds_MerchantParameters"] = encoded,
            ["Ds_Signature"] = RedsysSignature.Sign(version, options.SecretKey, order, encoded),
        };
    }

    /// <summary>True when the merchant code and terminal are the configured ones ("001" and "1" are the same terminal).</summary>
    internal static bool IsOwnTerminal(RedsysOptions options, string merchantCode, string terminal) =>
        string.Equals((merchantCode ?? "").Trim(), (options.MerchantCode ?? "").Trim(), StringComparison.Ordinal) &&
        RedsysApiClient.NormalizeTerminal(terminal) == RedsysApiClient.NormalizeTerminal(options.Terminal);

    /// <summary>The trimmed value of a parameter, or "" when missing.</summary>
    internal static string Get(IDictionary<string, string> parameters, string key) =>
        parameters.TryGetValue(key, out var value) ? (value ?? "").Trim() : "";
}
