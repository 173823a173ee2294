/*
 * Signed Redsys message that maps the signature version, merchant parameters and signature to
 * their Ds_ JSON names.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;

public class RedsysSignedMessage
{
    [JsonProperty("Ds_SignatureVersion")]
    public string SignatureVersion { get; set; }

    [JsonProperty("Ds_MerchantParameters")]
    public string MerchantParameters { get; set; }

    [JsonProperty("Ds_Signature")]
    public string Signature { get; set; }
}
