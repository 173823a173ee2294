/*
 * Reads a customer's stored pending Redsys payment from JSON and builds a Nop order for one
 * checkout attempt. LoadPendingPaymentAsync always returns a non-null record whose Attempts list
 * holds only entries with an order number. ResolveOrderAsync packs the customer, warnings, attempt
 * and result into an OrderCompletionContext, picks the store, and lets that context create the
 * order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using Newtonsoft.Json;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    /// <summary>
    /// Empty or whitespace text yields a new empty record; customerId and storeId are used only in
    /// the warning log.
    /// </summary>
    public virtual async Task<RedsysPendingPayment> LoadPendingPaymentAsync(string value, int customerId, int storeId)
    {
        if (string.IsNullOrWhiteSpace(value))
            return new RedsysPendingPayment();

        try
        {
            var pendingPayment = JsonConvert.DeserializeObject<RedsysPendingPayment>(value) ?? new RedsysPendingPayment();
            pendingPayment.Attempts ??= new List<RedsysPendingAttempt>();
            pendingPayment.Attempts.RemoveAll(attempt => attempt == null || string.IsNullOrWhiteSpace(attempt.OrderNumber));
            return pendingPayment;
        }
        catch (Exception exception)
        {
            // Malformed JSON is not rethrown: it is logged as a warning with the customer, store
            // and exception message, and an empty record is returned.
            await logger.WarningAsync($"{StringDecoder.DecodeString("ţ<䪦推赪㥬⑮軯鬱愳ᨵ было⩷캹틻㦽㭿熁뱃뿅䁇镉⅋ꅍ㙏ꭑ嵓힕믗㕙못磛ട駝ꅟ螡㉣ծ먧㵩Ⱬԭǯ᝱፳䙵嵷荹㹻썽牿鍁줃꽅湇㭉ꍋ㵍咏偑딓ᕕ➗⡙㝛䥝騟㥡婣봥跧㍩꩛蘭숯⭱閳ꭵ᥷项suૻ૽૿", 61149)}{customerId}{StringDecoder.DecodeString("", 60931)}{storeId}{StringDecoder.DecodeString("", 62419)}{exception.Message}");
            return new RedsysPendingPayment();
        }
    }

    private async Task<Order> ResolveOrderAsync(Customer customer, IList<string> warnings, RedsysPendingAttempt attempt, RedsysResult result)
    {
        var context = new OrderCompletionContext
        {
            manager = this,
            customer = customer,
            warnings = warnings,
            attempt = attempt,
            result = result
        };

        var store = await storeService.GetStoreByIdAsync(context.attempt.StoreId);
        // If the attempt's store id matches no store, the current store is used instead.
        store ??= await storeContext.GetCurrentStoreAsync();
        context.store = store;

        return await ExecuteWithAttemptCultureAsync(context.attempt, context.customer, context.CreateOrderFromAttemptAsync);
    }
}
