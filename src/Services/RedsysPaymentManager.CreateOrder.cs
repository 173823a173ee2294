/*
 * Turns a paid Redsys payment attempt into a nopCommerce order for the attempt's customer and
 * store, built from that customer's current shopping cart. It checks the cart and its total, then
 * compares a freshly computed cart fingerprint with the one stored on the attempt. It places the
 * order under the attempt's order GUID, then records the payment method, customer IP, success
 * handling and order notes. Failures up to and including placement add warnings and return null;
 * failures after placement are only logged, so the created order is still returned.
 */
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    private sealed partial class OrderCompletionContext
    {
        /// <summary>
        /// Returns null only after adding at least one warning; once an order is placed it is
        /// returned even if later steps throw.
        /// </summary>
        public async Task<Order> CreateOrderFromAttemptAsync()
        {
            var cart = await manager.shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
            if (!cart.Any())
            {
                warnings.Add(await manager.GetResourceStringAsync("Redsys.Error.OrderEmptyCart"));
                return null;
            }

            // Stored before the total is calculated, so any part of the total that depends on the
            // customer's selected payment method reflects this plugin.
            await manager.genericAttributeService.SaveAttributeAsync(
                customer, NopCustomerDefaults.SelectedPaymentMethodAttribute,
                PluginLog.SystemName, store.Id);

            // Only the order total is kept from the returned tuple; the third argument includes
            // the payment method's additional fee.
            var (orderTotal, _, _, _, _, _) = await manager.orderTotalCalculationService.GetShoppingCartTotalAsync(
                cart, null, true);
            if (!orderTotal.HasValue)
            {
                warnings.Add(await manager.GetResourceStringAsync("Redsys.Error.OrderTotalCalc"));
                return null;
            }

            var fingerprint = await manager.GetFingerprintAsync(customer, store.Id, cart, orderTotal.Value, attempt.Currency);
            // A mismatch does not stop the order; it only causes the review note added further
            // down.
            var cartChanged = !string.Equals(fingerprint, attempt.Fingerprint, StringComparison.Ordinal);

            // Reusing the attempt's order GUID ties the placed order to this payment attempt.
            var processRequest = new ProcessPaymentRequest
            {
                StoreId = store.Id,
                CustomerId = customer.Id,
                PaymentMethodSystemName = PluginLog.SystemName,
                OrderGuid = attempt.OrderGuid
            };
            if (!string.IsNullOrWhiteSpace(attempt.Method))
                processRequest.CustomValues.Add(new CustomValue(
                    RedsysDefaults.MethodCustomValue, attempt.Method, CustomValueDisplayLocation.CompletedPage));

            // Paired with the Cancel in the finally block, so the ticket is withdrawn whether
            // placement succeeds, fails or throws.
            RedsysOrderTicket.Issue(attempt.OrderGuid);

            PlaceOrderResult placeOrder;
            try
            {
                placeOrder = await manager.orderProcessingService.PlaceOrderAsync(processRequest);
            }
            catch (Exception exception)
            {
                // The inner exception's message is preferred when present and is inserted into the
                // localized mismatch text.
                warnings.Add(string.Format(
                    await manager.GetResourceStringAsync("Redsys.Error.OrderMismatch"),
                    exception.InnerException?.Message ?? exception.Message));
                return null;
            }
            finally
            {
                RedsysOrderTicket.Cancel(attempt.OrderGuid);
            }

            if (!placeOrder.Success || placeOrder.PlacedOrder is null)
            {
                warnings.Add(await manager.GetResourceStringAsync("Redsys.Error.OrderMismatch"));
                // Placement errors follow the generic mismatch message in the warning list.
                foreach (var e in placeOrder.Errors)
                {
                    warnings.Add(e);
                }
                return null;
            }

            var order = placeOrder.PlacedOrder;

            // Kept in its own try so a failure here is logged and the finalization steps below
            // still run.
            try
            {
                await manager.EnsureOrderPaymentMethodPersistedAsync(order);
            }
            catch (Exception exception)
            {
                await manager.logger.ErrorAsync(
                    $"Redsys: post-creation order processing failed for order {order.Id} (#{attempt.OrderNumber}): {exception.Message}",
                    exception);
            }

            try
            {
                await manager.orderProcessingService.SetProcessPaymentRequestAsync(null);

                // The order is updated only when the attempt has an IP and it differs from the
                // order's, avoiding an unneeded write.
                if (!string.IsNullOrWhiteSpace(attempt.CustomerIp) && !string.Equals(order.CustomerIp, attempt.CustomerIp, StringComparison.Ordinal))
                {
                    order.CustomerIp = attempt.CustomerIp;
                    await manager.orderService.UpdateOrderAsync(order);
                }

                await manager.ProcessSuccessAsync(order, customer, attempt, false);

                var state = RedsysResponseCodes.Resolve(result, attempt.TransactionType);
                await manager.SaveOrderNoteAsync(order,
                    $"Order created from Redsys payment {attempt.OrderNumber}, state {state.ToString().ToLowerInvariant()} " +
                    $"({RedsysCurrencyHelper.Format(attempt.AmountMinor, attempt.CurrencyNumeric)}, {attempt.Method}, {attempt.TransactionType}, {attempt.CreatedOnUtc:yyyy-MM-dd HH:mm:ss 'UTC'})",
                    false, false);

                // Differences under half a cent are ignored: an expected 10.00 against an order
                // total of 10.004 gives 0.004 and no note, while 10.01 gives 0.01 and the note is
                // added.
                if (cartChanged || Math.Abs(order.OrderTotal - attempt.OrderTotal) >= 0.005m)
                {
                    await manager.SaveOrderNoteAsync(order,
                        $"Redsys payment {attempt.OrderNumber} charged {RedsysCurrencyHelper.Format(attempt.AmountMinor, attempt.CurrencyNumeric)}; expected total {FormatAmount(attempt.OrderTotal)}, order total {FormatAmount(order.OrderTotal)}. The cart or its totals differ from the paid attempt, please review the order.",
                        true, false);
                }

                if (manager.verboseLogging)
                {
                    await manager.LogAsync($"RedsysReconciler (checkout): order #{order.Id} ({order.CustomOrderNumber}) guid {attempt.OrderGuid} number {attempt.OrderNumber} created, total {order.OrderTotal} vs gateway total {attempt.OrderTotal}, validated flag {cartChanged}, customer #{customer.Id}, store #{store.Id}");
                }
            }
            catch (Exception exception)
            {
                await manager.logger.ErrorAsync(
                    $"Redsys: post-creation order processing failed for order {order.Id} (#{attempt.OrderNumber}), finalization: {exception.Message}",
                    exception);
            }

            return order;
        }
    }
}
