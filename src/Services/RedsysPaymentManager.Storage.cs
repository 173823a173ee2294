/*
 * Persists the plug-in's Redsys state as generic attributes: the attempts list on an order and the
 * pending payment record per customer and store. It also writes the payment method name into the
 * order's custom values XML. It converts order amounts into the currency sent to Redsys. Under a
 * per-customer lock, it applies in-place updates to a customer's pending attempts and saves each
 * touched store's record through StorePendingPaymentAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services
{
    public partial class RedsysPaymentManager : IRedsysPaymentManager
    {
        private async Task SaveOrderAttemptsAsync(Order order, IList<RedsysOrderAttempt> attempts)
        {
            // Null attempts and attempts without an order number are never saved.
            attempts = attempts
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.OrderNumber))
                .ToList();

            // Only the newest attempts are kept: if the cap were 10 and there were 13 attempts,
            // the first 3 would be skipped and the last 10 stored.
            if (attempts.Count > RedsysDefaults.OrderAttemptsMax)
                attempts = attempts.Skip(attempts.Count - RedsysDefaults.OrderAttemptsMax).ToList();

            // The order's attribute cache is cleared both before and after the save so no reader
            // keeps the old list.
            InvalidateAttributeCache(order.Id, "");

            await genericAttributeService.SaveAttributeAsync(
                order,
                RedsysDefaults.AttemptsAttribute,
                JsonConvert.SerializeObject(attempts));

            InvalidateAttributeCache(order.Id, "");
        }

        private async Task StorePendingPaymentAsync(Customer customer, int storeId, RedsysPendingPayment record)
        {
            if (customer == null)
                return;

            // A missing record or an empty attempts list is saved as null, which nopCommerce's
            // generic attribute service treats as removing the attribute for that store.
            var json = record?.Attempts == null || !record.Attempts.Any()
                ? null
                : JsonConvert.SerializeObject(record);

            await genericAttributeService.SaveAttributeAsync(
                customer,
                RedsysDefaults.PendingPaymentAttribute,
                json,
                storeId);

            InvalidateAttributeCache(customer.Id, "");
        }

        private async Task EnsureOrderPaymentMethodPersistedAsync(Order order, string method = null)
        {
            if (string.IsNullOrWhiteSpace(method))
                return;

            // The order is reloaded so the custom values merged here are the stored ones, not the
            // caller's copy.
            var fresh = await orderService.GetOrderByIdAsync(order.Id);

            var orderCustomValues = new CustomValues();
            orderCustomValues.FillByXml(fresh.CustomValuesXml, false);

            // The key is the localized payment-method label, with a fixed name as fallback when
            // the resource is empty.
            var key = await GetResourceStringAsync("Order.PaymentMethodSystemName");
            if (string.IsNullOrWhiteSpace(key))
                key = "PaymentMethodSystemName";

            // When the stored value already matches by ordinal comparison, nothing is written.
            if (orderCustomValues.TryGetValue(key, out var existing)
                && string.Equals(existing.Value, method, StringComparison.Ordinal))
            {
                // Already set; do not update fields we don't need to touch.
                return;
            }

            // Remove followed by Add replaces any earlier value under the same key.
            orderCustomValues.Remove(key);
            orderCustomValues.Add(new CustomValue(
                key,
                method,
                (CustomValueDisplayLocation)2,
                true,
                null));

            fresh.CustomValuesXml = orderCustomValues.SerializeToXml();
            await orderService.UpdateOrderAsync(fresh);
        }

        private async Task<string> GetResourceStringAsync(string key)
        {
            return await localizationService.GetResourceAsync("" + key);
        }

        private async Task<(decimal amount, string currencyCode)> ConvertOrderAmountAsync(
            decimal amount,
            Order order,
            RedsysPaymentSettings settings,
            string paymentCurrencyCode,
            bool roundAsCharged)
        {
            var primaryCurrency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);

            if (!string.IsNullOrWhiteSpace(paymentCurrencyCode))
            {
                var currencyCode = paymentCurrencyCode.Trim().ToUpperInvariant();

                // A payment currency equal to the primary store currency is converted directly
                // from the primary currency.
                if (string.Equals(currencyCode, primaryCurrency?.CurrencyCode, StringComparison.OrdinalIgnoreCase))
                    return (await ConvertAmountAsync(amount, primaryCurrency, currencyCode, roundAsCharged), currencyCode);

                // For the customer's currency, the rate snapshotted on the order is used: 20.00 in
                // the primary currency with CurrencyRate 1.5 becomes 30.00 before
                // ConvertAmountAsync.
                if (order.CurrencyRate > decimal.Zero
                    && string.Equals(currencyCode, order.CustomerCurrencyCode, StringComparison.OrdinalIgnoreCase))
                {
                    // Convert using the order snapshot (this avoids “different rates” issues)
                    var convertedAmount = amount * order.CurrencyRate;
                    var paymentCurrency = await currencyService.GetCurrencyByCodeAsync(currencyCode);

                    return (await ConvertAmountAsync(convertedAmount, paymentCurrency, currencyCode, roundAsCharged), currencyCode);
                }
            }

            // In every other case, including when no payment currency is given, the amount comes
            // from the order's own currency. It is rounded for that currency's code, and the code
            // is returned uppercased.
            var (orderAmount, orderCurrency) = await GetCurrencyAmountFromOrderAsync(amount, order, settings.SupportMultiCurrency);

            return (RedsysCurrencyHelper.RoundAmount(orderAmount, orderCurrency.CurrencyCode), orderCurrency.CurrencyCode.ToUpperInvariant());
        }

        public async Task UpdatePendingAttemptsAsync(
        Customer customer,
        Func<RedsysPendingAttempt, bool> predicate,
        Action<RedsysPendingAttempt> update)
        {
            // All updates for one customer run under a lock keyed by the customer GUID, so
            // concurrent calls cannot interleave their read-modify-write of the pending records.
            using (await RedsysOrderLock.LockAsync(customer.CustomerGuid, 30000))
            {
                InvalidateAttributeCache(customer.Id, "");
                var items = await ListCustomerPendingPaymentsAsync(customer);

                // Each store has its own pending record. Only stores where the predicate matched
                // are saved again, holding the attempts that update changed in place.
                foreach (var (storeId, record) in items)
                {
                    var attempts = record.Attempts
                        .Where(predicate)
                        .ToList();

                    if (!attempts.Any())
                        continue;

                    foreach (var attempt in attempts)
                        update(attempt);

                    await StorePendingPaymentAsync(customer, storeId, record);
                }
            }
        }
    }
}
