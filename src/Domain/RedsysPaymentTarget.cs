/*
 * Groups what a payment applies to: store, order, customer and pending attempt, plus an
 * AfterPayment flag.
 */
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.RedsysPayment.Domain;

public class RedsysPaymentTarget
{
    public bool AfterPayment { get; set; }

    public int StoreId { get; set; }

    public Order Order { get; set; }

    public Customer Customer { get; set; }

    public RedsysPendingAttempt PendingAttempt { get; set; }
}
