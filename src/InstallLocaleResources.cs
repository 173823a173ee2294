/*
 * Holds the plug-in's English locale resources in one dictionary. It writes them to the host's
 * localization service on install and update, and deletes them on uninstall. The methods are
 * static and run outside dependency injection, so they fetch the localization service from
 * EngineContext.Current. That means the host engine must already be running when they are called.
 * Texts with {0} or {1} are format strings, and whoever looks them up fills those placeholders
 * with string.Format.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.RedsysPayment;

/// <summary>
/// The plug-in's locale resources, in English: the keys its code and views look up.
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// The keys follow several naming schemes, and no single prefix covers them all. Three keys
    /// come from constants of RedsysResources and AutomaticRefundResources. Because the initializer
    /// uses the indexer, a constant that equals a literal key elsewhere silently replaces the
    /// earlier entry and throws nothing. Placeholders must match the callers. For example,
    /// "MelveVo.Plugin.Payments.Redsys.NotPending" expects the order in {0} and its state in {1}.
    /// "Admin.MelveVo.Plugin.Payments.RedsysPayment.Description" mentions {0} as the order number
    /// for the text the admin enters.
    /// </summary>
    private static readonly Dictionary<string, string> Resources = new()
    {
        ["Plugins.Payments.RedsysPayment.PaymentMethodDescription"] = "Pay by card or Bizum through Redsys",
        ["MelveVo.RedsysPayment.CreateAfterPayment.Abandoned"] = "The payment of this checkout could not be confirmed. Please start the payment again.",
        ["MelveVo.RedsysPayment.Method.NoneAvailable"] = "No Redsys payment method is available for this cart.",
        ["MelveVo.RedsysPayment.Method.Required"] = "Please choose how to pay.",
        ["Route.Card"] = "Card",
        ["Route.Bizum"] = "Bizum",
        ["RedCorrienteRedsys.PaymentMethod.Card"] = "Card ({0})",
        ["RedCorrienteRedsys.PaymentMethod.Bizum"] = "Bizum",
        ["RedCorrienteRedsys.PaymentMethod.Default"] = "Card",
        ["RedCorrienteRedsys.KeyErrors.Auths"] = "Redsys refused the signature: check the secret key and the signature version.",
        ["RedCorrienteRedsys.KeyErrors.Service"] = "Redsys does not allow this operation for the merchant: check the terminal configuration.",
        ["Redsys.Error.OrderEmptyCart"] = "The payment was received, but the shopping cart is empty, so the order could not be created.",
        ["Redsys.Error.OrderTotalCalc"] = "The payment was received, but the order total could not be calculated.",
        ["Redsys.Error.OrderMismatch"] = "The payment was received, but the order could not be created.",
        ["Plugins.Payments.RedsysPayment.IPNHandler.ProcessNotification.Duplicated"] = "This payment has already been received, but no order could be created from it. Please contact the shop if it has not been refunded.",
        ["Plugins.Payments.RedsysPayment.IPNHandler.ProcessNotification.DuplicatedRT"] = "This payment has already been received and is being processed.",
        ["Plugins.Payments.RedsysPayment.IPNHandler.ProcessNotification.ConfirmIssue1"] = "The payment was received, but the order could not be confirmed: {0}",
        ["Plugins.Payments.RedsysPayment.Warning.PendingFinalizeManual"] = "Your payment was received; the shop will finish your order.",
        ["Plugins.Payments.RedsysPayment.Warning.PendingFinalizePostProcess"] = "Your payment was received; your order is being finished.",
        [RedsysResources.TransactionAuthorizedButOrderNotCreated] = "The payment was authorized, but the order was not created in time. Please contact the shop.",
        [AutomaticRefundResources.ReembolsoCompletado] = "The order could not be created, so your payment has been refunded.",
        [AutomaticRefundResources.ReembolsoError] = "The order could not be created and your payment was not refunded automatically. Please contact the shop.",
        ["Plugins.Payments.RedsysPayment.TestConnection"] = "Test connection",
        ["Plugins.Payments.RedsysPayment.TestConnection.UrlError"] = "The signature self-check failed ({0}): nothing can be signed.",
        ["Plugins.Payments.RedsysPayment.TestConnection.NotConfigured"] = "Enter the merchant code, terminal and secret key first.",
        ["Plugins.Payments.RedsysPayment.TestConnection.OperationError"] = "Redsys answered the test operation unexpectedly: {0} {1}",
        ["Plugins.Payments.RedsysPayment.TestConnection.OperationRefused"] = "Redsys accepted the merchant and the signature ({0}).",
        ["Plugins.Payments.RedsysPayment.TestConnection.SignatureError"] = "Redsys refused the signature: check the secret key and the signature version.",
        ["Plugins.Payments.RedsysPayment.TestConnection.MerchantError"] = "Redsys refused the merchant or terminal ({0}).",
        ["Plugins.Payments.RedsysPayment.TestConnection.QueryOk"] = "The Redsys status query answers.",
        ["Plugins.Payments.RedsysPayment.TestConnection.QueryError"] = "The Redsys status query failed: {0}",
        ["Plugins.Payments.RedsysPayment.License.Unregistered"] = "The Redsys plug-in is not registered: enter its serial number.",
        ["Plugins.Payments.RedsysPayment.License.Expired"] = "The Redsys plug-in licence has expired.",
        ["Plugins.Payments.RedsysPayment.License.BadProof"] = "The serial number of the Redsys plug-in could not be verified.",
        ["Plugins.Payments.RedsysPayment.License.BadSerialNumber"] = "The serial number of the Redsys plug-in is not valid.",
        ["Plugins.Payments.RedsysPayment.License.Development"] = "The Redsys plug-in runs with a development licence.",
        ["Plugins.Payments.RedsysPayment.License.ContactToSupport"] = "Please contact support about the Redsys plug-in licence.",
        ["Plugins.Payments.RedsysPayment.License.TrialExpired"] = "The trial period of the Redsys plug-in has expired.",
        ["ZENDATRA.REDSYS.MESSAGES.PLUGINNOTCONFIGURED"] = "The Redsys payment method is not configured.",
        ["ZENDATRA.REDSYS.MESSAGES.NOBILLINGADDRESS"] = "Please enter a billing address.",
        ["ZENDATRA.REDSYS.MESSAGES.NOMETHODS"] = "No Redsys payment method is available for this cart.",
        ["ZENDATRA.REDSYS.MESSAGES.PAYMENTERROR"] = "The payment cannot be started: {0}",
        ["ZENDATRA.REDSYS.REDIRECTIONTIP"] = "You will be redirected to Redsys to complete the payment.",
        ["MelveVo.Plugin.Payments.Redsys.Back"] = "Back",
        ["MelveVo.Plugin.Payments.Redsys.BackToOrder"] = "Back to the order",
        ["MelveVo.Plugin.Payments.Redsys.ContinueShopping"] = "Continue shopping",
        ["MelveVo.Plugin.Payments.Redsys.CustomerNotFound"] = "Customer {0} was not found.",
        ["MelveVo.Plugin.Payments.Redsys.InvalidReturn"] = "The return from Redsys could not be processed: {0}",
        ["MelveVo.Plugin.Payments.Redsys.InvalidCancel"] = "The cancellation from Redsys could not be processed: {0}",
        ["MelveVo.Plugin.Payments.Redsys.MethodNotAvailable"] = "The chosen payment method is not available.",
        ["MelveVo.Plugin.Payments.Redsys.MethodRequired"] = "Please choose how to pay.",
        ["MelveVo.Plugin.Payments.Redsys.NotConfigured"] = "The Redsys payment method is not configured.",
        ["MelveVo.Plugin.Payments.Redsys.NotPending"] = "Order {0} cannot be paid: it is {1}.",
        ["MelveVo.Plugin.Payments.Redsys.OrderNotFound"] = "The order {0} was not found.",
        ["MelveVo.Plugin.Payments.Redsys.PaidConfirmed"] = "The payment of order {0} is confirmed.",
        ["MelveVo.Plugin.Payments.Redsys.RedirectFailed"] = "The payment could not be started: {0}",
        ["MelveVo.Plugin.Payments.Redsys.ReturnCanceled"] = "The payment was cancelled.",
        ["MelveVo.Plugin.Payments.Redsys.ReturnDeclined"] = "The payment was declined by the bank.",
        ["MelveVo.Plugin.Payments.Redsys.ReturnFailed"] = "The payment was not completed (Redsys response {0}).",
        ["MelveVo.Plugin.Payments.Redsys.ReturnPending"] = "The payment has not been confirmed yet.",
        ["MelveVo.Plugin.Payments.Redsys.StartFailed"] = "The payment could not be started: {0}",
        ["MelveVo.Plugin.Payments.Redsys.TermsNotAccepted"] = "Please accept the terms of service.",
        ["MelveVo.Plugin.Payments.Redsys.Pending"] = "Waiting for the confirmation of your payment...",
        ["MelveVo.Plugin.Payments.Redsys.PendingFinished"] = "Your payment has not been confirmed yet. You will see it in your order as soon as it is.",
        ["MelveVo.Plugin.Payments.Redsys.Redirecting"] = "Redirecting to Redsys...",
        ["MelveVo.Plugin.Payments.Redsys.Pay"] = "Pay",
        ["MelveVo.Plugin.Payments.Redsys.AcceptTerms"] = "I agree with the terms of service",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.UseSandbox"] = "Use sandbox",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.MerchantCode"] = "Merchant code",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.Terminal"] = "Terminal",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.SecretKey"] = "Secret key",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.SignatureVersion"] = "Signature version",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.EnableCard"] = "Enable card",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.EnableBizum"] = "Enable Bizum",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.ShowAllTerminalMethods"] = "Show all terminal methods",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.BizumMaxAmount"] = "Bizum maximum amount (0: no limit)",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.CreateOrderMode"] = "Create the order",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.RefundWhenOrderFails"] = "Refund when the order cannot be created",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.TransactMode"] = "Transaction mode",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.SupportMultiCurrency"] = "Charge in the customer's currency",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.Description"] = "Description sent to Redsys ({0}: order number)",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.RedirectionTip"] = "Redirection tip",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.AdditionalFee"] = "Additional fee",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.AdditionalFeePercentage"] = "Additional fee in percent",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.NotificationUrl"] = "Notification URL",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.showDebugInfo"] = "Show debug info",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.StoreUrl"] = "Store URL",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.SerialNumber"] = "Serial number",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.LicenseStatus"] = "Licence status",
        ["Admin.MelveVo.Plugin.Payments.RedsysPayment.Saved"] = "The settings have been saved."
    };

    /// <summary>
    /// Can run repeatedly. Keys that already exist get the text here, and missing keys are added.
    /// </summary>
    public static async Task InstallAsync()
    {
        // The whole dictionary is written in one call, so every key in Resources is present after
        // install.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>
    /// Removes the plug-in's resources and any other resource under the prefix.
    /// </summary>
    public static async Task UnInstallAsync(string prefix)
    {
        // The service is resolved on each call, not cached, because the class is static and has no
        // lifetime of its own.
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        // Deleting the exact key list removes the resources whose names don't share the caller's
        // prefix.
        await localizationService.DeleteLocaleResourcesAsync(Resources.Keys.ToList());
        // A second pass by prefix then removes any other resource stored under the prefix the
        // caller passes.
        await localizationService.DeleteLocaleResourcesAsync(prefix);
    }

    /// <summary>
    /// Only adds and overwrites. A key dropped from Resources stays in the database, and
    /// UnInstallAsync only removes it if it falls under the prefix.
    /// </summary>
    public static async Task UpdateAsync()
    {
        await InstallAsync();
    }
}
