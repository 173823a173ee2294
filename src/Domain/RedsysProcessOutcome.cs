/*
 * Result of processing a Redsys reply: payment state, order, order number, response, a not-found
 * flag and warnings.
 */
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.RedsysPayment.Domain;

public class RedsysProcessOutcome
{
    public RedsysPaymentState State { get; set; }

    public Order Order { get; set; }

    public string OrderNumber { get; set; }

    public string Response { get; set; }

    /// <summary>
    /// Only Paid and Authorized count as paid.
    /// </summary>
    public bool IsPaid => State == RedsysPaymentState.Paid ||
        State == RedsysPaymentState.Authorized;

    public bool NotFound { get; set; }

    public IList<string> Warnings { get; set; } = new List<string>();
}
