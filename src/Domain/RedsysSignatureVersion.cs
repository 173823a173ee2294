/*
 * Selects the signature algorithm; HmacSha512V2 is 0, so it is the default value.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Domain
{
    public enum RedsysSignatureVersion
    {
        HmacSha512V2 = 0,
        HmacSha256V1 = 1
    }
}
