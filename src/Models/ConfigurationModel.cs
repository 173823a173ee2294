/*
 * Carries the payment plugin's settings between the admin configuration form and the code that
 * loads and saves them, as a view model built on the framework's base model. Most settings come as
 * a value plus a bool ending in _OverrideForStore, and ActiveStoreScopeConfiguration holds the
 * store scope those flags belong to. Each of three int settings has a SelectList with the dropdown
 * options, while the int holds the chosen value. Text that varies by language is kept in Locales,
 * one ConfigurationLocalizedModel per language.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.RedsysPayment.Models
{
    /// <summary>
    /// A record, but every property has a public setter, so instances are filled and changed in
    /// place rather than copied with new values.
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
    {
        public ConfigurationModel()
        {
            // Starts Locales as an empty list so code that adds per-language entries or loops over
            // them does not meet null on a freshly built model.
            Locales = new List<ConfigurationLocalizedModel>();
        }

        /// <summary>
        /// The store scope the form is editing; the _OverrideForStore flags only mean something
        /// together with this value.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        //sandbox (production or test mode)
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.UseSandbox")]
        public bool UseSandbox { get; set; }
        /// <summary>
        /// Each _OverrideForStore flag sits beside the setting it marks, and the pair share a name
        /// prefix, so renaming a setting means renaming its flag as well.
        /// </summary>
        public bool UseSandbox_OverrideForStore { get; set; }

        /// <summary>
        /// No display attribute and no override flag, unlike its neighbours, so it has no resource
        /// label or per-store flag of its own.
        /// </summary>
        public string ApiMode { get; set; }

        //Merchant code
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.MerchantCode")]
        public string MerchantCode { get; set; }
        public bool MerchantCode_OverrideForStore { get; set; }

        //Terminal
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.Terminal")]
        public string Terminal { get; set; }
        public bool Terminal_OverrideForStore { get; set; }

        //Secret Key
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.SecretKey")]
        public string SecretKey { get; set; }
        public bool SecretKey_OverrideForStore { get; set; }

        //Signature Version Type
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.SignatureVersion")]
        public int SignatureVersionId { get; set; }
        public bool SignatureVersionId_OverrideForStore { get; set; }
        /// <summary>
        /// Option list for the signature version dropdown; the chosen option is held in
        /// SignatureVersionId, not in this list.
        /// </summary>
        public SelectList SignatureVersionValues { get; set; }

        //Enable Card
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.EnableCard")]
        public bool EnableCard { get; set; }
        public bool EnableCard_OverrideForStore { get; set; }

        //Enable Bizum
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.EnableBizum")]
        public bool EnableBizum { get; set; }
        public bool EnableBizum_OverrideForStore { get; set; }

        //Bizum Image URL
        public string BizumImageUrl { get; set; }

        //Show all Redsys terminal methods
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.ShowAllTerminalMethods")]
        public bool ShowAllTerminalMethods { get; set; }
        public bool ShowAllTerminalMethods_OverrideForStore { get; set; }

        // Bizum max amount
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.BizumMaxAmount")]
        public decimal BizumMaxAmount { get; set; }
        public bool BizumMaxAmount_OverrideForStore { get; set; }

        //Order creation mode
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }
        public bool CreateOrderModeId_OverrideForStore { get; set; }
        /// <summary>
        /// Options for CreateOrderModeId, filled separately from the int value; the list and the
        /// selected id must use the same option values.
        /// </summary>
        public SelectList CreateOrderModeValues { get; set; }

        //Refund when order fails
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.RefundWhenOrderFails")]
        public bool RefundWhenOrderFails { get; set; }
        public bool RefundWhenOrderFails_OverrideForStore { get; set; }

        //Transaction Type
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.TransactMode")]
        public int TransactModeId { get; set; }
        public bool TransactModeId_OverrideForStore { get; set; }
        /// <summary>
        /// Options for TransactModeId, paired with it in the same way as the other two SelectList
        /// properties.
        /// </summary>
        public SelectList TransactModeValues { get; set; }

        /// <summary>
        /// This setting has no short label comment above it, but it follows the same
        /// value-plus-override pattern as the rest.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        //Description
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.Description")]
        public string Description { get; set; }
        public bool Description_OverrideForStore { get; set; }

        //Redirection Tip
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.RedirectionTip")]
        public string RedirectionTip { get; set; }
        public bool RedirectionTip_OverrideForStore { get; set; }

        //Additional fee
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        /// <summary>
        /// A bool, not an amount: AdditionalFee holds the figure, and this flag is a separate yes
        /// or no setting.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        //Notification URL
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.NotificationUrl")]
        public string NotificationUrl { get; set; }

        /// <summary>
        /// The lowercase name matches the resource key exactly, and the label is found by that key
        /// string, so changing the casing of one means changing the other.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        //Store URL
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.StoreUrl")]
        public string StoreUrl { get; set; }

        //Serial Number
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.SerialNumber")]
        public string SerialNumber { get; set; }
        /// <summary>
        /// NotificationUrl, StoreUrl, SerialNumber, LicenseStatus and TrialPeriodEnd carry no
        /// override flag, so the form has no per-store flag for them.
        /// </summary>
        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// Held as a string, so the form shows whatever text it is given without date formatting.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        //Locales
        public IList<ConfigurationLocalizedModel> Locales { get; set; }

        /// <summary>
        /// One entry per language, holding only the localized redirection tip.
        /// </summary>
        public class ConfigurationLocalizedModel : ILocalizedLocaleModel
        {
            /// <summary>
            /// Tells which language this entry's RedirectionTip belongs to.
            /// </summary>
            public int LanguageId { get; set; }

            /// <summary>
            /// Uses the same resource key as the top-level RedirectionTip, so the default field and
            /// each language's field show the same label.
            /// </summary>
            [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.RedsysPayment.RedirectionTip")]
            public string RedirectionTip { get; set; }
        }
    }
}
