/*
 * Serves the browser and server endpoints of the Redsys payment flow. RedirectHandler re-signs and
 * renders the payment form for an existing pending order. StartPayment validates the cart for the
 * create-order-after-payment mode and returns the signed form fields as JSON. ReturnHandler and
 * CancelHandler first apply any signed fields carried by the request, then load or refresh the
 * order through LoadCreatedReturnOrderAsync and route the visitor to completion, error, non-paid
 * or pending pages. Notification verifies the server-to-server post through the payment manager
 * and answers with an OK/KO body or a 500 status. All endpoints share the injected services and
 * the _showDebugInfo flag set in the constructor.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Models;
using MelveVo.Plugin.Payments.RedsysPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace MelveVo.Plugin.Payments.RedsysPayment.Controllers
{
    public partial class RedsysPaymentController
    {
        #region Endpoints

        /// <summary>
        /// Regenerates and auto-submits the signed form for the current customer's created order.
        /// </summary>
        /// <param name="orderGuid">Nop order identifier.</param>
        /// <returns>Action result.</returns>
        public async Task<IActionResult> RedirectHandler(Guid orderGuid)
        {
            // This endpoint requires the plugin to be installed and active, while the return,
            // cancel and notification endpoints only check that it is installed, so those can
            // still complete payments that are already under way.
            if (!await IsPluginAvailableAsync())
                throw new NopException("MelveVo.Plugin.Payments.Redsys.PluginNotAvailable");

            var customer = await _workContext.GetCurrentCustomerAsync();
            // A missing order, a deleted order and an order owned by someone else all get the same
            // Challenge result, so an order GUID alone does not let a visitor pay or inspect
            // another customer's order.
            var order = await _orderService.GetOrderByGuidAsync(orderGuid);

            if (order == null || order.Deleted || order.CustomerId != customer.Id)
                return Challenge();

            if (_showDebugInfo)
            {
                await DebugLogAsync(
                    $"RedirectHandler order #{order.Id} payment status {order.PaymentStatus} order status {order.OrderStatus} " +
                    $"method {order.PaymentMethodSystemName} transaction {order.AuthorizationTransactionId}.");
            }

            // Orders that use another payment method are sent to their details page without any
            // Redsys work.
            if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
                return RedirectToRoute("OrderDetails", new { orderId = order.Id });

            // Only pending orders that are not cancelled can be re-sent. The warning shows the
            // order status when cancelled and the payment status otherwise; for example, a paid
            // order shows its payment status.
            if (order.PaymentStatus != PaymentStatus.Pending || order.OrderStatus == OrderStatus.Cancelled)
            {
                var message = await GetLocalizedAsync("NotPending");
                var warning = string.Format(message, order.CustomOrderNumber, order.OrderStatus == OrderStatus.Cancelled ? order.OrderStatus.ToString() : order.PaymentStatus.ToString());
                var returnUrl = GetOrderDetailsUrl(order.Id);
                var returnText = await GetLocalizedAsync("Back");

                return await RenderErrorAsync(warning, returnUrl, returnText);
            }

            // If the order already holds an authorization transaction id, no new payment form is
            // built.
            if (!string.IsNullOrWhiteSpace(order.AuthorizationTransactionId))
            {
                if (_showDebugInfo)
                    await DebugLogAsync($"RedirectHandler order #{order.Id} already has transaction {order.AuthorizationTransactionId}.");

                return RedirectToRoute("OrderDetails", new { orderId = order.Id });
            }

            // Orders that belong to the create-order-after-payment flow are not re-sent from here
            // and go to their details page.
            if (await _redsysPaymentManager.IsCreatedAfterPaymentAsync(order))
            {
                if (_showDebugInfo)
                    await DebugLogAsync($"RedirectHandler order #{order.Id} is createOrderAfterPayment placeholder without transaction.");

                return RedirectToRoute("OrderDetails", new { orderId = order.Id });
            }

            try
            {
                // If a previous attempt for this order was signaled as paid, finish the order without sending the customer to Redsys again.
                var attempts = await _redsysPaymentManager.GetOrderAttemptsAsync(order);
                if (attempts.Any())
                {
                    // Earlier attempts are refreshed before a new one is signed. A paid result
                    // skips Redsys and goes to checkout completed; otherwise the refreshed order,
                    // when one is returned, replaces the local copy so the following steps see its
                    // latest state.
                    var refreshedOutcome = await _redsysPaymentManager.RefreshOrderAsync(order, true);
                    if (_showDebugInfo)
                        await DebugLogAsync($"RedirectHandler order #{order.Id} refreshed outcome {refreshedOutcome.OrderNumber} state {refreshedOutcome.State} response {refreshedOutcome.Response}.");

                    if (refreshedOutcome.IsPaid)
                        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });

                    order = refreshedOutcome.Order ?? order;
                }

                var settings = await _redsysPaymentManager.LoadSettingsAsync(order.StoreId);
                var methods = await _redsysPaymentManager.GetAvailableMethodsForOrderAsync(order, settings);
                var method = _redsysPaymentManager.GetOrderMethod(order);

                // The order's stored method is kept only if it is still allowed for this order;
                // otherwise the first allowed method is used. An empty list leaves method null and
                // leads to the MethodNotAvailable page.
                if (method == null || !methods.Contains(method))
                    method = methods.FirstOrDefault();

                if (method == null)
                {
                    var message = await GetLocalizedAsync("MethodNotAvailable");
                    var returnUrl = GetOrderDetailsUrl(order.Id);
                    var returnText = await GetLocalizedAsync("Back");

                    return await RenderErrorAsync(message, returnUrl, returnText);
                }

                // The return and cancel URLs carry both the customer and order GUIDs, which
                // ReturnHandler and CancelHandler use to find the customer and the order again.
                var form = await _redsysPaymentManager.CreateOrderPaymentAsync(
                    order,
                    method,
                    GetReturnUrl(customer.CustomerGuid, order.OrderGuid),
                    GetCancelUrl(customer.CustomerGuid, order.OrderGuid));

                if (_showDebugInfo)
                    await DebugLogAsync($"RedirectHandler order #{order.Id} signed Ds_MerchantParameters for {form.OrderNumber} method {method} action {form.ActionUrl}.");

                // The Redirect view receives the signed form, so the browser posts it to the
                // form's action URL.
                var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Redirect");

                return View(viewPath, form);
            }
            catch (RedsysException exc)
            {
                // Redsys errors are logged and also saved as an order note with both flags false,
                // which in HandleNonPaidReturnAsync are the displayToCustomer and error arguments.
                // The exception text is HTML-encoded because the single-warning RenderErrorAsync
                // overload does not encode it.
                await _logger.ErrorAsync($"Redsys: redirect failed for order #{order.Id}. {exc.Message}", exc);
                await _redsysPaymentManager.SaveOrderNoteAsync(order, "Redsys: redirect failed - " + exc.Message, false, false);

                var message = await GetLocalizedAsync("RedirectFailed");
                var warning = string.Format(message, HtmlEncode(exc.Message));
                var returnUrl = GetOrderDetailsUrl(order.Id);
                var returnText = await GetLocalizedAsync("Back");

                return await RenderErrorAsync(warning, returnUrl, returnText);
            }
            catch (Exception exc)
            {
                // Other exceptions are logged and shown the same way, but they add no order note.
                await _logger.ErrorAsync($"Redsys: redirect failed for order #{order.Id}. {exc.Message}", exc);

                var message = await GetLocalizedAsync("RedirectFailed");
                var warning = string.Format(message, HtmlEncode(exc.Message));
                var returnUrl = GetOrderDetailsUrl(order.Id);
                var returnText = await GetLocalizedAsync("Back");

                return await RenderErrorAsync(warning, returnUrl, returnText);
            }
        }

        /// <summary>
        /// Starts the payment of the current cart when orders are created after payment.
        /// </summary>
        /// <param name="method">Selected Redsys method.</param>
        /// <param name="termsAccepted">True when terms were accepted.</param>
        /// <returns>JSON action result.</returns>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> StartPayment(string method, bool termsAccepted)
        {
            if (!await IsPluginAvailableAsync())
                return JsonError("MelveVo.Plugin.Payments.Redsys.PluginNotAvailable");

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _redsysPaymentManager.LoadSettingsAsync(store.Id);

            // This endpoint only works in AfterPayment mode. JsonRedirect reports success false
            // with a redirectUrl, so the client navigates instead of showing an error.
            if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
                return JsonRedirect(GetShoppingCartUrl());

            // Guests may continue only when anonymous checkout is allowed.
            if (await _customerService.IsGuestAsync(customer) && !_orderSettings.AnonymousCheckoutAllowed)
                return JsonRedirect(Url.RouteUrl("Login"));

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            if (!cart.Any())
                return JsonRedirect(GetShoppingCartUrl());

            // Terms are checked only when the store asks for acceptance on the confirm page.
            if (_orderSettings.TermsOfServiceOnOrderConfirmPage && !termsAccepted)
            {
                var warning = await GetLocalizedAsync("TermsNotAccepted");

                return JsonError(warning);
            }

            // All cart warnings are joined with single spaces into one JSON error message.
            var warnings = await _redsysPaymentManager.GetCartWarningsAsync(cart, customer, store);
            if (warnings.Any())
            {
                if (_showDebugInfo)
                    await DebugLogAsync($"StartPayment customer #{customer.Id} blocked by cart warnings: {string.Join(" ", warnings)}");

                return JsonError(string.Join(" ", warnings));
            }

            if (!_redsysPaymentManager.IsConfigured(settings))
            {
                var message = await GetLocalizedAsync("NotConfigured");

                return JsonError(message);
            }

            try
            {
                // The quote supplies the currency code and amount that filter the available
                // methods, and the order GUID used in the return URLs.
                var quote = await _redsysPaymentManager.BuildCartQuoteAsync(cart, customer, store, settings);
                var methods = _redsysPaymentManager.GetAvailableMethods(settings, quote.CurrencyCode, quote.Amount);
                var chosen = RedsysPayMethod.Normalize(method);

                // Method selection, for example with allowed methods A and B: an empty choice
                // gives MethodRequired. With only A allowed, an empty choice becomes A. A choice
                // of C, or any choice when nothing is allowed, gives MethodNotAvailable.
                if (chosen == null && methods.Count > 1)
                {
                    var message = await GetLocalizedAsync("MethodRequired");

                    return JsonError(message);
                }

                if (chosen == null && methods.Count == 1)
                    chosen = methods[0];

                if (chosen == null || !methods.Contains(chosen))
                {
                    var message = await GetLocalizedAsync("MethodNotAvailable");

                    return JsonError(message);
                }

                // The manager returns the signed form and the attempt record. The URLs use
                // quote.OrderGuid, which may be reused from an earlier attempt, as the debug line
                // reports.
                var (form, attempt) = await _redsysPaymentManager.StartCartPaymentAsync(
                    quote,
                    cart,
                    customer,
                    store,
                    chosen,
                    GetReturnUrl(customer.CustomerGuid, quote.OrderGuid),
                    GetCancelUrl(customer.CustomerGuid, quote.OrderGuid));

                if (_showDebugInfo)
                    await DebugLogAsync($"StartPayment customer #{customer.Id} order {quote.OrderGuid} reused {quote.OrderGuidReused} starting {attempt.OrderNumber} method {chosen} amount {RedsysCurrencyHelper.Format(attempt.AmountMinor, attempt.CurrencyNumeric)} action {form.ActionUrl}.");

                // The client receives the action URL and the three Ds_ fields it needs to post to
                // Redsys.
                return Json(new
                {
                    success = true,
                    action = form.ActionUrl,
                    fields = new
                    {
                        Ds_SignatureVersion = form.SignatureVersion,
                        Ds_MerchantParameters = form.MerchantParameters,
                        Ds_Signature = form.Signature
                    }
                });
            }
            catch (RedsysException exc)
            {
                await _logger.ErrorAsync($"Redsys: StartPayment failed for customer #{customer.Id}. {exc.Message}", exc);

                var message = await GetLocalizedAsync("StartFailed");

                // The exception text goes into the JSON error without HTML encoding.
                return JsonError(string.Format(message, exc.Message));
            }
            catch (NopException exc)
            {
                // NopException messages are returned to the client as they are and only reach the
                // debug log, which writes nothing unless _showDebugInfo is set.
                await DebugLogAsync($"StartPayment customer #{customer.Id}. {exc.Message}");

                return JsonError(exc.Message);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"Redsys: StartPayment failed for customer #{customer.Id}. {exc.Message}", exc);

                var message = await GetLocalizedAsync("StartFailed");

                return JsonError(string.Format(message, exc.Message));
            }
        }

        /// <summary>
        /// Handles the Redsys return URL.
        /// </summary>
        /// <param name="customerGuid">Nop customer GUID.</param>
        /// <param name="orderGuid">Nop order GUID.</param>
        /// <param name="attempt">Pending page refresh counter.</param>
        /// <returns>Action result.</returns>
        [IgnoreAntiforgeryToken]
        public async Task<IActionResult> ReturnHandler(Guid customerGuid, Guid orderGuid, int attempt = 0)
        {
            if (!await IsPluginInstalledAsync())
                throw new NopException("MelveVo.Plugin.Payments.Redsys.PluginNotAvailable");

            // The returned customer is the owner of the link when that GUID differs from the
            // current visitor's. differentCustomer then hides cart and order links on the pages
            // below.
            var (customer, differentCustomer) = await GetRequestCustomerAsync(customerGuid);

            // GetRequestCustomerAsync falls back to the current customer for an unknown GUID, so
            // this branch runs only when that fallback is null too.
            if (customer == null)
            {
                var message = await GetLocalizedAsync("CustomerNotFound");

                return await RenderErrorAsync(string.Format(message, customerGuid));
            }

            if (_showDebugInfo)
                await DebugLogAsync($"ReturnHandler customer {customerGuid} order {orderGuid} attempt {attempt} differentCustomer {differentCustomer}.");

            // Signed fields in the query or form are applied before the order is loaded, so the
            // refresh below can see their result. Failures in that step are only logged and never
            // stop this handler.
            await LoadReturnDataAsync("ReturnHandler");

            RedsysProcessOutcome outcome;
            Order order;

            try
            {
                (outcome, order, var forbidden) = await LoadCreatedReturnOrderAsync(customer, orderGuid);
                // Forbidden is set only when an existing, non-deleted order belongs to a customer
                // other than the one resolved above.
                if (forbidden)
                    return Challenge();
            }
            catch (Exception exc)
            {
                // Any failure while loading shows InvalidReturn. The cart link is offered only to
                // the link's owner.
                await _logger.ErrorAsync($"Redsys: ReturnHandler processing failed for order {orderGuid}. {exc.Message}", exc);

                var message = await GetLocalizedAsync("InvalidReturn");
                var warning = string.Format(message, HtmlEncode(exc.Message));
                var returnUrl = differentCustomer ? null : GetShoppingCartUrl();
                var returnText = await GetLocalizedAsync("Back");

                return await RenderErrorAsync(warning, returnUrl, returnText);
            }

            if (_showDebugInfo)
            {
                await DebugLogAsync(
                    $"ReturnHandler outcome for {orderGuid}: order #{order?.Id}, order number {outcome.OrderNumber}, state {outcome.State}, response {outcome.Response}, notFound {outcome.NotFound}, inputWarnings {outcome.Warnings.Count}.");
            }

            // The multi-warning RenderErrorAsync overload HTML-encodes each warning.
            if (outcome.Warnings.Any())
            {
                var backUrl = differentCustomer ? null : GetContinueShoppingUrl();
                var returnText = await GetLocalizedAsync("Back");

                return await RenderErrorAsync(outcome.Warnings, backUrl, returnText);
            }

            if (outcome.IsPaid)
            {
                // A paid result whose order cannot be loaded yet falls back to the pending page,
                // which refreshes until the order appears.
                if (order == null)
                    return await PendingOrNotVerifiedAsync(customerGuid, orderGuid, attempt, null, differentCustomer);

                return await RedirectToOrderAsync(order, differentCustomer);
            }

            if (outcome.NotFound)
            {
                var message = await GetLocalizedAsync("OrderNotFound");
                var warning = string.Format(message, orderGuid);
                var returnUrl = differentCustomer ? null : GetShoppingCartUrl();
                var returnText = await GetLocalizedAsync("Back");

                return await RenderErrorAsync(warning, returnUrl, returnText);
            }

            // Failed or canceled results either add an order note and a notification, or mark the
            // started pending attempt failed when no order exists.
            if (outcome.State == RedsysPaymentState.Failed || outcome.State == RedsysPaymentState.Canceled)
                return await HandleNonPaidReturnAsync(customer, differentCustomer, order, orderGuid, outcome, "ReturnHandler");

            // Any other state shows the pending page. For example, attempt 2 produces a refresh
            // URL with attempt 3, and the page is marked Finished once attempt reaches
            // PendingMaxAttempts.
            return await PendingOrNotVerifiedAsync(customerGuid, orderGuid, attempt, order, differentCustomer);
        }

        /// <summary>
        /// Handles the Redsys cancel/return URL.
        /// </summary>
        /// <param name="customerGuid">Nop customer GUID.</param>
        /// <param name="orderGuid">Nop order GUID.</param>
        /// <returns>Action result.</returns>
        [IgnoreAntiforgeryToken]
        public async Task<IActionResult> CancelHandler(Guid customerGuid, Guid orderGuid)
        {
            if (!await IsPluginInstalledAsync())
                throw new NopException("MelveVo.Plugin.Payments.Redsys.PluginNotAvailable");

            var (customer, differentCustomer) = await GetRequestCustomerAsync(customerGuid);

            // An unresolved customer is sent to the cart without an error page.
            if (customer == null)
                return RedirectToRoute("ShoppingCart");

            if (_showDebugInfo)
                await DebugLogAsync($"CancelHandler customer {customerGuid} order {orderGuid} differentCustomer {differentCustomer}.");

            await LoadReturnDataAsync("CancelHandler");

            RedsysProcessOutcome outcome;
            Order order;

            try
            {
                (outcome, order, var forbidden) = await LoadCreatedReturnOrderAsync(customer, orderGuid);
                if (forbidden)
                    return Challenge();
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync($"Redsys: CancelHandler processing failed for order {orderGuid}. {exc.Message}", exc);

                var message = await GetLocalizedAsync("InvalidCancel");
                var warning = string.Format(message, HtmlEncode(exc.Message));
                var returnUrl = differentCustomer ? null : GetShoppingCartUrl();
                var returnText = await GetLocalizedAsync("ContinueShopping");

                return await RenderErrorAsync(warning, returnUrl, returnText);
            }

            if (_showDebugInfo)
            {
                await DebugLogAsync(
                    $"CancelHandler outcome for {orderGuid}: order #{order?.Id}, order number {outcome.OrderNumber}, state {outcome.State}, response {outcome.Response}, notFound {outcome.NotFound}.");
            }

            if (outcome.Warnings.Any())
            {
                var backUrl = differentCustomer ? null : GetContinueShoppingUrl();
                var returnText = await GetLocalizedAsync("Back");

                return await RenderErrorAsync(outcome.Warnings, backUrl, returnText);
            }

            if (outcome.IsPaid)
            {
                // A paid result on the cancel URL is still treated as success; the pending
                // fallback starts at attempt 0.
                if (order == null)
                    return await PendingOrNotVerifiedAsync(customerGuid, orderGuid, 0, null, differentCustomer);

                return await RedirectToOrderAsync(order, differentCustomer);
            }

            // Unlike ReturnHandler, NotFound shows an error only when no order was loaded.
            if (outcome.NotFound && order == null)
            {
                var message = await GetLocalizedAsync("OrderNotFound");
                var warning = string.Format(message, orderGuid);
                var returnUrl = differentCustomer ? null : GetShoppingCartUrl();
                var returnText = await GetLocalizedAsync("ContinueShopping");

                return await RenderErrorAsync(warning, returnUrl, returnText);
            }

            // Every remaining state, including pending or unknown, is handled as non-paid here.
            // BuildOutcomeMessageAsync gives the ReturnPending text for states other than Failed
            // and Canceled.
            return await HandleNonPaidReturnAsync(customer, differentCustomer, order, orderGuid, outcome, "CancelHandler");
        }

        /// <summary>
        /// Receives the direct server-to-server notification from Redsys.
        /// </summary>
        /// <returns>Plain response signaling acceptance or rejection.</returns>
        [HttpPost]
        [IgnoreAntiforgeryToken]
        public async Task<IActionResult> Notification()
        {
            var ip = _webHelper.GetCurrentIpAddress();

            // Only form posts are accepted. Any other content type gets KO with status 400.
            if (!Request.HasFormContentType)
            {
                await DebugLogAsync($"Redsys notification rejected from {ip}: unsupported content type {Request.ContentType}.");
                return NotificationRejected();
            }

            IFormCollection form;

            try
            {
                // A body that cannot be read as a form is rejected rather than passed to the
                // generic error path.
                form = await Request.ReadFormAsync();
            }
            catch (Exception exc)
            {
                await DebugLogAsync("Redsys notification rejected from " + ip + ": cannot read form. " + exc.Message);
                return NotificationRejected();
            }

            // Casting a missing form field to string gives null, which the blank check below
            // catches.
            var version = (string)form["Ds_SignatureVersion"];
            var parameters = (string)form["Ds_MerchantParameters"];
            var signature = (string)form["Ds_Signature"];

            if (_showDebugInfo)
            {
                await DebugLogAsync(
                    $"Redsys notification received from {ip} user agent {Request.Headers.UserAgent} " +
                    $"signatureVersion {version} signature {RedsysApiClient.TruncateSignature(signature)}.");
            }

            // All three signed fields must be present before any plugin or signature work is done.
            if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(parameters) || string.IsNullOrWhiteSpace(signature))
                return NotificationRejected();

            try
            {
                // When the plugin is not installed, the post is answered OK and nothing is
                // processed.
                if (!await IsPluginInstalledAsync())
                    return NotificationAccepted();

                var (result, target, signatureError) = await _redsysPaymentManager.ReadSignedResultAsync(version, parameters, signature, RedsysResultSource.Notification);

                // The NotConfigured signature error is answered OK; every other signature error
                // gets KO.
                if (signatureError == "NotConfigured")
                    return NotificationAccepted();

                if (signatureError != null)
                {
                    await DebugLogAsync("Redsys notification rejected: " + signatureError + ".");
                    return NotificationRejected();
                }

                // Only a verified result reaches ProcessResultAsync, which applies it to the
                // target order or checkout.
                var outcome = await _redsysPaymentManager.ProcessResultAsync(result, target);

                if (_showDebugInfo)
                {
                    await DebugLogAsync(
                        $"Redsys notification: order {result.OrderNumber} state {outcome.State}, order #{outcome.Order?.Id}, warnings: {string.Join(" ", outcome.Warnings)}");
                }

                return NotificationAccepted();
            }
            catch (NoFoundOrderException exc)
            {
                // A result for an unknown order is logged as debug and answered OK.
                await DebugLogAsync($"Redsys notification: {exc.Message}");
                return NotificationAccepted();
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync("Redsys: unexpected notification error. " + exc.Message, exc);
                await DebugLogAsync($"Redsys notification failed temporarily: {exc.Message}");

                // Unexpected errors return a bare 500 with no OK/KO body, after logging to both
                // the error log and the debug log.
                return StatusCode(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Accepted response for a Redsys notification.
        /// </summary>
        private IActionResult NotificationAccepted()
        {
            // The acceptance answer is the plain text OK with status 200.
            return new ContentResult
            {
                Content = "OK",
                ContentType = "text/plain",
                StatusCode = StatusCodes.Status200OK,
            };
        }

        /// <summary>
        /// Rejected response for a Redsys notification.
        /// </summary>
        private IActionResult NotificationRejected()
        {
            // The rejection answer is the plain text KO with status 400.
            return new ContentResult
            {
                Content = "KO",
                ContentType = "text/plain",
                StatusCode = StatusCodes.Status400BadRequest,
            };
        }

        #endregion
    }
}
