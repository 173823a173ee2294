/*
 * Declares the operations of a Redsys payment manager for the plugin: loading settings, listing
 * payment methods, starting order and cart payments, reading signed results, refreshing state, and
 * capturing, refunding and voiding payments. Many members take a RedsysPaymentSettings value, so
 * callers usually get one from LoadSettingsAsync for a store id and pass it in.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Models;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public interface IRedsysPaymentManager
{
    Task<RedsysPaymentSettings> LoadSettingsAsync(int storeId);
    bool IsConfigured(RedsysPaymentSettings settings);
    string GetRedirectUrl(RedsysPaymentSettings settings);
    string GetNotificationUrl();
    /// <summary>
    /// This overload takes a currency code and amount directly, while the two async variants below
    /// take a cart or an order instead.
    /// </summary>
    IList<string> GetAvailableMethods(RedsysPaymentSettings settings, string currencyCode, decimal amount);
    Task<IList<string>> GetAvailableMethodsForCartAsync(IList<ShoppingCartItem> cart, RedsysPaymentSettings settings);
    Task<IList<string>> GetAvailableMethodsForOrderAsync(Order order, RedsysPaymentSettings settings);
    Task<string> GetMethodNameAsync(string method);
    Task<(decimal Amount, Currency Currency)> GetCurrencyAmountFromOrderAsync(decimal amount, Order order, bool supportMultiCurrency);
    Task<IList<RedsysOrderAttempt>> GetOrderAttemptsAsync(Order order);
    Task<bool> IsCreatedAfterPaymentAsync(Order order);
    string GetOrderMethod(Order order);
    Task<RedirectFormModel> CreateOrderPaymentAsync(Order order, string method, string returnUrl, string cancelUrl);
    /// <summary>
    /// Result, Target and Error come back together in one tuple, so a caller can check all three
    /// after a single await.
    /// </summary>
    Task<(RedsysResult Result, RedsysPaymentTarget Target, string Error)> ReadSignedResultAsync(string signatureVersion, string merchantParameters, string signature, RedsysResultSource source);
    Task<RedsysProcessOutcome> ProcessResultAsync(RedsysResult result, RedsysPaymentTarget target);
    /// <summary>
    /// Both refresh methods return the same RedsysProcessOutcome type as ProcessResultAsync, so
    /// callers can handle outcomes from any of the three in one way.
    /// </summary>
    Task<RedsysProcessOutcome> RefreshOrderAsync(Order order, bool query);
    Task<RedsysProcessOutcome> RefreshCheckoutAsync(Customer customer, Guid orderGuid, bool query);
    Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Customer customer, Store store);
    Task<RedsysCartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, RedsysPaymentSettings settings);
    /// <summary>
    /// The quote passed in is of the type BuildCartQuoteAsync returns, and the redirect form comes
    /// back paired with a RedsysPendingAttempt.
    /// </summary>
    Task<(RedirectFormModel RedirectForm, RedsysPendingAttempt Attempt)> StartCartPaymentAsync(RedsysCartQuote quote, IList<ShoppingCartItem> cart, Customer customer, Store store, string method, string returnUrl, string cancelUrl);
    Task<IList<RedsysPendingAttempt>> GetPendingAttemptsAsync(Customer customer, Guid orderGuid);
    /// <summary>
    /// note and response default to null, so callers may pass only customer, order number and
    /// state.
    /// </summary>
    Task MarkPendingAttemptAsync(Customer customer, string orderNumber, string state, string note = null, string response = null);
    /// <summary>
    /// Capture, refund and void take and return the request and result types from
    /// Nop.Services.Payments.
    /// </summary>
    Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
    Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
    Task<IList<(string Type, string Message)>> TestConnectionAsync(RedsysPaymentSettings settings);
    /// <summary>
    /// error and displayToCustomer both default to false.
    /// </summary>
    Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);
}
