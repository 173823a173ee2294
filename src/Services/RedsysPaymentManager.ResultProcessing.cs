/*
 * Turns a Redsys result into order state, either for an existing order or for a checkout attempt
 * stored on the customer that has no order yet. On the attempt path, ProcessResultAsync resolves
 * the state and checks amount and currency. It then reuses an order already placed under the
 * attempt's GUID or places one for an authorized or paid result, and marks the attempt failed
 * otherwise. RefreshOrderAsync and RefreshCheckoutAsync answer from stored state and can query
 * Redsys. The checkout refresh hands over to the order refresh once an order exists; until then it
 * feeds the query result back through ProcessResultAsync.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services
{
    /// <summary>
    /// Business logic for Redsys payments
    /// </summary>
    public partial class RedsysPaymentManager : IRedsysPaymentManager
    {
        #region Methods

        /// <summary>
        /// Handle a final Redsys result for an order or for a checkout attempt without an order yet
        /// </summary>
        /// <param name="result">Redsys result</param>
        /// <param name="target">Payment target</param>
        /// <returns>Processing outcome</returns>
        public virtual async Task<RedsysProcessOutcome> ProcessResultAsync(RedsysResult result, RedsysPaymentTarget target)
        {
            // A missing result or target is reported as not found, with no state set.
            if (result == null || target == null)
            {
                return new RedsysProcessOutcome { NotFound = true };
            }

            // A target that already has an order skips the attempt logic, and the result is
            // applied to that order.
            if (!target.AfterPayment)
            {
                return await ApplyResultToOrderAsync(target.Order, result);
            }

            var customer = target.Customer;
            var attempt = target.PendingAttempt;
            var outcome = new RedsysProcessOutcome { OrderNumber = attempt.OrderNumber, Response = result.Response };
            // The state comes from the result read together with the attempt's transaction type.
            var state = RedsysResponseCodes.Resolve(result, attempt.TransactionType);
            outcome.State = state;

            // An unknown state changes nothing and is returned as is, so a later final
            // notification can still settle the attempt.
            if (state == RedsysPaymentState.Unknown)
            {
                if (verboseLogging)
                {
                    await LogAsync($"RedSys result with unknown state ignored. OrderNumber={attempt.OrderNumber}, Tipo={result.TransactionType}, Codigo={result.Response}. Waiting for a final notification.");
                }

                return outcome;
            }

            // A result whose amount or currency differs from what the attempt recorded is never
            // acted on. It is logged as an error and reported as Unknown, so no order is created
            // or updated.
            if (!MatchesAmountAndCurrency(result, attempt.AmountMinor, attempt.CurrencyNumeric))
            {
                await logger.ErrorAsync($"RedSys amount or currency mismatch, the result is ignored. OrderNumber={attempt.OrderNumber}, Importe={RedsysCurrencyHelper.Format(result.AmountMinor, result.CurrencyNumeric)}, Codigo={result.Response}, Esperado={RedsysCurrencyHelper.Format(attempt.AmountMinor, attempt.CurrencyNumeric)}, Customer={customer.Id}, OrderGuid={attempt.OrderGuid}. Please check the payment manually.");
                outcome.State = RedsysPaymentState.Unknown;
                return outcome;
            }

            // The attempt's order GUID shows whether an order was already placed for it, so a
            // repeated result does not place a second order.
            var existing = await orderService.GetOrderByGuidAsync(attempt.OrderGuid);
            if (existing != null)
            {
                // An order that is deleted or belongs to another customer is left untouched; the
                // outcome still carries the resolved state.
                if (existing.Deleted || existing.CustomerId != customer.Id)
                {
                    return outcome;
                }

                // ProcessSuccessAsync runs on the existing order before the result is applied,
                // whatever the resolved state is.
                await ProcessSuccessAsync(existing, customer, attempt, true);
                return await ApplyResultToOrderAsync(existing, result);
            }

            switch (state)
            {
                case RedsysPaymentState.Authorized:
                case RedsysPaymentState.Paid:
                    // Only an authorized or paid result places an order. If placement gives no
                    // order, its warnings are returned with the outcome instead.
                    var (order, warnings) = await PlaceRedsysOrderAsync(customer, attempt, result);
                    if (order == null)
                    {
                        outcome.Warnings = warnings;
                        return outcome;
                    }

                    var processed = await ApplyResultToOrderAsync(order, result);
                    // ApplyResultToOrderAsync can leave Order unset, so the order just placed is
                    // filled in for the caller.
                    if (processed.Order == null)
                    {
                        processed.Order = order;
                    }

                    return processed;

                case RedsysPaymentState.Failed:
                case RedsysPaymentState.Canceled:
                    // Only an attempt still in Started is marked Failed, so a state already
                    // recorded is not overwritten by a later failure or cancellation.
                    if (attempt.State == RedsysPendingAttemptState.Started)
                    {
                        // The note reads, for example, "Redsys: Canceled" followed by the response
                        // code. Trim drops the trailing space when Response is empty.
                        await MarkPendingAttemptAsync(customer, attempt.OrderNumber, RedsysPendingAttemptState.Failed, $"Redsys: {state} {result.Response}".Trim(), result.Response);
                    }

                    if (verboseLogging)
                    {
                        await LogAsync($"RedSys payment not completed. OrderNumber={attempt.OrderNumber}, OrderGuid={attempt.OrderGuid}, Estado={state}, Codigo={result.Response} {result.ResponseDescription}. No order created.");
                    }

                    return outcome;

                // Any other resolved state returns the outcome without touching the attempt or
                // creating an order.
                default:
                    return outcome;
            }
        }

        /// <summary>
        /// Refresh an order from its stored result or directly from Redsys query
        /// </summary>
        /// <param name="order">Nop order</param>
        /// <param name="query">Whether to ask Redsys directly when the stored status is pending</param>
        /// <returns>Processing outcome</returns>
        public virtual async Task<RedsysProcessOutcome> RefreshOrderAsync(Order order, bool query)
        {
            var outcome = new RedsysProcessOutcome { Order = order };
            if (order == null)
            {
                outcome.NotFound = true;
                return outcome;
            }

            // The order is reloaded by id so the checks below see the stored values rather than
            // the caller's copy.
            order = await orderService.GetOrderByIdAsync(order.Id);
            outcome.Order = order;

            // A settled status is answered from the order alone, with no attempt lookup or query.
            // Authorized maps to Authorized and every other settled status maps to Paid. The
            // authorization transaction id serves as the Redsys order number.
            if (IsSettledPaymentStatus(order.PaymentStatus))
            {
                outcome.State = order.PaymentStatus == PaymentStatus.Authorized ? RedsysPaymentState.Authorized : RedsysPaymentState.Paid;
                outcome.OrderNumber = order.AuthorizationTransactionId;
                return outcome;
            }

            var attempts = await GetOrderAttemptsAsync(order);
            // The last stored attempt is the current one, since SaveOrderAttemptsAsync keeps
            // attempts in order and trims them from the front.
            var current = attempts.LastOrDefault();
            if (current == null)
            {
                outcome.NotFound = true;
                return outcome;
            }

            outcome.OrderNumber = current.OrderNumber;
            outcome.Response = current.Response;
            outcome.State = ParsePaymentState(current.State);

            // Redsys is queried only when the stored state is still open and the caller asked for
            // a query; paid, failed and canceled are final here.
            if (outcome.IsPaid || outcome.State == RedsysPaymentState.Failed || outcome.State == RedsysPaymentState.Canceled || !query)
            {
                return outcome;
            }

            var settings = await LoadSettingsAsync(order.StoreId);
            var resultFromQuery = await apiClient.QueryTransactionAsync(settings, current.OrderNumber, current.TransactionType);
            // A query error keeps the stored outcome; only a successful query result is applied to
            // the order.
            if (!string.IsNullOrWhiteSpace(resultFromQuery.ErrorCode))
            {
                if (verboseLogging)
                {
                    await LogAsync($"RedSys query error. Order={order.Id}, OrderNumber={current.OrderNumber}, Codigo={resultFromQuery.ErrorCode}, Mensaje={resultFromQuery.ErrorDescription}");
                }

                return outcome;
            }

            return await ApplyResultToOrderAsync(order, resultFromQuery);
        }

        /// <summary>
        /// Refresh a checkout-only Redsys attempt by the Nop order GUID
        /// </summary>
        /// <param name="customer">Current customer</param>
        /// <param name="orderGuid">Nop order GUID</param>
        /// <param name="query">Whether to ask Redsys directly when the stored status is pending</param>
        /// <returns>Processing outcome</returns>
        public virtual async Task<RedsysProcessOutcome> RefreshCheckoutAsync(Customer customer, Guid orderGuid, bool query)
        {
            var outcome = new RedsysProcessOutcome();
            // Without a customer or with an empty GUID, no attempt can be identified.
            if (customer == null || orderGuid == Guid.Empty)
            {
                outcome.NotFound = true;
                return outcome;
            }
            var order = await orderService.GetOrderByGuidAsync(orderGuid);
            // Once the checkout has produced an order owned by this customer, the order-based
            // refresh takes over.
            if (order != null && !order.Deleted && order.CustomerId == customer.Id)
            {
                return await RefreshOrderAsync(order, query);
            }
            // Cached attributes are dropped first so the pending attempts below are read from
            // storage rather than from a stale cache.
            InvalidateAttributeCache(customer.Id, "RedsysPendingPayments");

            var pendingAttempts = await GetPendingAttemptsAsync(customer, orderGuid);
            // Only the first attempt matching the GUID is used.
            RedsysPendingAttempt attempt = pendingAttempts.FirstOrDefault();

            if (attempt == null)
            {
                outcome.NotFound = true;
                return outcome;
            }

            outcome.OrderNumber = attempt.OrderNumber;
            outcome.Response = attempt.Response;

            switch (attempt.State)
            {
                // A paid attempt links to its order through OrderId; when OrderId is zero or less,
                // no order is loaded.
                case nameof(RedsysPaymentState.Paid):
                    outcome.State = RedsysPaymentState.Paid;
                    outcome.Order = attempt.OrderId > 0 ? await orderService.GetOrderByIdAsync(attempt.OrderId) : null;
                    break;

                // PendingFinalize is reported as paid, with a warning. The warning key depends on
                // whether the attempt's note starts with "Manual:" (ordinal comparison); a null
                // note takes the post-process key.
                case "PendingFinalize":
                    outcome.State = RedsysPaymentState.Paid;
                    var warning = await GetResourceStringAsync((attempt.Note?.StartsWith("Manual:", StringComparison.Ordinal) ?? false)
                        ? "Plugins.Payments.RedsysPayment.Warning.PendingFinalizeManual"
                        : "Plugins.Payments.RedsysPayment.Warning.PendingFinalizePostProcess");
                    outcome.Warnings.Add(warning);
                    break;

                case RedsysPendingAttemptState.Failed:
                    // The failure state is derived from the stored response code rather than
                    // stored directly.
                    outcome.State = RedsysResponseCodes.FailureState(attempt.Response);
                    break;

                default:
                    // Any other stored state, including Started, is reported as Pending unless a
                    // query settles it.
                    outcome.State = RedsysPaymentState.Pending;
                    if (!query)
                    {
                        break;
                    }

                    var settings = await LoadSettingsAsync(attempt.StoreId);

                    var resultFromQuery = await apiClient.QueryTransactionAsync(settings, attempt.OrderNumber, attempt.TransactionType);
                    if (!string.IsNullOrWhiteSpace(resultFromQuery.ErrorCode))
                    {
                        if (verboseLogging)
                        {
                            await LogAsync($"RedSys query error. Customer={customer.Id}, OrderNumber={attempt.OrderNumber}, Codigo={resultFromQuery.ErrorCode}, Mensaje={resultFromQuery.ErrorDescription}");
                        }

                        break;
                    }

                    // The query result goes through the same after-payment path as a notification,
                    // so a paid answer can place the order here.
                    var queryResolution = await ProcessResultAsync(resultFromQuery, new RedsysPaymentTarget
                    {
                        AfterPayment = true,
                        StoreId = attempt.StoreId,
                        Customer = customer,
                        PendingAttempt = attempt 
                    });

                    // Unknown becomes Pending, so to the caller an unresolved result, including an
                    // amount mismatch, reads as still waiting.
                    if (queryResolution.State == RedsysPaymentState.Unknown) queryResolution.State = RedsysPaymentState.Pending;
                    outcome = queryResolution;
                    break;
            }

            return outcome;
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Builds a multi-line text with one "Name=value" line per field. Optional fields appear
        /// only when they have text, and the amount line only when HasAmount is set.
        /// </summary>
        private static string BuildResultSummary(RedsysResult result)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Origen={result.Source}, Pedido={result.OrderNumber}");
            // TrimEnd removes the trailing space when ResponseDescription is empty.
            sb.AppendLine($"Codigo={result.Response} {result.ResponseDescription}".TrimEnd());
            if (result.HasAmount) sb.AppendLine($"Importe={RedsysCurrencyHelper.Format(result.AmountMinor, result.CurrencyNumeric)}");
            if (!string.IsNullOrWhiteSpace(result.TransactionType)) sb.AppendLine($"Tipo={result.TransactionType}");
            if (!string.IsNullOrWhiteSpace(result.AuthorisationCode)) sb.AppendLine($"Autorizacion={result.AuthorisationCode}");
            if (!string.IsNullOrWhiteSpace(result.ProcessedPayMethod)) sb.AppendLine($"PayMethod={result.ProcessedPayMethod}");
            if (!string.IsNullOrWhiteSpace(result.CardBrand)) sb.AppendLine($"ProcesadorTipo={result.CardBrand} {RedsysResponseCodes.GetCardBrand(result.CardBrand)}".TrimEnd());
            if (!string.IsNullOrWhiteSpace(result.CardCountry)) sb.AppendLine($"PaisTitular={result.CardCountry}");
            if (!string.IsNullOrWhiteSpace(result.SecurePayment)) sb.AppendLine($"SecurePayment={result.SecurePayment}");
            if (!string.IsNullOrWhiteSpace(result.State)) sb.AppendLine($"Estado={result.State}");
            return sb.ToString();
        }
        #endregion
    }
}
