/*
 * Shape of an error returned by the Redsys REST API, read with Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;

public class RedsysRestError
{
    [JsonProperty("errorCode")]
    public string ErrorCode { get; set; }

    [JsonProperty("errorCodeDescription")]
    public string ErrorCodeDescription { get; set; }
}
