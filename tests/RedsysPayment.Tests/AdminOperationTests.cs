/*
 * Runs admin actions against an order paid through the plug-in, then checks what the admin page
 * and the stored order show afterwards. The first test authorizes, captures once, and then expects
 * every further capture, refund or void to be refused without changing the payment status or the
 * refunded amount. The other two tests hold back the payment notification. They expect the status
 * query to settle the order, either when the customer retries payment or when the customer returns
 * without the signed fields.
 */
using Nop.Core.Domain.Payments;

namespace RedsysPayment.Tests;

/// <summary>
/// Capture, refund and void from the admin through the Redsys REST API; status query when no notification came.
/// </summary>
[Collection(StoreCollection.Name)]
public class AdminOperationTests(StoreFixture store)
{
    [Fact]
    public async Task AuthorizedOrderIsCaptured_RefusedOperationsShowTheirErrorAndKeepTheStatus()
    {
        var shopper = await store.NewShopperAsync();
        // The Authorized assertion below shows that TransactModeId 0 leaves the paid order
        // authorized rather than charged, which is what the capture needs.
        await shopper.ConfigureAsync(("TransactModeId", "0"));
        var (_, order) = await shopper.PayNewOrderAsync();
        // The order returned by PayNewOrderAsync is reloaded because the notification changed it
        // in the store after it was read.
        order = await store.OrderAsync(order.OrderGuid);
        Assert.Equal(PaymentStatus.Authorized, order.PaymentStatus);

        await shopper.PostAsync($"/admin/order/{order.Id}/capture");
        var page = await shopper.GetStringAsync($"/admin/order/{order.Id}");
        Assert.Contains("Done: capture, payment status Paid", page);
        // The 32.50 EUR here is the full order total used across these tests, so the capture takes
        // the whole authorized amount.
        Assert.Contains($"Redsys charged. Order: {order.AuthorizationTransactionId}. Amount: 32.50 EUR. Ds_Response: 0900", page);

        // The order is already captured, so each follow-up operation of 1.00 is expected to come
        // back as a Redsys SIS error shown on the order page.
        foreach (var operation in new[] { "capture", "refund", "partialrefund", "void" })
        {
            await shopper.PostAsync($"/admin/order/{order.Id}/{operation}", ("amount", "1.00"));
            Assert.Contains("notification-error\">Redsys error SIS", await shopper.GetStringAsync($"/admin/order/{order.Id}"));
        }
        order = await store.OrderAsync(order.OrderGuid);
        // Comparing a tuple checks both values in one assertion: the refused operations must leave
        // the status Paid and the refunded amount at zero.
        Assert.Equal((PaymentStatus.Paid, 0m), (order.PaymentStatus, order.RefundedAmount));
    }

    [Fact]
    public async Task PendingOrderWhoseNotificationNeverCameIsPaidByTheStatusQueryOnRetry()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync();
        // With notify false no notification reaches the store, so the order stays pending until
        // something asks Redsys.
        var (_, order) = await shopper.PayNewOrderAsync(notify: false);

        var retry = await shopper.PostAsync($"/orderdetails/{order.Id}/repost");
        // The repost answer is a redirect, and its Location is followed by hand so the next
        // redirect can be inspected.
        var response = await shopper.Client.GetAsync(retry.Headers.Location);

        Assert.Equal($"/checkout/completed/{order.Id}", response.Headers.Location?.ToString());
        Assert.Equal(PaymentStatus.Paid, (await store.OrderAsync(order.OrderGuid)).PaymentStatus);
        // The note prefix records which path settled the payment. Here it must be the status
        // query, not a notification or a return.
        Assert.Contains(await store.NotesAsync(order), n => n.Note.StartsWith("Origen=Query"));
    }

    [Fact]
    public async Task CheckoutWhoseNotificationNeverCameIsPlacedByTheStatusQueryOnReturn()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync(("CreateOrderModeId", "2"));
        var returnUrl = await shopper.PayAtRedsysAsync(Shopper.SignedFields((await shopper.StartPaymentAsync()).ToString()), notify: false);
        // Dropping the query string removes the signed Redsys fields, so only the status query can
        // confirm the payment on this return.
        var withoutFields = returnUrl.Split('?')[0];

        var response = await shopper.Client.GetAsync(withoutFields);

        // The last path segment of the return URL is the order GUID. The order has to exist after
        // the return has been handled.
        var order = await store.OrderAsync(Guid.Parse(withoutFields.Split('/').Last()));
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal($"/checkout/completed/{order.Id}", response.Headers.Location?.ToString());
    }
}
