/*
 * Applies a Redsys payment notification to a shop order under a per-order lock and returns an
 * outcome telling the caller whether the order was found and which payment state resulted. After
 * taking the lock, the order is reloaded and checked for deletion and payment method. It is then
 * matched to a stored attempt by the Redsys order number, and the attempt's transaction type
 * decides how the response is resolved into a state. Amount and currency must match the attempt
 * before anything is applied, and the attempt list is saved back on the order whenever its state
 * changes. Paid or authorized results update transaction fields, notes and payment status through
 * the order processing service, while failures and cancellations only add notes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Core.Domain.Catalog;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using Microsoft.AspNetCore.Html;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services
{
    public partial class RedsysPaymentManager : IRedsysPaymentManager
    {
        /// <summary>
        /// The outcome is seeded from the notification before any check, so even a not-found result
        /// carries the order number and response. Callers read NotFound to tell an unknown or
        /// foreign order from a processed one. State may differ from what Redsys sent, for example
        /// Paid when the order is already settled.
        /// </summary>
        private async Task<RedsysProcessOutcome> ApplyResultToOrderAsync(Order order, RedsysResult result)
        {
            var outcome = new RedsysProcessOutcome
            {
                Order = order,
                OrderNumber = result.OrderNumber,
                Response = result.Response
            };

            if (order == null)
            {
                outcome.NotFound = true;
                return outcome;
            }

            // The lock is keyed by OrderGuid with a 30000 ms timeout, so two notifications for the
            // same order are applied one after the other. The whole read, check and write sequence
            // below must stay inside it.
            using (await RedsysOrderLock.LockAsync(order.OrderGuid, 30000))
            {
                // Re-read the order once the lock is held.
                order = await orderService.GetOrderByIdAsync(order.Id);
                // outcome.Order is replaced so the caller sees the fresh copy, or null when the
                // order has disappeared since the first read.
                outcome.Order = order;

                if (order == null || order.Deleted)
                {
                    outcome.NotFound = true;
                    return outcome;
                }

                // Only orders whose payment method equals this plugin's system name, compared
                // case-insensitively, are changed; any other order is logged and reported as not
                // found.
                if (!string.Equals(order.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
                {
                    await logger.WarningAsync($"Redsys notification {result.OrderNumber} rejected for order {order.Id} because its payment method is {order.PaymentMethodSystemName}.");
                    outcome.NotFound = true;
                    return outcome;
                }

                // An order can hold several attempts, one per Redsys order number sent to the
                // gateway. The match on result.OrderNumber is ordinal and case-sensitive.
                var attempts = await GetOrderAttemptsAsync(order);
                var attempt = attempts.FirstOrDefault(x => string.Equals(x.OrderNumber, result.OrderNumber, StringComparison.Ordinal));
                if (attempt == null)
                {
                    await logger.WarningAsync($"Redsys notification {result.OrderNumber} has no stored attempt on order {order.Id}.");
                    outcome.NotFound = true;
                    return outcome;
                }

                // The state depends on the attempt's stored transaction type as well as on the
                // response, so the same response can resolve differently for different transaction
                // types.
                var state = RedsysResponseCodes.Resolve(result, attempt.TransactionType);
                outcome.State = state;

                if (state == RedsysPaymentState.Unknown)
                {
                    if (verboseLogging)
                        await LogAsync($"NOP-Redsys OrderDebug notification order={order.Id}, orderNumber={result.OrderNumber}, transaction={result.TransactionType}, response={result.Response}.");

                    // An unresolvable response changes nothing. The reported state falls back to
                    // Paid when the order is already settled, otherwise to the state last stored
                    // on the attempt.
                    outcome.State = IsSettledPaymentStatus(order.PaymentStatus) ? RedsysPaymentState.Paid : ParsePaymentState(attempt.State);
                    return outcome;
                }

                // The comparison uses the attempt's stored minor amount and numeric currency, not
                // the current order total.
                if (!MatchesAmountAndCurrency(result, attempt.AmountMinor, attempt.CurrencyNumeric))
                {
                    // Checking for AmountMismatch first makes repeated notifications idempotent:
                    // the attempt update and the note are written only on the first mismatch.
                    if (!string.Equals(attempt.State, RedsysOrderAttempt.AmountMismatch, StringComparison.Ordinal))
                    {
                        attempt.State = RedsysOrderAttempt.AmountMismatch;
                        attempt.Response = result.Response;
                        await SaveOrderAttemptsAsync(order, attempts);

                        await SaveOrderNoteAsync(order, $"Redsys notification {result.OrderNumber}: amount {RedsysCurrencyHelper.Format(result.AmountMinor, result.CurrencyNumeric)}, Redsys response {result.Response}, does not match the expected amount {RedsysCurrencyHelper.Format(attempt.AmountMinor, attempt.CurrencyNumeric)}. The payment has not been applied.", true);
                    }

                    // Reported as Unknown so the caller does not treat the mismatched payment as
                    // accepted.
                    outcome.State = RedsysPaymentState.Unknown;
                    return outcome;
                }

                // stateChanged is true when either the state name or the response differs from
                // what the attempt stores, with null responses compared as empty strings.
                var knownState = ParsePaymentState(attempt.State);
                var alreadyPaidOrAuthorized = knownState == RedsysPaymentState.Paid
                    || knownState == RedsysPaymentState.Authorized;
                var stateChanged = !string.Equals(attempt.State, state.ToString(), StringComparison.Ordinal)
                    || !string.Equals(attempt.Response ?? string.Empty, result.Response ?? string.Empty, StringComparison.Ordinal);

                // Never downgrade payment evidence already recorded for this attempt.
                if (alreadyPaidOrAuthorized && state != RedsysPaymentState.Paid && state != RedsysPaymentState.Authorized)
                {
                    // Clearing stateChanged here also suppresses the notes and order updates in
                    // the switch below, so a late failure for a paid attempt leaves no trace on
                    // the order.
                    state = knownState;
                    outcome.State = knownState;
                    stateChanged = false;
                }
                else if (stateChanged && state != RedsysPaymentState.Pending)
                {
                    // Pending is never written to the attempt, so a stored state is not
                    // overwritten by a pending one. Response is saved together with State so the
                    // next stateChanged check compares both.
                    attempt.State = state.ToString();
                    attempt.Response = result.Response;
                    await SaveOrderAttemptsAsync(order, attempts);
                }

                if (verboseLogging)
                    await LogAsync($"NOP-Redsys OrderDebug notification order={order.Id}, paymentStatus={order.PaymentStatus}, orderNumber={result.OrderNumber}, source={result.Source}, notificationState={state}, previousState={knownState}, replaceFinalState={stateChanged}, authorizationTransactionId={order.AuthorizationTransactionId}");

                switch (state)
                {
                    case RedsysPaymentState.Paid:
                    case RedsysPaymentState.Authorized:
                        // A settled or voided order never takes a second payment. A notice is
                        // saved only when the approval is for a different Redsys order number and
                        // is new for its attempt.
                        if (IsSettledPaymentStatus(order.PaymentStatus) || order.PaymentStatus == PaymentStatus.Voided)
                        {
                            // The order already holds a settled or voided payment.
                            if (string.Equals(order.AuthorizationTransactionId, result.OrderNumber, StringComparison.Ordinal))
                            {
                                return outcome;
                            }

                            if (stateChanged)
                            {
                                await SaveOrderNoteAsync(order, $"Redsys/Sermepa OperacionDenegada {result.OrderNumber}: {RedsysCurrencyHelper.Format(result.AmountMinor, result.CurrencyNumeric)}, status {state}, current payment status {order.PaymentStatus} and transaction {order.AuthorizationTransactionId}.", true);
                            }
                            return outcome;
                        }

                        // A repeated notification for the attempt already recorded on the order
                        // has nothing new to apply.
                        if (!stateChanged && string.Equals(order.AuthorizationTransactionId, result.OrderNumber, StringComparison.Ordinal))
                        {
                            return outcome;
                        }

                        // AuthorizationTransactionId is the value CaptureAsync later sends as the
                        // Redsys order number. For example, response "X" with description "Y"
                        // gives result "X Y", while an empty description trims to "X"; each value
                        // passes through TruncateTrimmed with a limit of 400.
                        order.AuthorizationTransactionId = result.OrderNumber;
                        order.AuthorizationTransactionCode = TruncateTrimmed(result.AuthorisationCode, 400);
                        order.AuthorizationTransactionResult = TruncateTrimmed((result.Response + " " + result.ResponseDescription).Trim(), 400);
                        // Only Paid fills the capture fields; an Authorized order keeps them empty
                        // until a capture is made.
                        if (state == RedsysPaymentState.Paid)
                        {
                            order.CaptureTransactionId = result.OrderNumber;
                            order.CaptureTransactionResult = TruncateTrimmed(result.Response, 400);
                        }
                        await orderService.UpdateOrderAsync(order);

                        await SaveOrderNumberAsync(order, result.OrderNumber);

                        await SaveOrderNoteAsync(order, BuildResultSummary(result), false);

                        await EnsureOrderPaymentMethodPersistedAsync(order, await GetPaymentMethodDisplayNameAsync(result, attempt.Method));

                        // Reloaded after the notes and payment method update, so the status checks
                        // and the note builder below see the stored order.
                        order = await orderService.GetOrderByIdAsync(order.Id);
                        var note = await BuildIpnOrderNoteMessageAsync(result, attempt, state, order);
                        // A non-null note from BuildIpnOrderNoteMessageAsync stops processing: it
                        // is saved and the payment status is left unchanged.
                        if (note != null)
                        {
                            await SaveOrderNoteAsync(order, note, true);
                            outcome.Order = order;
                            return outcome;
                        }

                        if (state == RedsysPaymentState.Paid)
                        {
                            // When the order processing service refuses the change, the order's
                            // current order and payment status are recorded in a note instead of
                            // forcing it.
                            if (orderProcessingService.CanMarkOrderAsPaid(order))
                            {
                                await orderProcessingService.MarkOrderAsPaidAsync(order);
                            }
                            else
                            {
                                await SaveOrderNoteAsync(order, $"Redsys notification {result.OrderNumber} received with status OK, but the order cannot be marked as paid. Order status {order.OrderStatus}, payment status {order.PaymentStatus}.", true);
                            }
                        }
                        else if (orderProcessingService.CanMarkOrderAsAuthorized(order))
                        {
                            await orderProcessingService.MarkAsAuthorizedAsync(order);
                            await SaveOrderNoteAsync(order, $"Redsys operation {result.OrderNumber}: the payment has been authorized.", false);
                        }
                        else
                        {
                            await SaveOrderNoteAsync(order, $"Redsys operation {result.OrderNumber} authorized, but the order cannot be marked as authorized. Order status {order.OrderStatus}, payment status {order.PaymentStatus}.", true);
                        }

                        // Re-read so the outcome carries the status written by
                        // MarkOrderAsPaidAsync or MarkAsAuthorizedAsync.
                        outcome.Order = await orderService.GetOrderByIdAsync(order.Id);
                        return outcome;

                    case RedsysPaymentState.Failed:
                    case RedsysPaymentState.Canceled:
                        if (stateChanged)
                        {
                            // Written only when the state or response is new for the attempt. For
                            // example, Canceled with response "X" and no description gives "...
                            // was cancelled by the customer, Redsys response X." because TrimEnd
                            // drops the trailing space before the period is added.
                            var customerNote = $"Redsys notification {result.OrderNumber} {(state == RedsysPaymentState.Canceled ? "was cancelled by the customer" : "was not completed")}, Redsys response {result.Response} {result.ResponseDescription}".TrimEnd() + ".";
                            if (IsSettledPaymentStatus(order.PaymentStatus))
                                customerNote += " The order keeps the previous successful payment.";
                            await SaveOrderNoteAsync(order, customerNote, false);
                        }

                        // A failed later attempt does not undo an earlier successful payment; the
                        // outcome then reports Paid.
                        if (IsSettledPaymentStatus(order.PaymentStatus))
                        {
                            outcome.State = RedsysPaymentState.Paid;
                        }
                        return outcome;

                    default:
                        // Pending and any other state leave the order untouched, reporting Paid
                        // only if the order is already settled.
                        if (IsSettledPaymentStatus(order.PaymentStatus))
                        {
                            outcome.State = RedsysPaymentState.Paid;
                        }
                        return outcome;
                }
            }
        }
    }
}
