using System.Security.Cryptography;
using System.Text;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

/// <summary>
/// Computes a short, deterministic fingerprint of the cart inputs (items with their
/// attributes, quantities, customer-entered prices and rental dates, the checkout
/// attributes, shipping/pickup selection, addresses, coupon codes, reward-point usage),
/// bound to the order total and currency. Used to detect a cart that changed between
/// the start and the end of a payment.
/// This is a tamper-detection tag, not a cryptographic commitment.
/// </summary>
public static class RedsysCartFingerprint
{
    /// <summary>
    /// A value-only cart line. Callers extract these fields from the domain Product /
    /// ShoppingCartItem at the call site so this helper needs no catalog types.
    /// </summary>
    public sealed class Item
    {
        public Item(
            int productId,
            string attributesXml,
            int quantity,
            decimal customerEnteredPrice,
            DateTime? rentalStart,
            DateTime? rentalEnd)
        {
            ProductId = productId;
            AttributesXml = attributesXml;
            Quantity = quantity;
            CustomerEnteredPrice = customerEnteredPrice;
            RentalStart = rentalStart;
            RentalEnd = rentalEnd;
        }

        public int ProductId { get; }

        public string AttributesXml { get; }

        public int Quantity { get; }

        public decimal CustomerEnteredPrice { get; }

        public DateTime? RentalStart { get; }

        public DateTime? RentalEnd { get; }
    }

    /// <summary>
    /// Deterministic while the cart is stable and independent of cart line order.
    /// Callers pass null for <paramref name="shippingKey"/>/<paramref name="pickupKey"/>
    /// when not applicable. Address ids are written as the bare id string (empty when absent).
    /// </summary>
    public static string Compute(
        IEnumerable<Item> items,
        string checkoutAttributesXml,
        string shippingKey,
        string pickupKey,
        int? billingAddressId,
        int? shippingAddressId,
        string couponCodes,
        bool useRewardPoints,
        decimal orderTotal,
        string currencyCode)
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;

        var lines = (items ?? Enumerable.Empty<Item>())
            .Where(i => i is not null)
            .OrderBy(i => i.ProductId)
            .ThenBy(i => i.AttributesXml ?? "", StringComparer.Ordinal)
            .ThenBy(i => i.Quantity)
            .ThenBy(i => i.CustomerEnteredPrice)
            .ThenBy(i => i.RentalStart ?? DateTime.MinValue)
            .ThenBy(i => i.RentalEnd ?? DateTime.MinValue)
            .Select(i =>
            {
                ReadOnlySpan<string> parts =
                [
                    i.ProductId.ToString(culture),
                    i.AttributesXml ?? "",
                    i.Quantity.ToString(culture),
                    i.CustomerEnteredPrice.ToString("G29", culture),
                    i.RentalStart?.ToString("O", culture) ?? "",
                    i.RentalEnd?.ToString("O", culture) ?? ""
                ];

                return string.Join(
                    "\u001e",
                    parts);
            });

        var sb = new StringBuilder();
        sb.Append(string.Join('\u001f', lines));
        sb.Append('\n').Append(checkoutAttributesXml ?? "");
        sb.Append('\n').Append(shippingKey ?? "");
        sb.Append('\n').Append(pickupKey ?? "");
        sb.Append('\n').Append(billingAddressId?.ToString(culture) ?? "");
        sb.Append('\n').Append(shippingAddressId?.ToString(culture) ?? "");
        sb.Append('\n').Append(couponCodes ?? "");
        sb.Append('\n').Append(useRewardPoints ? "reward-points" : "no-reward-points");
        // Bind the order total the shopper was shown.
        sb.Append('\n').Append(orderTotal.ToString("G29", culture));
        // And the currency those digits are written in.
        sb.Append('\n').Append((currencyCode ?? "").Trim().ToUpperInvariant());

        // First 8 bytes of the hash as hex.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())), 0, 8).ToUpperInvariant();
    }
}
