/*
 * Names the states of a pending attempt as string constants, and each constant's text equals its
 * name.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Domain
{
    public static class RedsysPendingAttemptState
    {
        public const string Started = "Started";
        public const string OrderCreated = "OrderCreated";
        public const string Failed = "Failed";
        public const string Canceled = "Canceled";
    }
}
