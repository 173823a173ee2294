using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

/// <summary>
/// Redsys payment manager
/// </summary>
public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    /// <summary>
    /// Process successful request methods
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="customer">Customer</param>
    /// <param name="attempt">Pending payment attempt</param>
    /// <param name="takeLock">Whether to lock the order while it is processed</param>
    public async Task ProcessSuccessAsync(Order order, Customer customer, RedsysPendingAttempt attempt, bool takeLock)
    {
        // A null using-resource is allowed, so when takeLock is false the attempt is applied with
        // no lock. The lock is released before the pending attempts are updated.
        using (takeLock ? await RedsysOrderLock.LockAsync(order.OrderGuid, 30000) : null)
        {
            await RegisterOrderNumberAsync(order, attempt, customer);
            await MarkOrderAsCreatedAfterPaymentAsync(order);
        }

        // Runs outside the lock and marks every attempt of this customer with the same order GUID,
        // not only the one passed in.
        await UpdatePendingAttemptsAsync(customer, a => a.OrderGuid == order.OrderGuid, a => a.Completed = true);
    }
}
