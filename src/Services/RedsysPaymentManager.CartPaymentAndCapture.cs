/*
 * Starts a Redsys redirect payment for a cart, keeps it as a pending attempt on the customer,
 * reads and updates those pending attempts, and confirms an authorized amount through the Redsys
 * operations API. StartCartPaymentAsync takes a quote from BuildCartQuoteAsync and reuses its
 * order GUID, minor amount, currency and language. It generates a fresh Redsys order number and
 * saves the attempt before returning the redirect form. CaptureAsync relies on
 * AuthorizationTransactionId holding the Redsys order number written when the authorization was
 * applied, and reports every failure as an error on the result rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Models;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services
{
    public partial class RedsysPaymentManager : IRedsysPaymentManager
    {
        /// <summary>
        /// A null or unrecognised method falls back to card, and the transaction type is derived
        /// from settings and that method. The merchant data carries the store id, customer GUID and
        /// the quote's order GUID, linking the returning payment to the cart and future order.
        /// </summary>
        public virtual async Task<(RedirectFormModel, RedsysPendingAttempt)> StartCartPaymentAsync(RedsysCartQuote quote, IList<ShoppingCartItem> cart, Customer customer, Store store, string method, string returnUrl, string cancelUrl)
        {
            if (quote == null)
                throw new ArgumentNullException(nameof(quote));

            var settings = await LoadSettingsAsync(store.Id);
            if (!IsConfigured(settings))
                throw new RedsysException("not_configured", "The Redsys payment method is not configured.");

            method = RedsysPayMethod.Normalize(method) ?? RedsysPayMethod.Card;
            var transactionType = GetTransactionType(settings, method);
            // A new order number is created on every call, so each redirect is a separate attempt
            // even when the quote reused an order GUID.
            var orderNumber = RedsysOrderNumber.New();
            var form = BuildRedirectForm(settings, orderNumber, quote.AmountMinor, quote.CurrencyNumeric, transactionType, method, quote.Language, BuildDescription(settings, orderNumber), RedsysMerchantData.BuildAfterPayment(store.Id, customer.CustomerGuid, quote.OrderGuid), returnUrl, cancelUrl);
            var attempt = new RedsysPendingAttempt { OrderNumber = orderNumber, OrderGuid = quote.OrderGuid, StoreId = store.Id, CustomerId = customer.Id, CreatedOnUtc = DateTime.UtcNow, Fingerprint = quote.Fingerprint, OrderTotal = quote.OrderTotal, AmountMinor = quote.AmountMinor, Currency = quote.CurrencyCode, CurrencyNumeric = quote.CurrencyNumeric, Rate = quote.Rate, LanguageId = quote.LanguageId, CurrencyId = quote.CurrencyId, CustomerIp = webHelper.GetCurrentIpAddress(), Method = method, TransactionType = transactionType, State = RedsysPendingAttemptState.Started };
            // Saved with state Started before the form is returned, so the attempt already exists
            // when the gateway answers.
            await SavePendingAttemptAsync(customer, store.Id, attempt);
            if (verboseLogging) await LogAsync($"CART customerId={customer.Id} orderGuid={quote.OrderGuid} orderGuidReused={quote.OrderGuidReused} order={orderNumber} method={method} tt={transactionType} endpoint={form.ActionUrl}{Environment.NewLine}{form.Parameters}");
            return (form, attempt);
        }

        /// <summary>
        /// Gathers attempts for one order GUID across all of the customer's pending payments,
        /// newest first. A null customer or an empty GUID gives an empty list rather than an error.
        /// </summary>
        public virtual async Task<IList<RedsysPendingAttempt>> GetPendingAttemptsAsync(Customer customer, Guid orderGuid)
        {
            if (customer == null || orderGuid == Guid.Empty)
                return new List<RedsysPendingAttempt>();

            return (await ListCustomerPendingPaymentsAsync(customer)).SelectMany(r => r.PendingPayment.Attempts).Where(a => a.OrderGuid == orderGuid).OrderByDescending(a => a.CreatedOnUtc).ToList();
        }

        public virtual async Task MarkPendingAttemptAsync(Customer customer, string orderNumber, string state, string note = null, string response = null)
        {
            if (customer == null || string.IsNullOrWhiteSpace(orderNumber)) return;
            orderNumber = orderNumber.Trim();
            // Every attempt whose order number matches the trimmed value exactly is updated. State
            // is always set, even to null, while Note and Response change only when supplied.
            await UpdatePendingAttemptsAsync(customer, a => string.Equals(a.OrderNumber, orderNumber, StringComparison.Ordinal), a => { a.State = state; if (note != null) a.Note = note; if (response != null) a.Response = response; });
        }

        public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            var result = new CapturePaymentResult();
            var order = capturePaymentRequest.Order;
            var settings = await LoadSettingsAsync(order.StoreId);
            // Without a stored Redsys order number there is nothing to confirm, so no request is
            // sent.
            var orderNumber = order.AuthorizationTransactionId?.Trim();
            if (string.IsNullOrWhiteSpace(orderNumber))
            {
                result.AddError("No Redsys order number would be available for this order. Capture is skipped.");
                return result;
            }

            try
            {
                var attempt = await FindOrderAttemptAsync(order);
                var amounts = await ComputeChargeAmountAsync(order.OrderTotal, order, settings, attempt, true);
                var amountMinor = amounts.Minor;
                var currencyNumeric = amounts.Numeric;
                // The charge is capped at the amount stored on the attempt. For example, a
                // recomputed total of 10500 minor units against an attempt of 10000 confirms
                // 10000. With no attempt, or an attempt amount of 0, the computed amount is used
                // as is.
                if (attempt != null && attempt.AmountMinor > 0 && amountMinor > attempt.AmountMinor)
                {
                    amountMinor = attempt.AmountMinor;
                }

                // The confirmation reuses the original order number, so Redsys applies it to the
                // earlier authorization.
                var message = BuildOperationParameters(settings, orderNumber, amountMinor, currencyNumeric, RedsysTransactionType.Confirmation);
                var answer = await apiClient.SendOperationAsync(settings, message);

                if (verboseLogging)
                {
                    await LogAsync($"ORDER {order.Id} order={orderNumber} amount={RedsysCurrencyHelper.Format(amountMinor, currencyNumeric)} Ds_Response={answer.Response}");
                }

                // Any response other than OperationAccepted is returned as an error, and no new
                // payment status is set.
                if (!RedsysResponseCodes.Is(answer.Response, RedsysResponseCodes.OperationAccepted))
                {
                    result.AddError($"Redsys rejected the charge. Ds_Response={answer.Response} {answer.ResponseDescription}".TrimEnd());
                    return result;
                }

                result.CaptureTransactionId = orderNumber;
                result.CaptureTransactionResult = answer.Response;
                result.NewPaymentStatus = PaymentStatus.Paid;
                await SaveOrderNoteAsync(order, $"Redsys charged. Order: {orderNumber}. Amount: {RedsysCurrencyHelper.Format(amountMinor, currencyNumeric)}. Ds_Response: {answer.Response}", false, false);
            }
            catch (RedsysException exception)
            {
                if (verboseLogging)
                {
                    await LogAsync($"ORDER {order.Id} error {exception.Message}");
                }

                // Redsys errors are mapped to a message by GetFailureMessageAsync.
                result.AddError(await GetFailureMessageAsync(exception));
            }
            catch (Exception exception)
            {
                if (verboseLogging)
                {
                    await LogAsync($"ORDER {order.Id} error {exception.Message}");
                }

                // Other exceptions report the inner exception's message when there is one.
                result.AddError(exception.InnerException != null ? exception.InnerException.Message : exception.Message);
            }

            return result;
        }

        /// <summary>
        /// Amount and currency are written as invariant-culture integers, so a minor amount of
        /// 10000 becomes "10000" under any thread culture. A null merchant code becomes an empty
        /// string, and the terminal goes through RedsysApiClient.NormalizeTerminal.
        /// </summary>
        private static Dictionary<string, string> BuildOperationParameters(RedsysPaymentSettings settings, string orderNumber, long amountMinor, int currencyNumeric, string transactionType)
        {
            return new Dictionary<string, string>
            {
                ["DS_MERCHANT_AMOUNT"] = amountMinor.ToString(CultureInfo.InvariantCulture),
                ["DS_MERCHANT_ORDER"] = orderNumber,
                ["DS_MERCHANT_MERCHANTCODE"] = (settings.MerchantCode ?? string.Empty).Trim(),
                ["DS_MERCHANT_CURRENCY"] = currencyNumeric.ToString(CultureInfo.InvariantCulture),
                ["DS_MERCHANT_TRANSACTIONTYPE"] = transactionType,
                ["DS_MERCHANT_TERMINAL"] = RedsysApiClient.NormalizeTerminal(settings.Terminal)
            };
        }
    }
}
