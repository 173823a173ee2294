namespace MelveVo.Plugin.Payments.RedsysPayment;

/// <summary>
/// Resource keys of messages about orders that could not be placed after a payment.
/// </summary>
public static class RedsysResources
{
    public const string TransactionAuthorizedButOrderNotCreated = "Plugins.Payments.RedsysPayment.TransactionAuthorizedButOrderNotCreated";
}

/// <summary>
/// Resource keys of the automatic refund messages.
/// </summary>
public static class AutomaticRefundResources
{
    public const string ReembolsoCompletado = "Plugins.Payments.RedsysPayment.AutomaticRefund.Completed";

    public const string ReembolsoError = "Plugins.Payments.RedsysPayment.AutomaticRefund.Failed";
}
