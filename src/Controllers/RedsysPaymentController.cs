using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Models;
using MelveVo.Plugin.Payments.RedsysPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.RedsysPayment.Controllers
{
    /// <summary>
    /// nopCommerce payment plugin controller for Redsys payments.
    /// </summary>
    public partial class RedsysPaymentController : BasePaymentController
    {
        private const string LogPrefix = "MelveVo.Plugin.Payments.RedsysPayment.";

        private readonly IRedsysPaymentManager _redsysPaymentManager;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderService _orderService;
        private readonly ICustomerService _customerService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly OrderSettings _orderSettings;
        private readonly bool _showDebugInfo;
        private readonly PluginLog _zendatraLogger;

        /// <summary>
        /// Initializes a new instance of the <see cref="RedsysPaymentController"/> class.
        /// </summary>
        /// <param name="redsysPaymentManager">Redsys payment manager.</param>
        /// <param name="paymentPluginManager">Payment plugin manager.</param>
        /// <param name="orderService">Order service.</param>
        /// <param name="customerService">Customer service.</param>
        /// <param name="localizationService">Localization service.</param>
        /// <param name="notificationService">Notification service.</param>
        /// <param name="workContext">Work context.</param>
        /// <param name="storeContext">Store context.</param>
        /// <param name="webHelper">Web helper.</param>
        /// <param name="logger">Logger.</param>
        /// <param name="shoppingCartService">Shopping cart service.</param>
        /// <param name="orderSettings">Order settings.</param>
        /// <param name="redsysPaymentSettings">Redsys payment settings.</param>
        /// <param name="zendatraLogger">Debug logger.</param>
        public RedsysPaymentController(
            IRedsysPaymentManager redsysPaymentManager,
            IPaymentPluginManager paymentPluginManager,
            IOrderService orderService,
            ICustomerService customerService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            IShoppingCartService shoppingCartService,
            OrderSettings orderSettings,
            RedsysPaymentSettings redsysPaymentSettings,
            PluginLog zendatraLogger)
        {
            _redsysPaymentManager = redsysPaymentManager;
            _paymentPluginManager = paymentPluginManager;
            _orderService = orderService;
            _customerService = customerService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _shoppingCartService = shoppingCartService;
            _orderSettings = orderSettings;
            _showDebugInfo = redsysPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #region Private methods

        /// <summary>
        /// Logs a debug line when debug logging is enabled.
        /// </summary>
        /// <param name="message">Log message.</param>
        private async Task DebugLogAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Gets a plugin locale resource.
        /// </summary>
        /// <param name="key">Resource key without the plugin prefix.</param>
        /// <returns>Localized text.</returns>
        private async Task<string> GetLocalizedAsync(string key)
        {
            return await _localizationService.GetResourceAsync("MelveVo.Plugin.Payments.Redsys." + key);
        }

        /// <summary>
        /// Checks whether the Redsys plugin is installed and active.
        /// </summary>
        /// <returns>True when the plugin is available for checkout.</returns>
        private async Task<bool> IsPluginAvailableAsync()
        {
            var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);

            return method is RedsysPaymentProcessor && _paymentPluginManager.IsPluginActive(method);
        }

        /// <summary>
        /// Checks whether the Redsys plugin is installed.
        /// </summary>
        /// <returns>True when the plugin can be loaded.</returns>
        private async Task<bool> IsPluginInstalledAsync()
        {
            var method = await _paymentPluginManager.LoadPluginBySystemNameAsync(PluginLog.SystemName);

            return method is RedsysPaymentProcessor;
        }

        /// <summary>
        /// Renders an error page with optional forward and back URLs.
        /// </summary>
        /// <param name="warning">Warning text to display.</param>
        /// <param name="returnUrl">Optional forward URL.</param>
        /// <param name="returnText">Optional forward text.</param>
        /// <returns>Action result with the error model.</returns>
        private async Task<IActionResult> RenderErrorAsync(string warning, string returnUrl = null, string returnText = null)
        {
            var model = new ErrorMessageModel { ReturnUrl = returnUrl, ReturnText = returnText };

            model.Warnings.Add(warning);

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Error");

            return View(viewPath, model);
        }

        /// <summary>
        /// Renders an error page with several warnings.
        /// </summary>
        /// <param name="warnings">Warning texts.</param>
        /// <param name="returnUrl">Optional forward URL.</param>
        /// <param name="returnText">Optional forward text.</param>
        /// <returns>Action result with the error model.</returns>
        private async Task<IActionResult> RenderErrorAsync(IList<string> warnings, string returnUrl = null, string returnText = null)
        {
            var model = new ErrorMessageModel { ReturnUrl = returnUrl, ReturnText = returnText };

            foreach (var warning in warnings ?? new List<string>())
                model.Warnings.Add(HtmlEncode(warning));

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Error");

            return View(viewPath, model);
        }

        /// <summary>
        /// HTML-encodes a text, treating null as empty.
        /// </summary>
        /// <param name="value">Text to encode.</param>
        /// <returns>Encoded text.</returns>
        private static string HtmlEncode(string value)
        {
            return WebUtility.HtmlEncode(value ?? "");
        }

        /// <summary>
        /// Gets the protocol of the current request.
        /// </summary>
        /// <returns>Request protocol.</returns>
        private string GetRequestProtocol()
        {
            return _webHelper.GetCurrentRequestProtocol();
        }

        /// <summary>
        /// Gets the URL to continue shopping.
        /// </summary>
        /// <returns>Relative URL.</returns>
        private string GetContinueShoppingUrl()
        {
            return Url.RouteUrl("ShoppingCart");
        }

        /// <summary>
        /// Gets the shopping cart URL.
        /// </summary>
        /// <returns>Relative URL.</returns>
        private string GetShoppingCartUrl()
        {
            return Url.RouteUrl("ShoppingCart");
        }

        /// <summary>
        /// Gets the order details URL.
        /// </summary>
        /// <param name="orderId">Order identifier.</param>
        /// <returns>Relative URL.</returns>
        private string GetOrderDetailsUrl(int orderId)
        {
            return Url.RouteUrl("OrderDetails", new { orderId });
        }

        /// <summary>
        /// Gets the absolute Redsys return URL.
        /// </summary>
        /// <param name="customerGuid">Customer GUID.</param>
        /// <param name="orderGuid">Order GUID.</param>
        /// <returns>Absolute URL.</returns>
        private string GetReturnUrl(Guid customerGuid, Guid orderGuid)
        {
            return Url.RouteUrl(RedsysDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid }, GetRequestProtocol());
        }

        /// <summary>
        /// Gets the absolute Redsys cancel URL.
        /// </summary>
        /// <param name="customerGuid">Customer GUID.</param>
        /// <param name="orderGuid">Order GUID.</param>
        /// <returns>Absolute URL.</returns>
        private string GetCancelUrl(Guid customerGuid, Guid orderGuid)
        {
            return Url.RouteUrl(RedsysDefaults.CancelHandlerRoute, new { customerGuid, orderGuid }, GetRequestProtocol());
        }

        /// <summary>
        /// JSON error response.
        /// </summary>
        /// <param name="message">Error text.</param>
        private IActionResult JsonError(string message)
        {
            return Json(new { success = false, error = message });
        }

        /// <summary>
        /// JSON redirect response.
        /// </summary>
        /// <param name="url">Redirect URL.</param>
        private IActionResult JsonRedirect(string url)
        {
            return Json(new { success = false, redirectUrl = url });
        }

        /// <summary>
        /// Builds a forward message for a payment outcome.
        /// </summary>
        /// <param name="outcome">Processing outcome returned by the payment manager.</param>
        /// <returns>Forward message.</returns>
        private async Task<string> BuildOutcomeMessageAsync(RedsysProcessOutcome outcome)
        {
            var state = outcome?.State ?? RedsysPaymentState.Unknown;

            if (state == RedsysPaymentState.Failed)
            {
                if (RedsysResponseCodes.IsDeclined(outcome.Response))
                    return await GetLocalizedAsync("ReturnDeclined");

                return string.Format(await GetLocalizedAsync("ReturnFailed"), HtmlEncode(outcome.Response));
            }

            if (state == RedsysPaymentState.Canceled)
                return await GetLocalizedAsync("ReturnCanceled");

            return await GetLocalizedAsync("ReturnPending");
        }

        /// <summary>
        /// Sends the customer to the completed order, or shows a message when the link belongs to another customer.
        /// </summary>
        /// <param name="order">Paid order.</param>
        /// <param name="differentCustomer">True when the link belongs to another customer.</param>
        /// <returns>Action result.</returns>
        private async Task<IActionResult> RedirectToOrderAsync(Order order, bool differentCustomer)
        {
            if (differentCustomer)
            {
                var message = await GetLocalizedAsync("PaidConfirmed");

                return await RenderErrorAsync(string.Format(message, order.CustomOrderNumber));
            }

            return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
        }

        /// <summary>
        /// Handles failed or canceled results on a return.
        /// </summary>
        /// <param name="customer">Logged customer.</param>
        /// <param name="differentCustomer">True when the link belongs to another customer.</param>
        /// <param name="order">Order when available.</param>
        /// <param name="orderGuid">Create-order-after-payment identifier.</param>
        /// <param name="outcome">Processing outcome.</param>
        /// <param name="handler">Handler name.</param>
        /// <returns>Action result.</returns>
        private async Task<IActionResult> HandleNonPaidReturnAsync(
            Customer customer,
            bool differentCustomer,
            Order order,
            Guid orderGuid,
            RedsysProcessOutcome outcome,
            string handler)
        {
            var message = await BuildOutcomeMessageAsync(outcome);

            if (order != null)
            {
                await _redsysPaymentManager.SaveOrderNoteAsync(
                    order,
                    $"{handler}: Redsys order {outcome?.OrderNumber}, state {outcome?.State}, signaled response {outcome?.Response}.",
                    displayToCustomer: false,
                    error: false);

                if (differentCustomer)
                    return await RenderErrorAsync(message);

                _notificationService.WarningNotification(message, false);

                return RedirectToRoute("OrderDetails", new { orderId = order.Id });
            }

            var pendingAttempts = await _redsysPaymentManager.GetPendingAttemptsAsync(customer, orderGuid);
            var pending = pendingAttempts.FirstOrDefault();

            if (pending != null && pending.State == RedsysPendingAttemptState.Started)
            {
                await _redsysPaymentManager.MarkPendingAttemptAsync(
                    customer,
                    pending.OrderNumber,
                    RedsysPendingAttemptState.Failed,
                    $"{handler}: state {outcome?.State}.",
                    outcome?.Response);
            }

            if (differentCustomer)
                return await RenderErrorAsync(message);

            _notificationService.WarningNotification(message, false);

            return RedirectToRoute("ShoppingCart");
        }

        #endregion
    }
}
