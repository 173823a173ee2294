/*
 * Tags which channel delivered a payment result; its numeric values are fixed.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Domain.Api
{
    public enum RedsysResultSource
    {
        Notification = 0,
        Return = 1,
        Rest = 2,
        Query = 3
    }
}
