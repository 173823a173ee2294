using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    #region Implementation
    
    #region Methods

    /// <summary>
    /// Processes a Redsys payment result for a pending attempt.
    /// </summary>
    /// <param name="customer">Customer.</param>
    /// <param name="attempt">Pending attempt.</param>
    /// <param name="result">Redsys payment result.</param>
    /// <param name="warnings">Warnings.</param>
    /// <returns>A task that represents the asynchronous operation <see cref="Task{Order}"/></returns>
    public virtual async Task<Order?> ProcessPaymentPushNotificationAsync(Customer? customer, RedsysPendingAttempt attempt, RedsysResult result, IList<string> warnings)
    {
        var order = await orderService.GetOrderByGuidAsync(attempt.OrderGuid);

        if (order is not null)
        {
            // The order already exists.

            await ProcessSuccessAsync(order, customer, attempt, false);

            return order;
        }

        // Update pending attempt.

        var pendingAttempt = (await FindPendingAttemptAsync(customer, attempt.OrderNumber)) ?? attempt;

        if (pendingAttempt.State == RedsysDefaults.PendingPaymentState)
        {
            warnings.Add(await GetResourceStringAsync(pendingAttempt.Note?.StartsWith("(RT", StringComparison.Ordinal) ?? false
                        ? "Plugins.Payments.RedsysPayment.IPNHandler.ProcessNotification.DuplicatedRT"
                        : "Plugins.Payments.RedsysPayment.IPNHandler.ProcessNotification.Duplicated"));

            return null;
        }

        // Update pending attempt and place order in case everything is ok.

        Order? confirmedOrder = null;

        try
        {
            confirmedOrder = await ResolveOrderAsync(customer, warnings, pendingAttempt, result);
        }
        catch (Exception exc)
        {
            await logger.ErrorAsync($"Unable to find order for attempt {pendingAttempt.OrderNumber}. Error: {exc.Message}", exc);

            warnings.Add(string.Format(await GetResourceStringAsync("Plugins.Payments.RedsysPayment.IPNHandler.ProcessNotification.ConfirmIssue1"), exc.InnerException != null ? exc.InnerException.Message : exc.Message));
        }

        // Return confirmed order in case confirmation does not launch any errors. In case confirmation launches an
        // error, we ensure to process the existing order, to avoid processing the attempt again.

        if (confirmedOrder is not null)
            return confirmedOrder;

        order = await orderService.GetOrderByGuidAsync(attempt.OrderGuid);

        if (order is not null)
        {
            await logger.ErrorAsync($"Unable to confirm order for ID {order.Id} (\"{pendingAttempt.OrderNumber}\"). Warnings: {string.Join(", ", warnings)}.");

            warnings.Clear();

            try
            {
                await EnsureOrderPaymentMethodPersistedAsync(order);

                await ProcessSuccessAsync(order, customer, pendingAttempt, false);
            }
            catch (Exception exc)
            {
                await logger.ErrorAsync($"Could not update order for attempt {order.Id}. Error: {exc.Message}", exc);
            }

            return order;
        }

        await RefundLateCompletedAuthorizationAsync(pendingAttempt, result, customer, warnings);
        return null;
    }

    /// <summary>
    /// Check for a pending attempt given an order number.
    /// </summary>
    /// <param name="customer">Customer.</param>
    /// <param name="orderNumber">Order number.</param>
    /// <returns>A task that represents the asynchronous operation <see cref="Task{RedsysPendingAttempt}"/></returns>
    protected virtual async Task<RedsysPendingAttempt?> FindPendingAttemptAsync(Customer? customer, string orderNumber)
    {
        if (customer is null || string.IsNullOrWhiteSpace(orderNumber))
            return null;

        orderNumber = orderNumber.Trim();

        InvalidateAttributeCache(customer.Id, "PendingPayment");

        foreach (var pending in await ListCustomerPendingPaymentsAsync(customer))
        {
            if (pending.PendingPayment.Attempts.FirstOrDefault(a => a.OrderNumber == orderNumber) is RedsysPendingAttempt attempt)
                return attempt;
        }

        return null;
    }

    /// <summary>
    /// Check for pending payments for the customer.
    /// </summary>
    /// <param name="customer">Customer.</param>
    /// <returns>A task that represents the asynchronous operation <see cref="Task{IList}"/></returns>
    protected virtual async Task<IList<(int StoreId, RedsysPendingPayment PendingPayment)>> ListCustomerPendingPaymentsAsync(Customer? customer)
    {
        var result = new List<(int StoreId, RedsysPendingPayment PendingPayment)>();

        if (customer is not null)
        {
            var attrs = (await genericAttributeService.GetAttributesForEntityAsync(customer.Id, RedsysDefaults.CustomerAttributeNamespace))
                            .Where(a => string.Equals(a.Key, RedsysDefaults.PendingPaymentAttribute, StringComparison.InvariantCultureIgnoreCase)).ToList();

            foreach (var attr in attrs)
                result.Add((attr.StoreId, await LoadPendingPaymentAsync(attr.Value, customer.Id, attr.StoreId)));
        }

        return result;
    }

    #endregion

    #endregion
}
