/*
 * Payment states with fixed values; Unknown is 0, so a default-initialized field reads Unknown.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Domain
{
    public enum RedsysPaymentState
    {
        Unknown = 0,
        Pending = 1,
        Authorized = 2,
        Paid = 3,
        Failed = 4,
        Canceled = 5
    }
}
