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
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.RedsysPayment.Controllers
{
    public partial class RedsysPaymentController
    {
        #region Support

        /// <summary>
        /// Processes the optional signed return fields.
        /// </summary>
        /// <param name="handler">Handler name for the logs.</param>
        private async Task LoadReturnDataAsync(string handler)
        {
            var version = (string)Request.Query["Ds_SignatureVersion"];
            var parameters = (string)Request.Query["Ds_MerchantParameters"];
            var signature = (string)Request.Query["Ds_Signature"];

            if (string.IsNullOrWhiteSpace(parameters) && HttpMethods.IsPost(Request.Method) && Request.HasFormContentType)
            {
                var form = await Request.ReadFormAsync();
                version = (string)form["Ds_SignatureVersion"];
                parameters = (string)form["Ds_MerchantParameters"];
                signature = (string)form["Ds_Signature"];
            }

            if (string.IsNullOrWhiteSpace(version) && string.IsNullOrWhiteSpace(parameters) && string.IsNullOrWhiteSpace(signature))
                return;

            try
            {
                var (result, target, signatureError) = await _redsysPaymentManager.ReadSignedResultAsync(
                    version,
                    parameters,
                    signature,
                    RedsysResultSource.Return);

                if (signatureError != null)
                {
                    if (_showDebugInfo)
                        await DebugLogAsync(handler + " signed return rejected: " + signatureError + ".");

                    return;
                }

                var outcome = await _redsysPaymentManager.ProcessResultAsync(result, target);

                if (_showDebugInfo)
                    await DebugLogAsync($"{handler} signed return processed for order {outcome.OrderNumber}, state {outcome.State}, response {outcome.Response}.");
            }
            catch (NoFoundOrderException exc)
            {
                await DebugLogAsync(handler + " signed return: " + exc.Message);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync("Redsys: " + handler + " signed return failed. " + exc.Message, exc);
            }
        }

        /// <summary>
        /// Gets the current customer and checks whether the link belongs to them.
        /// </summary>
        /// <param name="customerGuid">Customer GUID from the redirect URL.</param>
        /// <returns>Customer and different-customer flag.</returns>
        private async Task<(Customer customer, bool differentCustomer)> GetRequestCustomerAsync(Guid customerGuid)
        {
            var current = await _workContext.GetCurrentCustomerAsync();

            if (current != null && current.CustomerGuid == customerGuid)
                return (current, false);

            var customer = await _customerService.GetCustomerByGuidAsync(customerGuid);

            if (customer == null)
                return (current, false);

            if (_showDebugInfo)
                await DebugLogAsync($"Redsys return link belongs to another customer: current customer #{current?.Id}, link customer #{customer.Id}.");

            return (customer, true);
        }

        /// <summary>
        /// Loads the Nop order for the return link or refreshes the checkout that creates it after payment.
        /// </summary>
        /// <param name="customer">Customer that owns the link.</param>
        /// <param name="orderGuid">Nop order GUID from the return/cancel URLs.</param>
        /// <returns>Outcome, order and whether the customer is not the order owner.</returns>
        private async Task<(RedsysProcessOutcome outcome, Order order, bool forbidden)> LoadCreatedReturnOrderAsync(Customer customer, Guid orderGuid)
        {
            var order = await _orderService.GetOrderByGuidAsync(orderGuid);

            if (order != null)
            {
                if (order.Deleted)
                    return (new RedsysProcessOutcome { NotFound = true }, null, false);

                if (order.CustomerId != customer.Id)
                    return (null, order, true);

                var refreshedOutcome = await _redsysPaymentManager.RefreshOrderAsync(order, true);

                return (refreshedOutcome, refreshedOutcome.Order ?? order, false);
            }

            var outcome = await _redsysPaymentManager.RefreshCheckoutAsync(customer, orderGuid, true);

            order = outcome.Order;

            if (order == null && outcome.IsPaid)
                order = await _orderService.GetOrderByGuidAsync(orderGuid);

            return (outcome, order, false);
        }

        /// <summary>
        /// Builds the pending/no signal return page with the next automatic refresh.
        /// </summary>
        /// <param name="customerGuid">Customer GUID for the refresh URL.</param>
        /// <param name="orderGuid">Order GUID for the refresh URL.</param>
        /// <param name="attempt">Current refresh counter.</param>
        /// <param name="order">Order when Redsys has already created one.</param>
        /// <param name="differentCustomer">True when the current customer is not the owner.</param>
        /// <returns>Action result.</returns>
        private async Task<IActionResult> PendingOrNotVerifiedAsync(Guid customerGuid, Guid orderGuid, int attempt, Order order, bool differentCustomer)
        {
            attempt = Math.Max(0, attempt);

            var model = new PendingModel
            {
                RefreshSeconds = RedsysDefaults.PendingRefreshSeconds,
                RefreshUrl = Url.RouteUrl(RedsysDefaults.ReturnHandlerRoute, new { customerGuid, orderGuid, attempt = attempt + 1 }, GetRequestProtocol()),
                Finished = attempt >= RedsysDefaults.PendingMaxAttempts,
            };

            if (order != null && !differentCustomer)
            {
                model.BackUrl = GetOrderDetailsUrl(order.Id);
                model.BackText = await GetLocalizedAsync("BackToOrder");
            }
            else
            {
                model.BackUrl = Url.RouteUrl("ShoppingCart");
                model.BackText = await _localizationService.GetResourceAsync("ShoppingCart");
            }

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Pending");

            return View(viewPath, model);
        }

        #endregion
    }
}
