/*
 * Chooses between authorize-only and authorize-and-capture; no member has value 1.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Domain
{
    public enum TransactMode
    {
        Authorize = 0,
        AuthorizeAndCapture = 2
    }
}
