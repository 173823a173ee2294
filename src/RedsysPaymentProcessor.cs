using MelveVo.Plugin.Payments.RedsysPayment.Components;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.RedsysPayment;

/// <summary>
/// Redsys payment processor.
/// </summary>
public class RedsysPaymentProcessor : BasePlugin, IPaymentMethod
{
    #region Fields

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly IRedsysPaymentManager _redsysPaymentManager;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly PaymentSettings _paymentSettings;
    private readonly RedsysPaymentSettings _redsysPaymentSettings;
    private readonly bool _showDebugInfo;
    private readonly PluginLog _fnsLogger;

    #endregion

    #region Ctor

    public RedsysPaymentProcessor(IHttpContextAccessor httpContextAccessor,
        INopUrlHelper nopUrlHelper,
        IRedsysPaymentManager redsysPaymentManager,
        ILocalizationService localizationService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        ISettingService settingService,
        IStoreContext storeContext,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        PaymentSettings paymentSettings,
        RedsysPaymentSettings redsysPaymentSettings,
        PluginLog fnsLogger)
    {
        _httpContextAccessor = httpContextAccessor;
        _nopUrlHelper = nopUrlHelper;
        _redsysPaymentManager = redsysPaymentManager;
        _localizationService = localizationService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _settingService = settingService;
        _storeContext = storeContext;
        _workContext = workContext;
        _webHelper = webHelper;
        _logger = logger;
        _paymentSettings = paymentSettings;
        _redsysPaymentSettings = redsysPaymentSettings;
        _showDebugInfo = redsysPaymentSettings.showDebugInfo;
        _fnsLogger = fnsLogger;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Available payment methods on the current store and for the current customer's cart.
    /// Used by <see cref="GetPaymentInfoAsync"/> and <see cref="ValidatePaymentFormAsync"/>.
    /// </summary>
    private async Task<IList<string>> GetCartAvailableMethodsAsync()
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var store = await _storeContext.GetCurrentStoreAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer,
            ShoppingCartType.ShoppingCart, store.Id);

        return await _redsysPaymentManager.GetAvailableMethodsForCartAsync(cart, _redsysPaymentSettings);
    }

    /// <summary>
    /// Writes a debug line to the plugin log. Does nothing unless Debug mode is enabled.
    /// </summary>
    private async Task DebugLogAsync(string? message)
    {
        if (!_showDebugInfo || _fnsLogger is null)
            return;

        await _fnsLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Process a payment
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>Result object</returns>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var settings = await _redsysPaymentManager.LoadSettingsAsync(processPaymentRequest.StoreId);

        if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
        {
            return new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending
            };
        }

        var result = new ProcessPaymentResult
        {
            NewPaymentStatus = PaymentStatus.Pending
        };

        // Create-after-payment: the order does not exist yet. Confirm that the checkout
        // that was redirected to Redsys can be redeemed before the order is created.
        if (RedsysOrderTicket.TryRedeem(processPaymentRequest.OrderGuid))
        {
            return result;
        }

        result.AddError(await _localizationService.GetResourceAsync(
            "MelveVo.RedsysPayment.CreateAfterPayment.Abandoned"));

        var message = $"MelveVo.Redsys: payment returned for checkout {processPaymentRequest.OrderGuid}, " +
                      $"but no matching order could be confirmed for customer {processPaymentRequest.CustomerId} " +
                      $"and order total {processPaymentRequest.OrderTotal}. The checkout was redirected but never confirmed.";

        await _logger.ErrorAsync(message);
        await DebugLogAsync(message);

        return result;
    }

    /// <summary>
    /// Post process payment (used by payment gateways that require redirecting to a third-party URL)
    /// </summary>
    /// <param name="postProcessPaymentRequest">Payment info required for an order processing</param>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        var order = postProcessPaymentRequest?.Order;

        if (order is null)
        {
            return;
        }

        if (await _redsysPaymentManager.IsCreatedAfterPaymentAsync(order))
        {
            // The order is already paid and completed; there is nothing left to post.
            if (_showDebugInfo)
            {
                await DebugLogAsync($"MelveVo.Redsys: PostProcessPaymentAsync order {order.Id} is a create-after-payment order - nothing to post.");
            }

            return;
        }

        var redirectUrl = _nopUrlHelper.RouteUrl(
            RedsysDefaults.RedirectHandlerRoute,
            new { orderGuid = order.OrderGuid },
            _webHelper.GetCurrentRequestProtocol());

        if (_showDebugInfo)
        {
            await DebugLogAsync($"MelveVo.Redsys: PostProcessPaymentAsync order {order.Id} -> {redirectUrl}");
        }

        _httpContextAccessor.HttpContext.Response.Redirect(redirectUrl);
    }

    /// <summary>
    /// Returns a value indicating whether payment method should be hidden during checkout
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <returns>true - hide; false - display.</returns>
    public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        if (!_redsysPaymentManager.IsConfigured(_redsysPaymentSettings))
        {
            return true;
        }

        // Hide the payment method entirely when no Redsys method is usable for this cart.
        var available = await _redsysPaymentManager.GetAvailableMethodsForCartAsync(cart, _redsysPaymentSettings);

        return !available.Any();
    }

    /// <summary>
    /// Gets additional handling fee
    /// </summary>
    /// <param name="cart">Shopping cart</param>
    /// <returns>Additional handling fee</returns>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart,
            _redsysPaymentSettings.AdditionalFee,
            _redsysPaymentSettings.AdditionalFeePercentage);
    }

    /// <summary>
    /// Captures payment
    /// </summary>
    /// <param name="capturePaymentRequest">Capture payment request</param>
    /// <returns>Capture payment result</returns>
    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        return await _redsysPaymentManager.CaptureAsync(capturePaymentRequest);
    }

    /// <summary>
    /// Refunds a payment
    /// </summary>
    /// <param name="refundPaymentRequest">Request</param>
    /// <returns>Result</returns>
    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return await _redsysPaymentManager.RefundAsync(refundPaymentRequest);
    }

    /// <summary>
    /// Voids a payment
    /// </summary>
    /// <param name="voidPaymentRequest">Request</param>
    /// <returns>Result</returns>
    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        return await _redsysPaymentManager.VoidAsync(voidPaymentRequest);
    }

    /// <summary>
    /// Process recurring payment. Redsys does not support automatic recurring payments;
    /// only the first payment goes through the redirection flow.
    /// </summary>
    /// <param name="processPaymentRequest">Payment info required for an order processing</param>
    /// <returns>Process payment result</returns>
    public async Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        if (processPaymentRequest.InitialOrder is null)
        {
            return await ProcessPaymentAsync(processPaymentRequest);
        }

        var result = new ProcessPaymentResult();
        result.AddError("Recurring payments are not supported.");

        return result;
    }

    /// <summary>
    /// Cancels a recurring payment. Redsys does not support automatic recurring payments,
    /// so there is nothing to cancel.
    /// </summary>
    /// <param name="cancelPaymentRequest">Cancel request</param>
    /// <returns>Cancel result</returns>
    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        return Task.FromResult(new CancelRecurringPaymentResult());
    }

    /// <summary>
    /// Gets a value indicating whether customers can retry the payment from the public order
    /// details page. Only a pending order without an authorization that was not created after
    /// payment qualifies.
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>True if the payment can be retried; otherwise false.</returns>
    public async Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (order.PaymentStatus != PaymentStatus.Pending)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(order.AuthorizationTransactionId))
        {
            return false;
        }

        return !(await _redsysPaymentManager.IsCreatedAfterPaymentAsync(order));
    }

    /// <summary>
    /// Validate payment form
    /// </summary>
    /// <param name="form">The parsed form values</param>
    /// <returns>List of validating errors</returns>
    public async Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        var warnings = new List<string>();
        var available = await GetCartAvailableMethodsAsync();

        if (!available.Any())
        {
            warnings.Add(await _localizationService.GetResourceAsync("MelveVo.RedsysPayment.Method.NoneAvailable"));
            return warnings;
        }

        // A single available method makes no choice to validate: PaymentInfo injects it.
        if (available.Count == 1)
        {
            return warnings;
        }

        var method = form is not null
            ? RedsysPayMethod.Normalize(form[RedsysDefaults.MethodFieldName])
            : null;

        if (method is null || !available.Contains(method))
        {
            warnings.Add(await _localizationService.GetResourceAsync("MelveVo.RedsysPayment.Method.Required"));
        }

        return warnings;
    }

    /// <summary>
    /// Get payment information
    /// </summary>
    /// <param name="form">The parsed form values</param>
    /// <returns>Representation of the order processing payment information</returns>
    public async Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        var request = new ProcessPaymentRequest();

        var method = form is not null
            ? RedsysPayMethod.Normalize(form[RedsysDefaults.MethodFieldName])
            : null;

        // Bound to the customer's real state. A missing or tampered value is corrected to
        // the only available method, otherwise none.
        var available = await GetCartAvailableMethodsAsync();

        if (method is null || !available.Contains(method))
        {
            method = available.Count == 1 ? available[0] : null;
        }

        // The chosen method becomes a custom value so that the redirect handler builds
        // the Ds_Merchant_PayMethods form for it.
        if (method is not null)
        {
            request.CustomValues.Add(new CustomValue(RedsysDefaults.MethodCustomValue, method));
        }

        if (_showDebugInfo)
        {
            await DebugLogAsync($"MelveVo.Redsys: GetPaymentInfoAsync - chosen method '{method ?? "none"}', available: {string.Join(",", available)}");
        }

        return request;
    }

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return $"{_webHelper.GetStoreLocation()}Admin/RedsysPayment/Configure";
    }

    /// <summary>
    /// Gets a type of a view component for displaying plugin in public store
    /// </summary>
    /// <returns>View component type</returns>
    public Type GetPublicViewComponent()
    {
        return typeof(RedsysPaymentViewComponent);
    }

    /// <summary>
    /// Gets a value indicating whether capture is supported
    /// </summary>
    public bool SupportCapture => _redsysPaymentSettings.TransactMode == TransactMode.Authorize;

    /// <summary>
    /// Gets a value indicating whether partial refund is supported
    /// </summary>
    public bool SupportPartiallyRefund => true;

    /// <summary>
    /// Gets a value indicating whether refund is supported
    /// </summary>
    public bool SupportRefund => true;

    /// <summary>
    /// Gets a value indicating whether void is supported
    /// </summary>
    public bool SupportVoid => true;

    /// <summary>
    /// Gets a recurring payment type of payment method
    /// </summary>
    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    /// <summary>
    /// Gets a payment method type
    /// </summary>
    public PaymentMethodType PaymentMethodType =>
        _redsysPaymentSettings.CreateOrderMode == CreateOrderMode.AfterPayment && _paymentSettings.SkipPaymentInfoStepForRedirectionPaymentMethods
            ? PaymentMethodType.Standard
            : PaymentMethodType.Redirection;

    /// <summary>
    /// Gets a value indicating whether we should display a payment information page to the customer
    /// </summary>
    public bool SkipPaymentInfo => false;

    /// <summary>
    /// Gets a payment method description that will be displayed on checkout pages
    /// </summary>
    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync("Plugins.Payments.RedsysPayment.PaymentMethodDescription");
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        await InstallLocaleResources.InstallAsync();

        await _settingService.SaveSettingAsync(new RedsysPaymentSettings
        {
            UseSandbox = true,
            MerchantCode = string.Empty,
            Terminal = "1",
            SecretKey = string.Empty,
            SignatureVersion = RedsysSignatureVersion.HmacSha512V2,
            EnableCard = true,
            EnableBizum = true,
            ShowAllTerminalMethods = false,
            BizumMaxAmount = decimal.Zero,
            TransactMode = TransactMode.AuthorizeAndCapture,
            CreateOrderMode = CreateOrderMode.AfterPayment,
            RefundWhenOrderFails = false,
            SupportMultiCurrency = false,
            Description = "Secure payment through Redsys. You will be redirected to the bank to complete the payment.",
            RedirectionTip = "",
            AdditionalFee = decimal.Zero,
            AdditionalFeePercentage = false,
            showDebugInfo = false,
            SerialNumber =""
        });

        // Enable the payment method explicitly when it is not active yet.
        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        await InstallLocaleResources.UnInstallAsync("Plugins.Payments.RedsysPayment");

        await _settingService.DeleteSettingAsync<RedsysPaymentSettings>();

        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        await base.UninstallAsync();
    }

    /// <summary>
    /// Update the plugin
    /// </summary>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        await InstallLocaleResources.UpdateAsync();
    }

    #endregion
}
