/*
 * Transaction type codes kept as strings for text parameters; codes 4 to 8 have no constant.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Domain.Api
{
    public static class RedsysTransactionType
    {
        public const string Sale = "0";
        public const string Preauthorization = "1";
        public const string Confirmation = "2";
        public const string Refund = "3";
        public const string Cancellation = "9";
    }
}
