using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.RedsysPayment
{
    /// <summary>
    /// Represents the Redsys Payment settings
    /// </summary>
    public class RedsysPaymentSettings : ISettings
    {
        /// <summary>
        /// Gets or sets a value indicating whether to use a sandbox
        /// </summary>
        public bool UseSandbox { get; set; }

        /// <summary>
        /// Gets or sets the merchant code
        /// </summary>
        public string MerchantCode { get; set; }

        /// <summary>
        /// Gets or sets the terminal
        /// </summary>
        public string Terminal { get; set; }

        /// <summary>
        /// Gets or sets the secret key
        /// </summary>
        public string SecretKey { get; set; }

        /// <summary>
        /// Gets or sets signature version
        /// </summary>
        public RedsysSignatureVersion SignatureVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to enable card payments
        /// </summary>
        public bool EnableCard { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to enable Bizum payments
        /// </summary>
        public bool EnableBizum { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show all payment methods available in the terminal configuration on Redsys
        /// </summary>
        public bool ShowAllTerminalMethods { get; set; }

        /// <summary>
        /// Gets or sets the maximum amount allowed for Bizum payments
        /// </summary>
        public decimal BizumMaxAmount { get; set; }

        /// <summary>
        /// Gets or sets the transaction mode
        /// </summary>
        public TransactMode TransactMode { get; set; }

        /// <summary>
        /// Gets or sets the create order mode
        /// </summary>
        public CreateOrderMode CreateOrderMode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether refund automatically if the order cannot be saved after redirecting to Redsys
        /// </summary>
        public bool RefundWhenOrderFails { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the payment plugin allows currencies different from Euro
        /// </summary>
        public bool SupportMultiCurrency { get; set; }

        /// <summary>
        /// Gets or sets a system description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets a text to display to the user when they are about to be redirected to Redsys
        /// </summary>
        public string RedirectionTip { get; set; }

        /// <summary>
        /// Gets or sets additional fee
        /// </summary>
        public decimal AdditionalFee { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether "additional fee" is specified in percentage (true) or fixed value (false)
        /// </summary>
        public bool AdditionalFeePercentage { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show additional debug messages to admin customers
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Gets or sets a terminal serial number (XXXXXX)
        /// </summary>
        public string SerialNumber { get; set; }
    }
}
