/*
 * Handles an authorization that Redsys confirmed after the order was already saved as not placed.
 * It can reverse the charge, records the outcome on the customer's pending attempt, and reports
 * it. The reversal is a cancellation for preauthorizations and a full refund otherwise, each
 * checked against its own accepted response code. An audit text grows across every step and is
 * written both to the error log and to the verbose log. The caller's warning list is both input
 * and output: its entries explain the refund and are replaced at the end by the customer-facing
 * notes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Infrastructure;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services
{    
    public partial class RedsysPaymentManager : IRedsysPaymentManager
    {
        #region Late refund

        public async Task RefundLateCompletedAuthorizationAsync(RedsysPendingAttempt attempt, RedsysResult result, Customer customer, IList<string> warnings)
        {
            var settings = await LoadSettingsAsync(attempt.StoreId);
            var formattedAmount = RedsysCurrencyHelper.Format(attempt.AmountMinor, attempt.CurrencyNumeric);

            var logBuilder = new StringBuilder();
            logBuilder.AppendLine($"Auditoría: la orden {attempt.OrderNumber} llegó como guardada pero su consulta confirmó un pago {formattedAmount} (Ds_Response={result.Response}, tipo {attempt.TransactionType}, cliente {customer.Id}, guid {attempt.OrderGuid}, tienda {attempt.StoreId}).");

            foreach (var warning in warnings)
                logBuilder.AppendLine($"Motivo del reembolso: {warning}");

            var notes = new List<string>();
            string note = null;
            var refunded = false;

            // With RefundWhenOrderFails off, nothing is sent to Redsys and the customer-facing
            // note reports the refund as not done.
            if (settings.RefundWhenOrderFails)
            {
                var isPreauthorization = attempt.TransactionType == RedsysTransactionType.Preauthorization;

                var action = isPreauthorization ? RedsysTransactionType.Cancellation : RedsysTransactionType.Refund;
                var expectedResponseCode = isPreauthorization
                    ? RedsysResponseCodes.CancellationAccepted
                    : RedsysResponseCodes.OperationAccepted;

                try
                {
                    var response = await apiClient.SendOperationAsync(settings, BuildOperationParameters(settings, attempt.OrderNumber, attempt.AmountMinor, attempt.CurrencyNumeric, action));
                    // Any other reply code is turned into an exception so it takes the same
                    // failure path as a transport error, leaving refunded false.
                    if (!RedsysResponseCodes.Is(response.Response, expectedResponseCode))
                        throw new RedsysException(response.Response, response.ResponseDescription);

                    note = "Reembolso automático completado, Ds_Response " + response.Response;
                    refunded = true;

                    logBuilder.AppendLine($"{(isPreauthorization ? "Cancelación de preautorización" : "Reembolso total")} completado (Ds_Response {response.Response}).");

                    notes.Add(await GetResourceStringAsync(AutomaticRefundResources.ReembolsoCompletado));
                }
                catch (Exception ex)
                {
                    logBuilder.AppendLine($"{(isPreauthorization ? "La cancelación de la preautorización" : "El reembolso total")} falló: {ex.Message}");

                    notes.Add(await GetResourceStringAsync(AutomaticRefundResources.ReembolsoError));
                }
            }
            else
            {
                logBuilder.AppendLine("No se envía ningún reembolso al marcar la orden como guardada.");

                notes.Add(await GetResourceStringAsync(AutomaticRefundResources.ReembolsoError));
            }

            // Without a successful reversal, the stored note is built from the incoming warnings
            // and capped at 1000 characters. This has to happen before those warnings are cleared
            // below.
            if (note == null)
                note = TruncateTrimmed(string.Join(" ", warnings), 1000);

            try
            {
                // Updates every pending attempt of this customer that has the same Redsys order
                // number. A failure here only goes into the audit text, so the logs and notes are
                // still produced.
                await UpdatePendingAttemptsAsync(customer,
                    a => a.OrderNumber == attempt.OrderNumber,
                    tracked =>
                    {
                        if (refunded)
                        {
                            tracked.RedsysOrderStatus = RedsysOrderStatuses.Refunded;
                            // After a reversal the attempt is marked refunded and its transaction
                            // id is cleared.
                            tracked.TransactionId = string.Empty;
                        }
                        tracked.State = RedsysDefaults.PendingPaymentState;
                        // For an attempt that finished as cancelled, the note replaces the
                        // previous one; otherwise it is appended after it. Either way the result
                        // is trimmed to 1000 characters.
                        tracked.Note = TruncateTrimmed(tracked.StatusWhenFinished == OrderStatus.Cancelled ? note : $"{tracked.Note} {note}", 1000);
                        tracked.SentToNop = DateTime.UtcNow;
                    });
            }
            catch (Exception ex)
            {
                logBuilder.AppendLine($"No se pudo actualizar el estado local a reembolsado: {ex.Message}");
            }

            await logger.ErrorAsync(logBuilder.ToString());
            await LogAsync(logBuilder.ToString());

            // The refund reasons are replaced by the outcome notes, so the caller ends up holding
            // only what the customer should see.
            warnings.Clear();

            foreach (var item in notes)
                warnings.Add(item);
        }

        #endregion

        #region Triage and diagnostics

        public async Task LogAsync(string message)
        {
            // Writes only when verbose logging is on and the file logger exists; otherwise the
            // message is dropped silently.
            if (!verboseLogging || fnsLogger == null)
                return;

            await fnsLogger.LogMessageAsync(message);
        }

        public async Task WarnMissingCurrencyAsync(string currencyCode)
        {
            // TryAdd succeeds only on the first call for a given trimmed code, so each missing
            // currency is warned about once. Blank codes are ignored.
            if (string.IsNullOrWhiteSpace(currencyCode) || !warnedCurrencyCodes.TryAdd(currencyCode.Trim(), true))
                return;

            await logger.WarningAsync($"Redsys: la moneda {currencyCode} no está instalada correctamente; el pago se rechazó antes de enviarlo a Redsys.");
        }

        #endregion
    }
}
