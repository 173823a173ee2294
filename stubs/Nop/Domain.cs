// Stand-in for the nopCommerce host (Nop.Core.Domain): the entities and settings the plug-in and the example host use.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Catalog
{
    public class Product : BaseEntity
    {
        public string Name { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Published starts true here, whereas nopCommerce's Product has no initializer, so it
        /// starts false.
        /// </summary>
        public bool Published { get; set; } = true;
        public bool IsShipEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string Email { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }

    public class CommonSettings : ISettings
    {
        public bool PopupForTermsOfServiceLinks { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
        public string Email { get; set; }
        public int? LanguageId { get; set; }
        public int? CurrencyId { get; set; }
        public int? BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public static string CheckoutAttributes => "CheckoutAttributes";
        public static string DiscountCouponCodeAttribute => "DiscountCouponCode";
        public static string GiftCardCouponCodesAttribute => "GiftCardCouponCodes";
        public static string SelectedPaymentMethodAttribute => "SelectedPaymentMethod";
        public static string SelectedPickupPointAttribute => "SelectedPickupPoint";
        public static string SelectedShippingOptionAttribute => "SelectedShippingOption";
        public static string UseRewardPointsDuringCheckoutAttribute => "UseRewardPointsDuringCheckout";
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        /// <summary>
        /// Rate, Published and RoundingDecimals start at 1, true and 2 here, whereas nopCommerce's
        /// Currency has no initializers, so they start at 0, false and 0.
        /// </summary>
        public decimal Rate { get; set; } = 1;
        public bool Published { get; set; } = true;
        public bool Deleted { get; set; }
        public bool RoundOrderTotalsEnabled { get; set; }
        public int RoundingDecimals { get; set; } = 2;
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        /// <summary>
        /// Published starts true here, whereas it starts false in nopCommerce's Language.
        /// </summary>
        public bool Published { get; set; } = true;
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public class Log : BaseEntity
    {
        public string LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    /// <summary>
    /// This stub lacks nopCommerce's Complete = 30 status.
    /// </summary>
    public enum OrderStatus
    {
        Pending = 10,
        Processing = 20,
        Cancelled = 40
    }

    /// <summary>
    /// This stub lacks nopCommerce's Wishlist = 2 type.
    /// </summary>
    public enum ShoppingCartType
    {
        ShoppingCart = 1
    }

    public class Order : BaseEntity
    {
        public Guid OrderGuid { get; set; }
        public string CustomOrderNumber { get; set; }
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public int CustomerLanguageId { get; set; }
        public string CustomerCurrencyCode { get; set; }
        /// <summary>
        /// CurrencyRate starts at 1 here, whereas it starts at 0 in nopCommerce's Order.
        /// </summary>
        public decimal CurrencyRate { get; set; } = 1;
        public string CustomerIp { get; set; }
        public decimal OrderTotal { get; set; }
        public decimal RefundedAmount { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public Nop.Core.Domain.Payments.PaymentStatus PaymentStatus { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public string AuthorizationTransactionId { get; set; }
        public string AuthorizationTransactionCode { get; set; }
        public string AuthorizationTransactionResult { get; set; }
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public string CustomValuesXml { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime? PaidDateUtc { get; set; }
        public bool Deleted { get; set; }
    }

    public class OrderNote : BaseEntity
    {
        public int OrderId { get; set; }
        public string Note { get; set; }
        public bool DisplayToCustomer { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int CustomerId { get; set; }
        public int StoreId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public string AttributesXml { get; set; }
        public decimal CustomerEnteredPrice { get; set; }
        public DateTime? RentalStartDateUtc { get; set; }
        public DateTime? RentalEndDateUtc { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
    }

    public class OrderSettings : ISettings
    {
        public bool AnonymousCheckoutAllowed { get; set; }
        public bool TermsOfServiceOnOrderConfirmPage { get; set; }
        public decimal MinOrderSubtotalAmount { get; set; }
        public decimal MinOrderTotalAmount { get; set; }
    }

    public class ShoppingCartSettings : ISettings
    {
        public bool RoundPricesDuringCalculation { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    public enum PaymentStatus
    {
        Pending = 10,
        Authorized = 20,
        Paid = 30,
        PartiallyRefunded = 35,
        Refunded = 40,
        Voided = 50
    }

    public class PaymentSettings : ISettings
    {
        public List<string> ActivePaymentMethodSystemNames { get; set; } = new();
        public bool SkipPaymentInfoStepForRedirectionPaymentMethods { get; set; }
    }
}

namespace Nop.Core.Domain.Shipping
{
    public class ShippingOption
    {
        public string Name { get; set; }
        public string ShippingRateComputationMethodSystemName { get; set; }
    }

    public class PickupPoint
    {
        public string Id { get; set; }
        public string ProviderSystemName { get; set; }
    }

    public class ShippingSettings : ISettings
    {
        public bool AllowPickupInStore { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
