/*
 * Refunds and voids Redsys payments for orders. Both use the order's authorization transaction id
 * as the Redsys order number and build an operation with the amount in minor units and the
 * currency code. They send it and accept only the expected response code before setting the new
 * payment status and adding an order note. Refunds are guarded by a short-lived cache flag per
 * order, so a second refund cannot start while one is running or just finished. Errors never
 * escape: Redsys errors become a localized message, and other exceptions become their inner or own
 * message.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        var result = new RefundPaymentResult();
        var order = refundPaymentRequest.Order;
        var settings = await LoadSettingsAsync(order.StoreId);
        // Without the Redsys order number no operation can be addressed, so the refund stops with
        // an error.
        var orderNumber = order.AuthorizationTransactionId?.Trim();
        if (string.IsNullOrWhiteSpace(orderNumber))
        {
            result.AddError(StringDecoder.DecodeString("", 60772));
            return result;
        }

        var cacheKey = new CacheKey(string.Format(RedsysDefaults.RefundInProgressCacheKey, order.Id))
        {
            CacheTime = 1
        };

        // The flag is set before the call and kept after success, so a repeated request within the
        // cache lifetime is rejected. Any failure removes it in the finally block.
        if (await cacheManager.GetAsync(cacheKey, () => false))
        {
            result.AddError(await GetResourceStringAsync(StringDecoder.DecodeString("", 61991)));
            return result;
        }

        await cacheManager.SetAsync(cacheKey, true);
        var success = false;
        try
        {
            var attempt = await FindOrderAttemptAsync(order);
            // Full refunds pass roundAsCharged, so the amount is computed the same way as the
            // original charge; partial amounts are not rounded that way.
            var amounts = await ComputeChargeAmountAsync(refundPaymentRequest.AmountToRefund, order, settings, attempt, !refundPaymentRequest.IsPartialRefund);
            var amountMinor = amounts.Minor;
            var currencyNumeric = amounts.Numeric;
            // Zero or negative amounts are refused; this early return still runs the finally
            // block, which clears the flag.
            if (amountMinor <= 0)
            {
                result.AddError(StringDecoder.DecodeString("", 60048));
                return result;
            }

            var parameters = BuildOperationParameters(settings, orderNumber, amountMinor, currencyNumeric, StringDecoder.DecodeString("", 62268));
            var answer = await apiClient.SendOperationAsync(settings, parameters);
            if (verboseLogging)
            {
                await LogAsync($"RedsysCharger — Refund consulta order {order.Id}: pedido {orderNumber} — importe {RedsysCurrencyHelper.Format(amountMinor, currencyNumeric)} — respuesta {answer.Response}");
            }

            if (!RedsysResponseCodes.Is(answer.Response, StringDecoder.DecodeString("", 60822)))
            {
                result.AddError(($"{StringDecoder.DecodeString("", 58602)}{answer.Response}{StringDecoder.DecodeString("", 57408)}{answer.ResponseDescription}").TrimEnd());
                return result;
            }

            result.NewPaymentStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;
            // A partial refund that brings the refunded total up to the order total becomes a full
            // refund. For example, a total of 100 with 60 already refunded and 40 now refunded
            // gives Refunded.
            if (order.OrderTotal == order.RefundedAmount + refundPaymentRequest.AmountToRefund)
            {
                result.NewPaymentStatus = PaymentStatus.Refunded;
            }

            success = true;
            await SaveOrderNoteAsync(order, $"Devolución Redsys OK. Pedido Redsys {orderNumber} — {RedsysCurrencyHelper.Format(amountMinor, currencyNumeric)} — respuesta {answer.Response}.", false, false);
        }
        catch (RedsysException exc)
        {
            if (verboseLogging)
            {
                await LogAsync($"RedsysCharger — Refund error order {order.Id}: {exc.Message}");
            }

            result.AddError(await GetFailureMessageAsync(exc));
        }
        catch (Exception exc)
        {
            if (verboseLogging)
            {
                await LogAsync($"RedsysCharger — Refund error order {order.Id}: {exc.Message}");
            }

            // Shows the inner exception's message when there is one, otherwise the exception's
            // own.
            result.AddError(exc.InnerException?.Message ?? exc.Message);
        }
        finally
        {
            if (!success)
            {
                await cacheManager.RemoveAsync(cacheKey);
            }
        }

        return result;
    }

    public virtual async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        var order = voidPaymentRequest.Order;
        var settings = await LoadSettingsAsync(order.StoreId);
        var orderNumber = order.AuthorizationTransactionId?.Trim();
        if (string.IsNullOrWhiteSpace(orderNumber))
        {
            result.AddError(StringDecoder.DecodeString("", 60195));
            return result;
        }

        try
        {
            var attempt = await FindOrderAttemptAsync(order);
            long amountMinor;
            int currencyNumeric;
            // The stored attempt amount and currency are used only when both are positive;
            // otherwise both are recomputed from the order total, rounded as charged.
            if (attempt != null && attempt.AmountMinor > 0 && attempt.CurrencyNumeric > 0)
            {
                amountMinor = attempt.AmountMinor;
                currencyNumeric = attempt.CurrencyNumeric;
            }
            else
            {
                var fallback = await ComputeChargeAmountAsync(order.OrderTotal, order, settings, attempt, true);
                amountMinor = fallback.Minor;
                currencyNumeric = fallback.Numeric;
            }

            var parameters = BuildOperationParameters(settings, orderNumber, amountMinor, currencyNumeric, StringDecoder.DecodeString("", 58623));
            var answer = await apiClient.SendOperationAsync(settings, parameters);
            if (verboseLogging)
            {
                await LogAsync($"RedsysCharger — Void consulta order {order.Id}: pedido {orderNumber} — importe {RedsysCurrencyHelper.Format(amountMinor, currencyNumeric)} (moneda {currencyNumeric}) — respuesta {answer.Response}");
            }

            if (!RedsysResponseCodes.Is(answer.Response, StringDecoder.DecodeString("", 62172)))
            {
                result.AddError(($"{StringDecoder.DecodeString("", 60933)}{answer.Response}{StringDecoder.DecodeString("", 58300)}{answer.ResponseDescription}").TrimEnd());
                return result;
            }

            // Unlike refunds, voids have no in-progress flag; a success marks the payment Voided
            // and adds a note with the amount.
            result.NewPaymentStatus = PaymentStatus.Voided;
            await SaveOrderNoteAsync(order, $"Pre-autorización anulada. Pedido Redsys {orderNumber} — {RedsysCurrencyHelper.Format(amountMinor, currencyNumeric)} — respuesta {answer.Response}.", false, false);
        }
        catch (RedsysException exc)
        {
            if (verboseLogging)
            {
                await LogAsync($"RedsysCharger — Void error order {order.Id}: {exc.Message}");
            }

            result.AddError(await GetFailureMessageAsync(exc));
        }
        catch (Exception exc)
        {
            if (verboseLogging)
            {
                await LogAsync($"RedsysCharger — Void error order {order.Id}: {exc.Message}");
            }

            result.AddError(exc.InnerException?.Message ?? exc.Message);
        }

        return result;
    }
}
