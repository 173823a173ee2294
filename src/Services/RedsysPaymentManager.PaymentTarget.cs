/*
 * Maps the Redsys order number in a result to what it pays for: either an existing order or a
 * customer's pending attempt for an order placed after payment. The merchant data in the result is
 * tried first, since it carries the order or customer GUID directly. Every candidate must then be
 * confirmed by finding the same order number in its stored attempts. When that fails, the generic
 * attribute table is searched, first on orders and then on customers. A second helper rounds
 * amounts in the charged currency.
 */
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    #region Methods

    public async Task<RedsysPaymentTarget> GetResultPaymentTargetAsync(RedsysResult result)
    {
        var orderNumber = result?.OrderNumber?.Trim();
        if (string.IsNullOrWhiteSpace(orderNumber))
            return null;

        var merchantData = RedsysMerchantData.Parse(result.MerchantData);

        // Before-payment data carries the order GUID. A missing or deleted order, or one without
        // this attempt, falls through to the table search below.
        if (merchantData != null && !merchantData.AfterPayment)
        {
            var order = await orderService.GetOrderByGuidAsync(merchantData.OrderGuid);
            if (order is { Deleted: false })
            {
                var attempts = await GetOrderAttemptsAsync(order);
                if (attempts.Any(a => string.Equals(a.OrderNumber?.Trim(), orderNumber, StringComparison.Ordinal)))
                    return new RedsysPaymentTarget
                    {
                        StoreId = order.StoreId,
                        Order = order
                    };
            }
        }
        else if (merchantData != null)
        {
            var customer = await customerService.GetCustomerByGuidAsync(merchantData.CustomerGuid);
            var pendingAttempt = customer != null
                ? await FindPendingAttemptAsync(customer, orderNumber)
                : null;

            // After-payment data carries the customer GUID, and the attempt is looked up in that
            // customer's pending list; a miss also falls through to the table search.
            if (pendingAttempt != null)
                return new RedsysPaymentTarget
                {
                    AfterPayment = true,
                    StoreId = pendingAttempt.StoreId,
                    Customer = customer,
                    PendingAttempt = pendingAttempt
                };
        }

        var orderKeyGroup = nameof(Order);
        var orderNumberKey = RedsysDefaults.OrderNumberAttribute;
        // Quoting makes the substring searches match a whole serialized value: "123" in quotes is
        // not found inside "1234" in quotes.
        var quoted = "\"" + orderNumber + "\"";

        // Tries an exact match on the saved order number attribute first; only the first matching
        // row is examined.
        var orderAttribute = await genericAttributeRepository.Table
            .Where(a => a.KeyGroup == orderKeyGroup
                        && a.Key == orderNumberKey
                        && a.Value == orderNumber)
            .FirstOrDefaultAsync();

        if (orderAttribute == null)
        {
            var attemptsKey = RedsysDefaults.AttemptsAttribute;

            // When no order has this exact number attribute, falls back to any order whose stored
            // attempts text contains the quoted number.
            orderAttribute = await genericAttributeRepository.Table
                .Where(a => a.KeyGroup == orderKeyGroup
                            && a.Key == attemptsKey
                            && a.Value.Contains(quoted))
                .FirstOrDefaultAsync();
        }

        if (orderAttribute != null)
        {
            var foundOrder = await orderService.GetOrderByIdAsync(orderAttribute.EntityId);
            if (foundOrder is { Deleted: false })
            {
                var attempts = await GetOrderAttemptsAsync(foundOrder);
                // The text match is only a hint; the attempts are parsed again and must contain
                // the exact trimmed number.
                if (attempts.Any(a => string.Equals(a.OrderNumber?.Trim(), orderNumber, StringComparison.Ordinal)))
                    return new RedsysPaymentTarget
                    {
                        StoreId = foundOrder.StoreId,
                        Order = foundOrder
                    };
            }
        }

        var customerKeyGroup = nameof(Customer);
        var pendingKey = RedsysDefaults.PendingPaymentAttribute;

        // As a last resort, looks for a customer whose pending payment attribute contains the
        // quoted number.
        var pendingAttribute = await genericAttributeRepository.Table
            .Where(a => a.KeyGroup == customerKeyGroup
                        && a.Key == pendingKey
                        && a.Value.Contains(quoted))
            .FirstOrDefaultAsync();

        if (pendingAttribute != null)
        {
            var foundCustomer = await customerService.GetCustomerByIdAsync(pendingAttribute.EntityId);
            var foundAttempt = foundCustomer != null
                ? await FindPendingAttemptAsync(foundCustomer, orderNumber)
                : null;

            if (foundAttempt != null)
                return new RedsysPaymentTarget
                {
                    AfterPayment = true,
                    StoreId = foundAttempt.StoreId,
                    Customer = foundCustomer,
                    PendingAttempt = foundAttempt
                };
        }

        // Null means no order or pending attempt could be tied to this number.
        return null;
    }

    protected virtual async Task<decimal> GetCurrencyAmountAsync(decimal amount, bool roundAsCharged, Currency currency, string currencyCode)
    {
        // Shop price rounding applies only when requested, with a currency, and when the cart
        // settings round during calculation. The Redsys rounding to the currency's precision
        // always runs afterwards.
        if (roundAsCharged && currency != null && shoppingCartSettings.RoundPricesDuringCalculation)
            amount = await priceCalculationService.RoundPriceAsync(amount, currency);

        return RedsysCurrencyHelper.RoundAmount(amount, currencyCode);
    }

    #endregion
}
