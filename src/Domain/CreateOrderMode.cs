/*
 * Selects whether the order is created before or after payment; no member has value 1.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Domain
{
    public enum CreateOrderMode
    {
        BeforePayment = 0,
        AfterPayment = 2
    }
}
