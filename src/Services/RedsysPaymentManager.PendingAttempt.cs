using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

/// <summary>
/// Implementation of IRedsysPaymentManager
/// </summary>
public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    /// <summary>
    /// Stores a pending attempt as the newest one, replacing any attempt with the same OrderNumber
    /// and dropping attempts outside the retention window or beyond the maximum count.
    /// </summary>
    private async Task SavePendingAttemptAsync(Customer customer, int storeId, RedsysPendingAttempt attempt)
    {
        using var @lock = await RedsysOrderLock.LockAsync(customer.CustomerGuid, 30000);
        InvalidateAttributeCache(customer.Id, "before pending creation");

        var pending = await FindPendingPaymentByStoreAsync(customer, storeId);

        pending.Attempts.RemoveAll(x => string.Equals(x.OrderNumber, attempt.OrderNumber, StringComparison.Ordinal));
        pending.Attempts.Insert(0, attempt);

        var retention = DateTime.UtcNow.AddDays(-RedsysDefaults.PendingAttemptRetentionDays);
        pending.Attempts = pending.Attempts
            .Where(x => x.CreatedOnUtc >= retention)
            .Take(RedsysDefaults.PendingAttemptsMax)
            .ToList();

        await StorePendingPaymentAsync(customer, storeId, pending);
    }

    /// <summary>
    /// Calculates the snapshot/fingerprint of the current cart.
    /// IMPORTANT: includes the currency/amount and the *customer-specific* attributes:
    /// shipping/pickup method, billing/shipping address, discount coupons,
    /// gift cards, reward points and checkout attributes.
    /// Anything that can change the *charged* amount for this customer must be captured here,
    /// otherwise a checkout with the same cart but different conditions would incorrectly match
    /// a previous pending request.
    /// </summary>
    private async Task<string> GetFingerprintAsync(
        Customer customer, int storeId,
        IList<ShoppingCartItem> cart,
        decimal orderTotal, string currencyCode)
    {
        var checkoutAttrs = await genericAttributeService.GetAttributeAsync<string?>(customer, NopCustomerDefaults.CheckoutAttributes, storeId);
        var shippingOption = await genericAttributeService.GetAttributeAsync<ShippingOption?>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId);
        var pickupPoint = await genericAttributeService.GetAttributeAsync<PickupPoint?>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, storeId);

        var couponCodes =
            await genericAttributeService.GetAttributeAsync<string?>(customer, NopCustomerDefaults.DiscountCouponCodeAttribute)
            + "|"
            + await genericAttributeService.GetAttributeAsync<string?>(customer, NopCustomerDefaults.GiftCardCouponCodesAttribute);

        var useRewards = await genericAttributeService.GetAttributeAsync<bool>(customer, NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, storeId);

        return RedsysCartFingerprint.Compute(
            items: cart.Select(sci => new RedsysCartFingerprint.Item(
                sci.ProductId, sci.AttributesXml, sci.Quantity, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc)),
            checkoutAttributesXml: checkoutAttrs,
            shippingKey: shippingOption == null ? "" : shippingOption.Name + "|" + shippingOption.ShippingRateComputationMethodSystemName,
            pickupKey: pickupPoint == null ? "" : pickupPoint.Id + "|" + pickupPoint.ProviderSystemName,
            billingAddressId: customer.BillingAddressId,
            shippingAddressId: customer.ShippingAddressId,
            couponCodes: couponCodes,
            useRewardPoints: useRewards,
            orderTotal: orderTotal,
            currencyCode: currencyCode);
    }
}
