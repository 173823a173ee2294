/*
 * Covers the checkout in which the customer pays at Redsys from the cart and the order is created
 * only afterwards (CreateOrderModeId 2). The tests follow the flow from the start-payment JSON,
 * through the Redsys page and the return URL, to the placed order, the cart and the
 * pending-attempt records kept by IRedsysPaymentManager. They also cover what happens when the
 * order cannot be created after the money was taken: a refund for a sale and a cancellation for a
 * pre-authorization, depending on RefundWhenOrderFails. A last test checks that recurring payments
 * are refused. All tests share one store fixture through the collection, so any setting a test
 * changes is restored in a finally block.
 */
using MelveVo.Plugin.Payments.RedsysPayment;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace RedsysPayment.Tests;

/// <summary>
/// Paying first and creating the order after, the order that cannot be created, recurring payments.
/// </summary>
[Collection(StoreCollection.Name)]
public class CheckoutAfterPaymentTests(StoreFixture store)
{
    /// <summary>
    /// The return URL ends in the order GUID. AbsolutePath leaves out the query string, so the
    /// signed fields after '?' never reach Guid.Parse. The URL must be absolute for new Uri, and
    /// Guid.Parse throws if the last segment is not a GUID.
    /// </summary>
    private static Guid OrderGuidOf(string returnUrl) => Guid.Parse(new Uri(returnUrl).AbsolutePath.Split('/').Last());

    /// <summary>
    /// The cart is read from the services in a fresh scope, so it reflects what the store has
    /// saved, not what the HTTP client saw.
    /// </summary>
    private Task<IList<ShoppingCartItem>> CartAsync(Shopper shopper) =>
        store.InScopeAsync(provider => provider.GetRequiredService<IShoppingCartService>().GetShoppingCartAsync(shopper.Customer));

    [Fact]
    public async Task PaymentStartedFromTheCartPlacesThePaidOrderWhenTheNotificationComes()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync(("CreateOrderModeId", "2"));

        var start = await shopper.StartPaymentAsync();
        // A JSON boolean cast to string gives "True", which is why success is compared with that
        // text. The action must be the sandbox form URL.
        Assert.Equal(("True", RedsysDefaults.SandboxRedirectUrl), ((string)start["success"], (string)start["action"]));
        var returnUrl = await shopper.PayAtRedsysAsync(Shopper.SignedFields(start.ToString()));

        var order = await store.OrderAsync(OrderGuidOf(returnUrl));
        Assert.Equal((PaymentStatus.Paid, 32.50m, PluginLog.SystemName), (order.PaymentStatus, order.OrderTotal, order.PaymentMethodSystemName));
        Assert.True(RedsysOrderNumber.IsValid(order.AuthorizationTransactionId));
        // Placing the order must empty the cart, just as a normal checkout does.
        Assert.Empty(await CartAsync(shopper));
        Assert.Equal($"/checkout/completed/{order.Id}", (await shopper.Client.GetAsync(returnUrl)).Headers.Location?.ToString());
        // A paid order must not offer the retry link that pending orders show.
        Assert.DoesNotContain("Retry payment", await shopper.GetStringAsync($"/orderdetails/{order.Id}"));
    }

    [Fact]
    public async Task CheckoutConfirmedInTheStoreInsteadOfPaidIsRefused()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync(("CreateOrderModeId", "2"));

        await shopper.ChoosePaymentMethodAsync();
        // The customer confirms in the store without ever going to Redsys. The page must refuse
        // this, and the cart must keep both of its items.
        await shopper.PostAsync("/checkout/paymentinfo", ("Redsys.PaymentMethodId", "card"));
        var page = await (await shopper.PostAsync("/checkout/confirm")).Content.ReadAsStringAsync();

        Assert.Contains("Payment error: The payment of this checkout could not be confirmed.", page);
        Assert.Equal(2, (await CartAsync(shopper)).Count);
    }

    [Fact]
    public async Task CancelledPaymentReturnsToTheCartWithItsMessage_AttemptFailsAndNoOrderIsPlaced()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync(("CreateOrderModeId", "2"));

        // The "cancel" choice makes the Redsys page return without paying.
        var returnUrl = await shopper.PayAtRedsysAsync(Shopper.SignedFields((await shopper.StartPaymentAsync()).ToString()), "cancel");

        Assert.Equal("/cart", (await shopper.Client.GetAsync(returnUrl)).Headers.Location?.ToString());
        Assert.Contains("The payment was cancelled.", await shopper.GetStringAsync("/cart"));
        // A cancelled payment must create no order, and the single attempt recorded for that GUID
        // must be marked Failed.
        Assert.Null(await store.OrderAsync(OrderGuidOf(returnUrl)));
        await store.InScopeAsync(async provider =>
        {
            var attempts = await provider.GetRequiredService<IRedsysPaymentManager>().GetPendingAttemptsAsync(shopper.Customer, OrderGuidOf(returnUrl));
            Assert.Equal(RedsysPendingAttemptState.Failed, attempts.Single().State);
        });
    }

    [Fact]
    public async Task StartPaymentAsksForTheTermsWhenTheStoreRequiresThem()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync(("CreateOrderModeId", "2"));
        // SaveSettingAsync stores every property of a fresh OrderSettings, so the finally block
        // resets all order settings to their defaults, not only the terms flag.
        await store.InScopeAsync(provider => provider.GetRequiredService<ISettingService>().SaveSettingAsync(new OrderSettings { TermsOfServiceOnOrderConfirmPage = true }));
        try
        {
            // Without accepting the terms, the start JSON carries an error instead of a redirect.
            // Accepting them gives success.
            Assert.Equal("Please accept the terms of service.", (string)(await shopper.StartPaymentAsync())["error"]);
            Assert.Equal("True", (string)(await shopper.StartPaymentAsync(termsAccepted: true))["success"]);
        }
        finally
        {
            await store.InScopeAsync(provider => provider.GetRequiredService<ISettingService>().SaveSettingAsync(new OrderSettings()));
        }
    }

    /// <summary>
    /// With the refund on, the attempt must be marked Refunded and its note must carry the refund
    /// result. With it off, there is no Redsys status, and the note explains that the empty cart
    /// stopped the order.
    /// </summary>
    [Theory]
    [InlineData("true", RedsysOrderStatuses.Refunded, "Reembolso automático completado, Ds_Response 0900")]
    [InlineData("false", null, "The payment was received, but the shopping cart is empty, so the order could not be created.")]
    public async Task PaidCheckoutWhoseOrderCannotBeCreatedIsRefundedOnceWhenSet_CustomerIsTold(string refundWhenOrderFails, string? status, string note)
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync(("CreateOrderModeId", "2"), ("RefundWhenOrderFails", refundWhenOrderFails));
        var start = await shopper.StartPaymentAsync();
        // Clearing the cart after the payment starts but before it completes is what makes order
        // creation fail once the payment arrives.
        await shopper.PostAsync("/cart/clear");

        var returnUrl = await shopper.PayAtRedsysAsync(Shopper.SignedFields(start.ToString()));

        Assert.Null(await store.OrderAsync(OrderGuidOf(returnUrl)));
        var page = await (await shopper.Client.GetAsync(returnUrl)).Content.ReadAsStringAsync();
        Assert.Contains("no order could be created from it", page);
        await store.InScopeAsync(async provider =>
        {
            var attempt = (await provider.GetRequiredService<IRedsysPaymentManager>().GetPendingAttemptsAsync(shopper.Customer, OrderGuidOf(returnUrl))).Single();
            Assert.Equal((status, note), (attempt.RedsysOrderStatus, attempt.Note));
        });
    }

    [Fact]
    public async Task PreAuthorizationWhoseOrderCannotBeCreatedIsCancelled()
    {
        var shopper = await store.NewShopperAsync();
        // TransactModeId 0 makes this a pre-authorization, so order failure leads to a
        // cancellation. Its note is expected to carry Ds_Response 0400, where the sale case above
        // carries 0900.
        await shopper.ConfigureAsync(("CreateOrderModeId", "2"), ("TransactModeId", "0"), ("RefundWhenOrderFails", "true"));
        var start = await shopper.StartPaymentAsync();
        await shopper.PostAsync("/cart/clear");

        var returnUrl = await shopper.PayAtRedsysAsync(Shopper.SignedFields(start.ToString()));

        await store.InScopeAsync(async provider =>
        {
            var attempt = (await provider.GetRequiredService<IRedsysPaymentManager>().GetPendingAttemptsAsync(shopper.Customer, OrderGuidOf(returnUrl))).Single();
            Assert.Equal((RedsysOrderStatuses.Refunded, "Reembolso automático completado, Ds_Response 0400"), (attempt.RedsysOrderStatus, attempt.Note));
        });
    }

    [Fact]
    public async Task RecurringPaymentsAreRefusedAndThereIsNothingToCancel()
    {
        await store.InScopeAsync(async provider =>
        {
            // Single assumes exactly one registered payment method in the test store.
            var plugin = provider.GetServices<IPaymentMethod>().Single();
            var result = await plugin.ProcessRecurringPaymentAsync(new ProcessPaymentRequest { InitialOrder = new Order() });

            Assert.Equal(["Recurring payments are not supported."], result.Errors);
            Assert.True((await plugin.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest())).Success);
        });
    }
}
