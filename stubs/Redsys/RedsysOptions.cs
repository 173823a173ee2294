// Replacement for the Redsys gateway (payment page, REST API, SOAP status query), for local runs and tests.
namespace Redsys.Replacement;

/// <summary>The one merchant terminal this gateway knows (defaults: the public Redsys test terminal).</summary>
public class RedsysOptions
{
    public string MerchantCode { get; set; } = "999008881";

    public string Terminal { get; set; } = "1";

    public string SecretKey { get; set; } = "sq8UypJNOcKpF464TFvrqK9wxU012iC4";
}
