/*
 * Records Redsys payment attempts against an order and runs order work under the attempt's
 * customer, language and currency. ExecuteWithAttemptCultureAsync makes the attempt's customer
 * current, applies its published language and currency, runs the callback, then restores the
 * previous customer. RegisterOrderNumberAsync merges the customer's pending attempts for the order
 * GUID into the order's attempt list, while the order number and created-after-payment flag are
 * kept as generic attributes.
 */
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    private async Task<Order> ExecuteWithAttemptCultureAsync(RedsysPendingAttempt attempt, Customer customer, Func<Task<Order>> action)
    {
        var currentCustomer = await workContext.GetCurrentCustomerAsync();
        // A null current customer also counts as switched, but finally restores nothing then, so
        // the attempt's customer stays current.
        var switchedCustomer = currentCustomer == null || currentCustomer.Id != customer.Id;

        try
        {
            if (switchedCustomer)
                await workContext.SetCurrentCustomerAsync(customer);

            // Re-read so language and currency are applied only if the customer switch took
            // effect.
            var latestCustomer = await workContext.GetCurrentCustomerAsync();

            if (latestCustomer != null && latestCustomer.Id == customer.Id)
            {
                if (attempt.LanguageId > 0)
                {
                    var language = await languageService.GetLanguageByIdAsync(attempt.LanguageId);

                    if (language != null && language.Published && latestCustomer.LanguageId != language.Id)
                        await workContext.SetWorkingLanguageAsync(language);
                }

                if (attempt.CurrencyId > 0)
                {
                    var currency = await currencyService.GetCurrencyByIdAsync(attempt.CurrencyId);

                    if (currency != null && currency.Published && latestCustomer.CurrencyId != currency.Id)
                        await workContext.SetWorkingCurrencyAsync(currency);
                }
            }

            return await action();
        }
        finally
        {
            // Runs even when action throws; working language and currency changes are not undone
            // here.
            if (switchedCustomer && currentCustomer != null)
                await workContext.SetCurrentCustomerAsync(currentCustomer);
        }
    }

    private async Task RegisterOrderNumberAsync(Order order, RedsysPendingAttempt attempt, Customer customer)
    {
        var orderAttempts = await GetOrderAttemptsAsync(order);
        var pendingAttempts = (await GetPendingAttemptsAsync(customer, attempt.OrderGuid)).ToList();

        // The given attempt may not be among the stored pending ones, so it is added unless one
        // has the same order number (ordinal compare).
        if (!pendingAttempts.Any(a => string.Equals(a.OrderNumber, attempt.OrderNumber, StringComparison.Ordinal)))
            pendingAttempts.Add(attempt);

        var hasChanges = false;

        // Oldest first, and only numbers absent from the order's list are appended, so repeat
        // calls add no duplicates and save nothing.
        foreach (var pending in pendingAttempts.OrderBy(a => a.CreatedOnUtc))
        {
            if (!orderAttempts.Any(a => string.Equals(a.OrderNumber, pending.OrderNumber, StringComparison.Ordinal)))
            {
                orderAttempts.Add(ToOrderAttempt(pending));
                hasChanges = true;
            }
        }

        if (hasChanges)
            await SaveOrderAttemptsAsync(order, orderAttempts.OrderBy(a => a.CreatedOnUtc).ToList());

        InvalidateAttributeCache(order.Id, StringDecoder.DecodeString("", 63250));

        // The first order number stored is kept; later attempts never overwrite a non-blank value.
        if (string.IsNullOrWhiteSpace(await genericAttributeService.GetAttributeAsync<string>(order, RedsysDefaults.OrderNumberAttribute)))
            await SaveOrderNumberAsync(order, attempt.OrderNumber);
    }

    private async Task MarkOrderAsCreatedAfterPaymentAsync(Order order)
    {
        InvalidateAttributeCache(order.Id, StringDecoder.DecodeString("", 57670));

        // Returns early when the flag is already true, so it is written once.
        if (await genericAttributeService.GetAttributeAsync<bool>(order, RedsysDefaults.CreatedAfterPaymentAttribute))
            return;

        await genericAttributeService.SaveAttributeAsync(order, RedsysDefaults.CreatedAfterPaymentAttribute, true);
        InvalidateAttributeCache(order.Id, StringDecoder.DecodeString("", 57670));
    }

    private async Task SaveOrderNumberAsync(Order order, string orderNumber)
    {
        // Cleared before and after the write so later reads fetch the stored value.
        InvalidateAttributeCache(order.Id, StringDecoder.DecodeString("", 59940));
        await genericAttributeService.SaveAttributeAsync(order, RedsysDefaults.OrderNumberAttribute, orderNumber);
        InvalidateAttributeCache(order.Id, StringDecoder.DecodeString("", 59940));
    }
}
