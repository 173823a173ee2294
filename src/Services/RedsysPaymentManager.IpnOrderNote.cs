/*
 * Builds the order note for a Redsys notification, or returns null when the amount charged still
 * matches the order and no note is needed. A language lookup picks the Redsys language from a
 * given language id, or from the working language when there is none. The note builder first
 * checks whether the order total moved since the attempt. It compares against the stored attempt
 * total when there is one, and otherwise recomputes the charge in minor units from the store
 * settings. When the total did move, it joins status, Redsys order number, the difference detail,
 * whether the order was created after payment, and paid state.
 */
using System.Security.Cryptography;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    private async Task<string> GetRedsysLanguageAsync(int languageId)
    {
        // A language id of zero or less skips the lookup, and an id with no matching language also
        // yields null, so both fall back to the working language below.
        Language? language = languageId > 0
            ? await languageService.GetLanguageByIdAsync(languageId)
            : null;

        language ??= await workContext.GetWorkingLanguageAsync();
        return RedsysLanguageHelper.Map(language?.LanguageCulture);
    }

    private async Task<string> BuildIpnOrderNoteMessageAsync(RedsysResult result, RedsysOrderAttempt attempt, RedsysPaymentState state, Order order)
    {
        // Prefers the amount Redsys reported; without one, the amount stored on the attempt feeds
        // both the note and the comparison below.
        long amountMinor = result.HasAmount ? result.AmountMinor : attempt.AmountMinor;
        string formattedAmount = RedsysCurrencyHelper.Format(amountMinor, attempt.CurrencyNumeric);
        string statusText = ((state == RedsysPaymentState.Authorized) ? "Plugins.MelveVo.Payments.RedsysPayment.IpnNote.Authorized" : "Plugins.MelveVo.Payments.RedsysPayment.IpnNote.Failed");
        string differenceNote = null;
        if (attempt.OrderTotal > 0m)
        {
            // Returns null unless the current total exceeds the attempted total by at least 0.005.
            // For example, attempted 10.00 and current 10.004 differ by 0.004, so there is no
            // note; a lower current total also returns null.
            if (order.OrderTotal - attempt.OrderTotal < 0.005m)
            {
                return null;
            }
            differenceNote = $"{formattedAmount} | attempted={FormatAmount(attempt.OrderTotal)} | current={FormatAmount(order.OrderTotal)} | Plugins.MelveVo.Payments.RedsysPayment.IpnNote.OrderTotalChanged";
        }
        else
        {
            try
            {
                RedsysPaymentSettings settings = await LoadSettingsAsync(order.StoreId);
                (long current, int _) = await ComputeChargeAmountAsync(order.OrderTotal, order, settings, attempt, true);
                // Allows one minor unit of slack: 1000 charged against a current charge of 1001
                // returns null, while 1002 builds a note.
                if (amountMinor + 1 >= current)
                {
                    return null;
                }
                differenceNote = $"{formattedAmount} | current={RedsysCurrencyHelper.Format(current, attempt.CurrencyNumeric)}";
            }
            catch (Exception ex)
            {
                // If recomputing the charge throws, the note still records the current total and
                // the error message rather than failing the notification.
                differenceNote = $"{formattedAmount} | Plugins.MelveVo.Payments.RedsysPayment.IpnNote.OrderTotalChanged {FormatAmount(order.OrderTotal)} | Plugins.MelveVo.Payments.RedsysPayment.IpnNote.CatalogPriceCheckFailed: {ex.Message}";
            }
        }
        string sentText = ((await IsCreatedAfterPaymentAsync(order)) ? "Plugins.MelveVo.Payments.RedsysPayment.IpnNote.NotSent" : "Plugins.MelveVo.Payments.RedsysPayment.IpnNote.Sent");
        string paidText = ((state == RedsysPaymentState.Authorized) ? "Plugins.MelveVo.Payments.RedsysPayment.IpnNote.Paid" : "Plugins.MelveVo.Payments.RedsysPayment.IpnNote.NotPaid");
        return $"{statusText}, {result.OrderNumber} | {differenceNote} | {sentText}, {paidText}";
    }
}
