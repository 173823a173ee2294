/*
 * Creates the order for a paid pending attempt, or reuses it if it already exists, and then
 * completes the payment on it. Two locks guard the creation: a lock on the order GUID around the
 * whole check, and a named lock from the shop's locker around the actual placement. A caller that
 * cannot take the named lock waits for another worker to create the order instead of placing it
 * twice.
 */
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    private async Task<(Order? Order, IList<string> Warnings)> PlaceRedsysOrderAsync(
        Customer customer,
        RedsysPendingAttempt attempt,
        RedsysResult result)
    {
        var warnings = new List<string>();
        Order? order;
        using (await RedsysOrderLock.LockAsync(attempt.OrderGuid, 30000))
        {
            order = await orderService.GetOrderByGuidAsync(attempt.OrderGuid);
            if (order == null)
            {
                Order? placed = null;

                // True only when this call ran the placement itself. In that case the placed
                // order, possibly null, and its warnings are returned directly, without
                // ProcessSuccessAsync here.
                var created = await locker.PerformActionWithLockAsync(
                    string.Format(RedsysDefaults.CreateOrderLockKey, attempt.OrderGuid),
                    TimeSpan.FromSeconds(RedsysDefaults.CreateOrderLockSeconds),
                    async ()
                        => placed = await ProcessPaymentPushNotificationAsync(
                            customer,
                            attempt,
                            result,
                            warnings));

                if (created)
                    return (placed, warnings);

                // Polls until the order appears or the retries run out. The total wait is retries
                // times delay, for example 10 × 500 ms is 5 seconds, which is the figure reported
                // in the warning below.
                for (var i = 0; i < RedsysDefaults.CreateOrderWaitRetries && order == null; i++)
                {
                    await Task.Delay(RedsysDefaults.CreateOrderWaitDelayMs);
                    order = await orderService.GetOrderByGuidAsync(attempt.OrderGuid);
                }

                if (order == null)
                {
                    warnings.Add(await GetResourceStringAsync(RedsysResources.TransactionAuthorizedButOrderNotCreated));
                    await logger.WarningAsync(
                        $"Redsys authorized a transaction for order {attempt.OrderNumber} / {attempt.OrderGuid}, but NopCommerce did not create the order within {RedsysDefaults.CreateOrderWaitRetries * RedsysDefaults.CreateOrderWaitDelayMs / 1000} seconds.");
                    return (null, warnings);
                }
            }
        }

        // Reached for an order that already existed or that another worker created during the
        // wait.
        await ProcessSuccessAsync(order, customer, attempt, true);
        return (order, warnings);
    }
}
