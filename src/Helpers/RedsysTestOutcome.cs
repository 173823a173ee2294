/*
 * Sorts a test result into success, signature error, merchant error or unexpected.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers
{
    public enum RedsysTestOutcome
    {
        Success = 0,
        SignatureError = 1,
        MerchantError = 2,
        Unexpected = 3
    }
}
