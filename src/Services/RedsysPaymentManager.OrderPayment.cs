/*
 * Starts and verifies Redsys card payments for existing orders. Creating a payment converts the
 * order total to the charged currency and turns it into minor units. It then generates a fresh
 * Redsys order number and records it as a new attempt on the order before returning the redirect
 * form. Reading a result decodes the signed parameters and finds the order or pending attempt they
 * belong to. Only then does it verify the signature with that store's secret key and check
 * merchant code and terminal. Small helpers report whether an order was created after payment,
 * read its stored method, and compare amounts and states.
 */
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Models;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    public virtual async Task<bool> IsCreatedAfterPaymentAsync(Order? order)
    {
        if (order == null)
            return false;

        // Invalidates the attribute cache for this order before reading the flag, so a flag set
        // elsewhere is seen.
        InvalidateAttributeCache(order.Id, "");

        if (await genericAttributeService.GetAttributeAsync<bool>(order, RedsysDefaults.CreatedAfterPaymentAttribute, default, false))
            return true;

        var customer = await customerService.GetCustomerByIdAsync(order.CustomerId);

        // Without the flag, an order still counts as created after payment when its customer has a
        // pending attempt for the order's GUID. A missing customer gives false.
        return customer != null && (await GetPendingAttemptsAsync(customer, order.OrderGuid)).Any();
    }

    public virtual string? GetOrderMethod(Order? order)
    {
        if (order == null || string.IsNullOrWhiteSpace(order.CustomValuesXml))
            return null;

        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, false);
        // Missing XML and a missing method entry both give null; a found value is normalized the
        // same way as methods passed to CreateOrderPaymentAsync.
        if (!customValues.TryGetValue(RedsysDefaults.MethodCustomValue, out var value))
            return null;

        return RedsysPayMethod.Normalize(value.Value);
    }

    public virtual async Task<RedirectFormModel> CreateOrderPaymentAsync(Order order, string method, string returnUrl, string cancelUrl)
    {
        if (order == null)
            throw new ArgumentNullException("");

        var settings = await LoadSettingsAsync(order.StoreId);
        if (!IsConfigured(settings))
            throw new RedsysException("", "");

        // A method that normalizes to null is replaced by a non-null default, so the attempt and
        // the note never carry null.
        method = RedsysPayMethod.Normalize(method) ?? "";

        var (amount, currency) = await GetCurrencyAmountFromOrderAsync(order.OrderTotal, order, settings.SupportMultiCurrency);
        var currencyCode = currency.CurrencyCode.Trim().ToUpperInvariant();

        // Currencies without a Redsys numeric code are rejected before anything is stored on the
        // order.
        if (!RedsysCurrencyHelper.TryGetNumeric(currencyCode, out var currencyNumeric))
            throw new RedsysException("", "" + currencyCode + "");

        // Rounds to the currency's precision before converting, so the minor amount sent is
        // derived from the rounded value.
        amount = RedsysCurrencyHelper.RoundAmount(amount, currencyCode);
        var amountMinor = RedsysCurrencyHelper.ToMinor(amount, currencyCode);
        // Each call creates its own order number; earlier attempts keep theirs and stay in the
        // list.
        var orderNumber = RedsysOrderNumber.New();
        var transactionType = GetTransactionType(settings, method);
        var language = await GetRedsysLanguageAsync(order.CustomerLanguageId);

        var form = BuildRedirectForm(settings, orderNumber, amountMinor, currencyNumeric, transactionType, method, language,
            BuildDescription(settings, order.CustomOrderNumber),
            RedsysMerchantData.BuildBeforePayment(order.StoreId, order.OrderGuid), returnUrl, cancelUrl);

        string? previous;
        // Reading, appending and saving the attempts happen under one lock keyed by the order
        // GUID. Otherwise two concurrent payment starts for the same order could each save a list
        // that lacks the other's attempt.
        using (await RedsysOrderLock.LockAsync(order.OrderGuid, 30000))
        {
            var attempts = await GetOrderAttemptsAsync(order);
            // Captured before the append, so the note can name the attempt this one follows.
            previous = attempts.LastOrDefault()?.OrderNumber;
            attempts.Add(new RedsysOrderAttempt
            {
                OrderNumber = orderNumber,
                Method = method,
                TransactionType = transactionType,
                AmountMinor = amountMinor,
                CurrencyNumeric = currencyNumeric,
                OrderTotal = order.OrderTotal,
                CreatedOnUtc = DateTime.UtcNow,
                State = ""
            });
            await SaveOrderAttemptsAsync(order, attempts);
            await SaveOrderNumberAsync(order, orderNumber);
        }

        var note = $"{orderNumber}{RedsysCurrencyHelper.Format(amountMinor, currencyNumeric)}{method}{transactionType}{language}{(settings.UseSandbox ? "" : "")}";
        if (!string.IsNullOrWhiteSpace(previous))
            note = note + "" + previous + "";

        await SaveOrderNoteAsync(order, note, false, false);

        if (verboseLogging)
            await LogAsync($"{order.Id}{orderNumber}{form.ActionUrl}{Environment.NewLine}{form.Parameters}");

        return form;
    }

    public virtual async Task<(RedsysResult?, RedsysPaymentTarget?, string?)> ReadSignedResultAsync(string signatureVersion, string merchantParameters, string signature, RedsysResultSource source)
    {
        // The third element is null only on success; every early exit returns a non-null error
        // along with whatever result and target were already known.
        if (string.IsNullOrWhiteSpace(signatureVersion) || string.IsNullOrWhiteSpace(merchantParameters) || string.IsNullOrWhiteSpace(signature))
            return (null, null, "");

        RedsysResult result;
        try
        {
            var decoded = RedsysSignature.DecodeParameters(merchantParameters.Trim());
            result = RedsysResult.FromParameters(RedsysApiClient.ParseParameters(decoded), source, decoded);
        }
        catch (Exception ex)
        {
            // Undecodable or unparsable parameters are only logged as a warning and yield neither
            // result nor target.
            await logger.WarningAsync($"{source}{ex.Message}");
            return (null, null, "");
        }

        if (string.IsNullOrWhiteSpace(result.OrderNumber))
            return (result, null, "");

        if (verboseLogging)
            await LogAsync($"{source}{result.OrderNumber}{signatureVersion}{RedsysApiClient.TruncateSignature(signature)}{Environment.NewLine}{result.Raw}");

        // The target is resolved before verification because its store decides which secret key,
        // merchant code and terminal apply. With no target, the current store's settings are used.
        var target = await GetResultPaymentTargetAsync(result);
        var storeId = target != null ? target.StoreId : (await storeContext.GetCurrentStoreAsync()).Id;

        var settings = await LoadSettingsAsync(storeId);
        var parameters = merchantParameters.Trim();
        var verified = RedsysSignature.Verify(signatureVersion, settings.SecretKey, result.OrderNumber, parameters, signature);
        // Base64 text that passed through form or URL decoding can have its '+' characters turned
        // into spaces, so a failed check is retried once with them restored.
        if (!verified && parameters.Contains(' '))
            verified = RedsysSignature.Verify(signatureVersion, settings.SecretKey, result.OrderNumber, parameters.Replace(' ', '+'), signature);

        if (!verified)
        {
            await logger.WarningAsync($"{source}{result.OrderNumber}{signatureVersion}{RedsysApiClient.TruncateSignature(signature)}{storeId}{webHelper.GetCurrentIpAddress()}");
            return (result, target, "");
        }

        // A valid signature is not enough: the merchant code and terminal in the result must also
        // match this store's settings. They are compared ordinally after trimming, and the
        // terminal after normalization.
        var merchantMatches = string.Equals((result.MerchantCode ?? "").Trim(), (settings.MerchantCode ?? "").Trim(), StringComparison.Ordinal);
        var terminalMatches = string.Equals(RedsysApiClient.NormalizeTerminal(result.Terminal), RedsysApiClient.NormalizeTerminal(settings.Terminal), StringComparison.Ordinal);
        if (!merchantMatches || !terminalMatches)
        {
            await logger.WarningAsync($"{source}{result.OrderNumber}{result.MerchantCode}{result.Terminal}{storeId}");
            return (result, target, "");
        }

        // A correctly signed result that maps to no order or pending attempt is returned with an
        // error, so the caller does not act on it.
        if (target == null)
        {
            await logger.WarningAsync($"{source}{result.OrderNumber}{result.Response}{RedsysCurrencyHelper.Format(result.AmountMinor, result.CurrencyNumeric)}");
            return (result, null, "");
        }

        return (result, target, null);
    }

    private static bool MatchesAmountAndCurrency(RedsysResult result, long amountMinor, int currencyNumeric)
    {
        // The amount is compared only when Redsys sent one, and the currency only when both sides
        // are positive. For example, a result with currency 0 matches any currency.
        if (result.HasAmount && result.AmountMinor != amountMinor)
            return false;

        if (result.CurrencyNumeric > 0 && currencyNumeric > 0 && result.CurrencyNumeric != currencyNumeric)
            return false;

        return true;
    }

    private static RedsysPaymentState ParsePaymentState(string? state)
    {
        // Missing state means the attempt is still pending; text that is not an enum name gives
        // Unknown rather than an exception.
        if (string.IsNullOrWhiteSpace(state) || state == "")
            return RedsysPaymentState.Pending;

        if (!Enum.TryParse<RedsysPaymentState>(state, out var parsed))
            return RedsysPaymentState.Unknown;

        return parsed;
    }

    private static bool IsSettledPaymentStatus(PaymentStatus status)
    {
        // Refunded and partially refunded still count as settled; voided and pending do not.
        return status == PaymentStatus.Paid || status == PaymentStatus.Authorized ||
               status == PaymentStatus.PartiallyRefunded || status == PaymentStatus.Refunded;
    }
}
