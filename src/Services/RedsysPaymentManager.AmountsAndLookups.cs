/*
 * Helpers of the payment manager for amounts and lookups. They choose the currency and amount to
 * charge for an order, turn an amount into Redsys minor units and an ISO numeric currency code,
 * and turn a RedsysException into a message for the admin. They also find the payment attempt that
 * matches an order's authorization id, name the payment method shown for a result, and load a
 * customer's pending payment for a store from a generic attribute.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
 
namespace MelveVo.Plugin.Payments.RedsysPayment.Services
{
    public partial class RedsysPaymentManager : IRedsysPaymentManager
    {
        #region method Level diagnostics helpers ---------------------------------------------------
 
        /// <summary>
        /// By default the amount is charged as given, in the primary store currency. With
        /// multi-currency on and a known customer currency, it is multiplied by the order's rate.
        /// For example, 10.00 at a rate of 1.1 gives 11.000, which becomes 11.00 when rounding is
        /// on.
        /// </summary>
        private async Task<(decimal Amount, Currency PaymentCurrency)> ResolvePaymentCurrencyAsync(
            decimal amount,
            Order order,
            bool supportMultiCurrency)
        {
            // The trace is always built but only written when verbose logging is enabled.
            var diag = new StringBuilder();
            diag.AppendLine($"MultiC check amount={amount} orderCustomerCurr={order.CustomerCurrencyCode} orderRate={order.CurrencyRate} supportMultiCurrency={supportMultiCurrency}");
 
            var primaryStoreCurrency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
            var paymentCurrency = primaryStoreCurrency;
            diag.AppendLine($"  payCurrency=store={paymentCurrency.CurrencyCode}");
 
            if (supportMultiCurrency)
            {
                var customerCurrency = await currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
                // An unknown customer currency code leaves both the store currency and the
                // unconverted amount in place.
                if (customerCurrency is not null)
                {
                    paymentCurrency = customerCurrency;
                    diag.AppendLine($"  -> using customer currency={paymentCurrency.CurrencyCode}");
                    amount *= order.CurrencyRate;
                    diag.AppendLine($"  after rateMul: amount={amount}");
                }
            }
 
            // The amount is rounded in the currency that will be charged, so it follows the host's
            // rounding rules for that currency.
            if (shoppingCartSettings.RoundPricesDuringCalculation)
            {
                amount = await priceCalculationService.RoundPriceAsync(amount, paymentCurrency);
                diag.AppendLine($"  after rounding: amount={amount}");
            }
 
            if (verboseLogging)
            {
                await LogAsync(diag.ToString());
            }
 
            return (amount, paymentCurrency);
        }
 
        #endregion
 
        #region method Convert order amount + currency to <Redsys minor units, ISO numeric>------
 
        /// <summary>
        /// When an attempt exists, its charged currency is looked up and passed to
        /// ConvertOrderAmountAsync, so the amount stays in the currency originally charged. The
        /// numeric code comes from the attempt if set, otherwise from the currency code. The amount
        /// then goes through RedsysCurrencyHelper.ToMinor with that code.
        /// </summary>
        private async Task<(long Minor, int Numeric)> ComputeChargeAmountAsync(
            decimal orderAmount,
            Order order,
            RedsysPaymentSettings settings,
            RedsysOrderAttempt? attempt,
            bool roundAsCharged = false)
        {
            var chargedCode = attempt != null
                ? RedsysCurrencyHelper.GetCode(attempt.CurrencyNumeric)
                : null;
            var (amount, currencyCode) = await ConvertOrderAmountAsync(orderAmount, order, settings, chargedCode, roundAsCharged);
            // A missing attempt, or a stored numeric of 0 or less, counts as having no numeric
            // code.
            int numeric = attempt?.CurrencyNumeric ?? 0;
            // The code lookup only runs when no numeric code is known. A currency without a Redsys
            // numeric stops the charge with InvalidCurrency.
            if (numeric <= 0 && !RedsysCurrencyHelper.TryGetNumeric(currencyCode, out numeric))
            {
                throw new RedsysException("InvalidCurrency",
                    $"Currency {currencyCode} has no Redsys ISO-4217 numeric equivelant.");
            }
            return (RedsysCurrencyHelper.ToMinor(amount, currencyCode), numeric);
        }
 
        #endregion
 
        #region method Describe error code ----------------------------------------------------------
 
        /// <summary>
        /// The order of checks matters. The two specific codes get localized texts, then any other
        /// SIS code gets the admin text. Everything else, including an empty code, falls back to
        /// the exception message.
        /// </summary>
        internal async Task<string> GetFailureMessageAsync(RedsysException exc)
        {
            if (exc.Is(RedsysErrorCodes.SignatureInvalid))
            {
                return await GetResourceStringAsync("RedCorrienteRedsys.KeyErrors.Auths");
            }
            if (exc.Is(RedsysErrorCodes.EcommerceDisabled))
            {
                return await GetResourceStringAsync("RedCorrienteRedsys.KeyErrors.Service");
            }
            if (!string.IsNullOrWhiteSpace(exc.Code) &&
                exc.Code.StartsWith("SIS", StringComparison.OrdinalIgnoreCase))
            {
                // SIS* codes are admin/connection failures reported by Redsys.
                return RedsysResponseCodes.GetAdminErrorText(exc.Code, exc.Description);
            }
            return exc.Message;
        }
 
        #endregion
 
        #region method Order attempt lookup ---------------------------------------------------------
 
        /// <summary>
        /// The order's AuthorizationTransactionId holds the Redsys order number. Only that side is
        /// trimmed, and the match is exact and case-sensitive. With no number, or no matching
        /// attempt, the method returns null.
        /// </summary>
        private async Task<RedsysOrderAttempt> FindOrderAttemptAsync(Order order)
        {
            var orderNumber = order.AuthorizationTransactionId?.Trim();
            if (string.IsNullOrWhiteSpace(orderNumber))
            {
                return null;
            }
            var attempts = await GetOrderAttemptsAsync(order);
            return attempts.FirstOrDefault(attempt => attempt.OrderNumber == orderNumber);
        }
 
        #endregion
 
        #region method Payment method display name --------------------------------------------------
 
        /// <summary>
        /// Bizum is decided first: from the result, or, for a status-query result, from the stored
        /// method. Card brands are ignored for query results. For other results, a known brand is
        /// formatted into "Card ({0})". Otherwise the stored method chooses between Bizum and the
        /// default card name.
        /// </summary>
        private async Task<string> GetPaymentMethodDisplayNameAsync(RedsysResult result, string method)
        {
            if (RedsysResponseCodes.IsBizumPayment(result) ||
                (result.Source == RedsysResultSource.Query && RedsysPayMethod.IsBizum(method)))
            {
                return await GetResourceStringAsync("RedCorrienteRedsys.PaymentMethod.Bizum");
            }
 
            var cardBrandName = result.Source == RedsysResultSource.Query
                ? null
                : RedsysResponseCodes.GetCardBrand(result.CardBrand);
            if (!string.IsNullOrEmpty(cardBrandName))
            {
                return string.Format(await GetResourceStringAsync("RedCorrienteRedsys.PaymentMethod.Card"), cardBrandName);
            }
 
            return RedsysPayMethod.IsBizum(method)
                ? await GetResourceStringAsync("RedCorrienteRedsys.PaymentMethod.Bizum")
                : await GetResourceStringAsync("RedCorrienteRedsys.PaymentMethod.Default");
        }
 
        #endregion
 
        #region method Pending payment by store -----------------------------------------------------
 
        /// <summary>
        /// A null customer yields an empty pending payment instead of null. The attribute is read
        /// for the given store only, so each store keeps its own pending payment.
        /// </summary>
        private async Task<RedsysPendingPayment> FindPendingPaymentByStoreAsync(Customer customer, int storeId)
        {
            if (customer == null)
            {
                return new RedsysPendingPayment();
            }
            var value = await genericAttributeService.GetAttributeAsync<string>(customer, RedsysDefaults.PendingPaymentAttribute, storeId);
            return await LoadPendingPaymentAsync(value, customer.Id, storeId);
        }
 
        #endregion
    }
}
