/*
 * Builds the model for the Redsys payment-info view shown during checkout and renders it.
 * InvokeAsync loads per-store settings and fills the redirection tip. It then stops early with a
 * single warning when the licence is expired or the plugin is not configured. Otherwise it lists
 * the payment methods allowed for the current cart and collects billing, method and cart warnings.
 * Only when the order is created after payment and no warning exists does it fill the
 * start-payment URL and terms-of-service fields.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Logging;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Models;
using MelveVo.Plugin.Payments.RedsysPayment.Services;

namespace MelveVo.Plugin.Payments.RedsysPayment.Components;

[ViewComponent(Name = "RedsysPayment")]
public class RedsysPaymentViewComponent(IRedsysPaymentManager redsysPaymentManager,
    ICustomerService customerService,
    ILocalizationService localizationService,
    IWorkContext workContext,
    IStoreContext storeContext,
    IShoppingCartService shoppingCartService,
    INopUrlHelper nopUrlHelper,
    IWebHelper webHelper,
    ILogger logger,
    CommonSettings commonSettings,
    OrderSettings orderSettings,
    RedsysPaymentSettings redsysPaymentSettings,
    TestDataPlugin vsn,
    PluginLog zendatraLogger) : NopViewComponent
{
    private readonly IRedsysPaymentManager _redsysManager = redsysPaymentManager;
    private readonly ICustomerService _customerService = customerService;
    private readonly ILocalizationService _localizationService = localizationService;
    private readonly IWorkContext _workContext = workContext;
    private readonly IStoreContext _storeContext = storeContext;
    private readonly IShoppingCartService _shoppingCartService = shoppingCartService;
    private readonly INopUrlHelper _nopUrlHelper = nopUrlHelper;
    private readonly IWebHelper _webHelper = webHelper;
    private readonly ILogger _eventLogger = logger;
    private readonly CommonSettings _commonSettings = commonSettings;
    private readonly OrderSettings _orderSettings = orderSettings;
    private readonly TestDataPlugin _tdPlugin = vsn;
    /// <summary>
    /// Captured from the injected settings at construction, so the per-store settings loaded in
    /// InvokeAsync do not change whether debug info is logged.
    /// </summary>
    private readonly bool _showDebugInfo = redsysPaymentSettings.showDebugInfo;
    private readonly PluginLog _zendatraLogger = zendatraLogger;

    /// <summary>
    /// Every path ends in the same view; what differs is the warnings and which optional fields the
    /// model carries.
    /// </summary>
    public async Task<IViewComponentResult> InvokeAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        // Settings are reloaded for the current store id, so CreateOrderMode and the configuration
        // check follow the store being viewed rather than the injected settings.
        var settings = await _redsysManager.LoadSettingsAsync(store.Id);

        var model = new PaymentInfoModel
        {
            CreateOrderMode = settings.CreateOrderMode,
            RedirectionTip = await GetRedirectionTipAsync(settings, store.Id),
            MethodFieldName = RedsysDefaults.MethodFieldName
        };

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Payment");
        LicenseStatus licenseStatus;
        try
        {
            licenseStatus = await _tdPlugin.GetLicenseStatusAsync();
        }
        catch (Exception ex)
        {
            try { await _eventLogger.ErrorAsync(ex.Message, ex); } catch { }
            // A failing licence lookup is logged, with any logging error swallowed, and treated as
            // Registered, so the page continues to the configuration checks instead of throwing.
            licenseStatus = LicenseStatus.Registered;
        }
        // Expired and TrialExpired return at once with only the licence message, skipping the
        // method, cart and billing checks.
        if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
        {
            model.Warnings.Add(await _tdPlugin.GetMessageAboutLicenceAsync());
            return await base.ViewAsync(viewPath, model);
        }
        if (!_redsysManager.IsConfigured(settings))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.REDSYS.MESSAGES.PLUGINNOTCONFIGURED"));
            return await base.ViewAsync(viewPath, model);
        }

        //Check for billing address
        var customer = await _workContext.GetCurrentCustomerAsync();
        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        // A missing billing address only adds a warning and rendering continues, but in
        // AfterPayment mode this warning later keeps StartPaymentUrl unset.
        if (billingAddress == null)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.REDSYS.MESSAGES.NOBILLINGADDRESS"));
        }

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        var methods = await _redsysManager.GetAvailableMethodsForCartAsync(cart, settings);
        foreach (var method in methods)
        {
            model.Methods.Add(new RedsysMethodModel
                {
                    Value = method,
                    Name = await _redsysManager.GetMethodNameAsync(method),
                    ImageUrl = RedsysPayMethod.IsBizum(method)
                    ? Url.Content(RedsysDefaults.BizumImagePath)
                    : ""
                }
            );
        }

        if (model.Methods.Count == 0)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.REDSYS.MESSAGES.NOMETHODS"));
        }

        string controller = "";

        // Cart warnings and start-payment setup run only when the order is created after payment
        // and at least one method is available; in other modes StartPaymentUrl is never set here.
        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment && model.Methods.Count > 0)
        {
            try
            {
                var cartWarnings = await _redsysManager
                    .GetCartWarningsAsync(cart, customer, store);

                foreach (var warning in cartWarnings)
                {
                    var encoded = WebUtility.HtmlEncode(warning);
                    // Warnings are stored HTML-encoded, and a warning already present in either
                    // form is skipped. For example, "A & B" is not added again if "A & B" or "A
                    // &amp; B" is already listed.
                    if (!model.Warnings.Contains(warning) && !model.Warnings.Contains(encoded))
                    {
                        model.Warnings.Add(encoded);
                    }
                }
            }
            catch (Exception exc)
            {
                await _eventLogger.ErrorAsync($"RedsysPayment: GetCartWarningsAsync failed (customer {customer?.Id}): {exc.Message}", exc);
                // An exception from the cart check becomes a visible warning with its message
                // encoded, which also keeps the start-payment fields below unset.
                model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.REDSYS.MESSAGES.PAYMENTERROR"), WebUtility.HtmlEncode(exc.Message)));
            }

            // Any warning at all, including the billing-address or no-method ones, leaves
            // StartPaymentUrl and the terms fields at their defaults.
            if (model.Warnings.Count == 0)
            {
                model.StartPaymentUrl = Url.RouteUrl(RedsysDefaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());

                model.TermsOfServiceRequired = _orderSettings.TermsOfServiceOnOrderConfirmPage;
                if (model.TermsOfServiceRequired)
                {
                    model.TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks;
                    model.TermsOfServiceUrl = await _nopUrlHelper.RouteTopicUrlAsync("checkout");
                    model.TermsOfServicePopupUrl = Url.RouteUrl("TopicPopup", new { SystemName = "checkout" });
                }

                try
                {
                    // A missing or failing route value lookup yields an empty controller name.
                    controller = (string)RouteData.Values["controller"] ?? "";
                }
                catch { controller = ""; }

                // The comparison is case-insensitive, and any other controller flags the model as
                // ExternalCheckoutPlugin; an empty name also counts as external.
                if (!controller.Equals("redsyspayment", StringComparison.InvariantCultureIgnoreCase))
                {
                    model.ExternalCheckoutPlugin = true;
                }
            }
        }

        if (_showDebugInfo)
        {
            await LogDebugMessageAsync($"RedsysWidget.InvokeAsync. CustomerId = {customer?.Id}; CreateOrderMode = {settings.CreateOrderMode}; Methods = {string.Join(", ",methods)}; ControllerRouteValue = {controller}; StartPaymentUrl = {model.StartPaymentUrl}; TermsOfServiceRequired = {model.TermsOfServiceRequired}; Warnings.Count = {model.Warnings.Count}");
        }
        return await base.ViewAsync(viewPath, model);
    }

    /// <summary>
    /// Prefers the store- and language-specific RedirectionTip setting, returned as stored.
    /// Otherwise it falls back to the localized resource, HTML-encoded and wrapped in a
    /// message-error div. When both are blank it returns an empty string.
    /// </summary>
    private async Task<string> GetRedirectionTipAsync(RedsysPaymentSettings settings, int storeId)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        var text = await _localizationService
            .GetLocalizedSettingAsync(settings, x => x.RedirectionTip, language.Id, storeId);
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        text = await _localizationService.GetResourceAsync("ZENDATRA.REDSYS.REDIRECTIONTIP");
        return string.IsNullOrWhiteSpace(text) ? string.Empty : $"<div class=\"message-error\">{WebUtility.HtmlEncode(text)}</div>";
    }

    private async Task LogDebugMessageAsync(string message)
    {
        // Rechecks the flag and tolerates a null logger, so callers need no guard of their own.
        if (!_showDebugInfo || _zendatraLogger is null) { return; }

        await _zendatraLogger.LogMessageAsync(message);
    }
}
