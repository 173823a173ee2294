/*
 * Covers the checkout in which the order is created first and then paid at Redsys. It checks when
 * the method is offered and with what fee, and the Bizum and card choice with its limits. It also
 * checks the signed merchant parameters sent to Redsys and how a payment is settled by a
 * notification or by the signed return fields. The return page is checked for pending, cancelled,
 * declined and other-customer cases. The last test forges notifications from the real return
 * fields to show which tampered inputs are refused outright and which are accepted but not
 * applied.
 */
using System.Net;
using MelveVo.Plugin.Payments.RedsysPayment;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Services;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Payments;

namespace RedsysPayment.Tests;

/// <summary>
/// Offering the method, the payment info step and paying an order created before payment.
/// </summary>
[Collection(StoreCollection.Name)]
public class CheckoutBeforePaymentTests(StoreFixture store)
{
    /// <summary>
    /// Ds_MerchantParameters holds the encoded JSON that Redsys signs. Decoding it lets the tests
    /// read single DS_MERCHANT_* values. The indexer throws if the field is missing.
    /// </summary>
    private static JObject Parameters(Dictionary<string, string> fields) =>
        JObject.Parse(RedsysSignature.DecodeParameters(fields["Ds_MerchantParameters"]));

    [Fact]
    public async Task MethodIsOfferedWithItsFeeOnlyWhenConfiguredAndSomeRedsysMethodFits()
    {
        var shopper = await store.NewShopperAsync();

        await shopper.ConfigureAsync(("MerchantCode", ""));
        Assert.DoesNotContain(PluginLog.SystemName, await shopper.GetStringAsync("/checkout/paymentmethod"));
        // For this check to test the card and Bizum switches alone, the merchant code must be
        // present again in this call.
        await shopper.ConfigureAsync(("EnableCard", "false"), ("EnableBizum", "false"));
        Assert.DoesNotContain(PluginLog.SystemName, await shopper.GetStringAsync("/checkout/paymentmethod"));

        await shopper.ConfigureAsync(("AdditionalFee", "10"), ("AdditionalFeePercentage", "true"));
        // The 10 percent fee on the 32.50 EUR order gives 3.25 EUR, shown before the method
        // description.
        Assert.Contains("(fee 3.25 EUR): Pay by card or Bizum through Redsys", await shopper.GetStringAsync("/checkout/paymentmethod"));

        await store.InScopeAsync(async provider =>
        {
            var plugin = provider.GetServices<IPaymentMethod>().Single();
            // By default the plug-in reports itself as a redirection method. With
            // CreateOrderModeId 2 and the payment info step skipped for redirection methods, it
            // must report itself as Standard.
            Assert.Equal(PaymentMethodType.Redirection, plugin.PaymentMethodType);
        });
        await shopper.ConfigureAsync(("CreateOrderModeId", "2"));
        await store.InScopeAsync(async provider =>
        {
            await provider.GetRequiredService<ISettingService>().SaveSettingAsync(new PaymentSettings
            {
                ActivePaymentMethodSystemNames = [PluginLog.SystemName],
                SkipPaymentInfoStepForRedirectionPaymentMethods = true
            });
        });
        await store.InScopeAsync(provider =>
        {
            Assert.Equal(PaymentMethodType.Standard, provider.GetServices<IPaymentMethod>().Single().PaymentMethodType);
            // Saving a new PaymentSettings with only this plug-in active turns the skip flag back
            // to its default for the tests that share the store.
            return provider.GetRequiredService<ISettingService>().SaveSettingAsync(new PaymentSettings { ActivePaymentMethodSystemNames = [PluginLog.SystemName] });
        });
    }

    [Fact]
    public async Task PaymentInfoOffersBizumInEurosUpToItsLimit_RequiresAChoice_CarriesItIntoTheOrder()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync(("SupportMultiCurrency", "true"));

        var page = await shopper.ChoosePaymentMethodAsync();
        Assert.Contains("value=\"card\"", page);
        Assert.Contains("value=\"bizum\"", page);
        // Switching to currency 2 hides Bizum, which is offered only in euros. The next call
        // switches back before the amount limit is tested.
        await shopper.PostAsync("/currency/2");
        Assert.DoesNotContain("value=\"bizum\"", await shopper.ChoosePaymentMethodAsync());
        await shopper.PostAsync("/currency/1");
        // A Bizum limit of 30 is below the 32.50 total, so Bizum must disappear.
        await shopper.ConfigureAsync(("BizumMaxAmount", "30"));
        Assert.DoesNotContain("value=\"bizum\"", await shopper.ChoosePaymentMethodAsync());

        await shopper.ConfigureAsync();
        await shopper.ChoosePaymentMethodAsync();
        // "cash" is neither card nor Bizum, so the payment info step rejects it and asks for a
        // choice.
        var response = await shopper.PostAsync("/checkout/paymentinfo", ("Redsys.PaymentMethodId", "cash"));
        Assert.Contains("Please choose how to pay.", await response.Content.ReadAsStringAsync());

        var redirect = await shopper.ConfirmOrderAsync("bizum");
        var parameters = Parameters(Shopper.SignedFields(await shopper.GetStringAsync(redirect)));
        Assert.Equal("z", (string)parameters["DS_MERCHANT_PAYMETHODS"]);
        // The amount is sent in minor units: 32.50 becomes "3250". "z" is the paymethod value that
        // the Bizum choice must produce.
        Assert.Equal(("3250", "002"), ((string)parameters["DS_MERCHANT_AMOUNT"], (string)parameters["DS_MERCHANT_CONSUMERLANGUAGE"]));
    }

    [Fact]
    public async Task PaymentInfoWarnsWhenTheCustomerHasNoBillingAddress()
    {
        var shopper = await store.NewShopperAsync(billingAddress: false);
        await shopper.ConfigureAsync();

        Assert.Contains("Please enter a billing address.", await shopper.ChoosePaymentMethodAsync());
    }

    [Fact]
    public async Task OrderInTheCustomersCurrencyIsChargedInThatCurrency()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync(("SupportMultiCurrency", "true"));
        await shopper.PostAsync("/currency/2");

        var redirect = await shopper.ConfirmOrderAsync();
        // The redirect page carries the signed fields. SignedFields extracts them and Parameters
        // decodes the JSON from them.
        var parameters = Parameters(Shopper.SignedFields(await shopper.GetStringAsync(redirect)));

        // The order is charged in currency 2, not converted back: 3575 is 35.75 in minor units,
        // which is the 32.50 total at a rate of 1.1.
        Assert.Equal(("3575", "840"), ((string)parameters["DS_MERCHANT_AMOUNT"], (string)parameters["DS_MERCHANT_CURRENCY"]));
    }

    [Fact]
    public async Task OrderCreatedBeforePaymentIsPaidByTheNotification_CustomerReturnsToTheCompletedOrder()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync();

        var (returnUrl, order) = await shopper.PayNewOrderAsync();

        // Reloaded because the notification updated the order after PayNewOrderAsync read it.
        order = await store.OrderAsync(order.OrderGuid);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.True(RedsysOrderNumber.IsValid(order.AuthorizationTransactionId));
        // The note starts with the source and the Redsys order number, which must equal the stored
        // AuthorizationTransactionId.
        Assert.Contains(await store.NotesAsync(order), n => n.Note.StartsWith("Origen=Notification, Pedido=" + order.AuthorizationTransactionId));
        var response = await shopper.Client.GetAsync(returnUrl);
        Assert.Equal($"/checkout/completed/{order.Id}", response.Headers.Location?.ToString());
        Assert.DoesNotContain("Retry payment", await shopper.GetStringAsync($"/orderdetails/{order.Id}"));
    }

    [Fact]
    public async Task CancelledOrDeclinedPaymentReturnsToTheOrderWithItsMessage_OrderStaysPendingAndCanBeRetried()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync();

        var (returnUrl, order) = await shopper.PayNewOrderAsync("cancel");
        // A cancelled payment sends the customer back to the order details, not to the completed
        // page.
        Assert.Equal($"/orderdetails/{order.Id}", (await shopper.Client.GetAsync(returnUrl)).Headers.Location?.ToString());
        var details = await shopper.GetStringAsync($"/orderdetails/{order.Id}");
        Assert.Contains("The payment was cancelled.", details);
        Assert.Contains("Retry payment", details);

        var retry = await shopper.PostAsync($"/orderdetails/{order.Id}/repost");
        // The repost redirects to a page holding freshly signed fields. Paying them with "decline"
        // gives the second failure.
        returnUrl = await shopper.PayAtRedsysAsync(Shopper.SignedFields(await shopper.GetStringAsync(retry.Headers.Location!.ToString())), "decline");
        await shopper.Client.GetAsync(returnUrl);
        Assert.Contains("The payment was declined by the bank.", await shopper.GetStringAsync($"/orderdetails/{order.Id}"));
        // Neither the cancellation nor the decline may change the payment status, and no note
        // about an earlier successful payment may appear.
        Assert.Equal(PaymentStatus.Pending, (await store.OrderAsync(order.OrderGuid)).PaymentStatus);
        Assert.DoesNotContain(await store.NotesAsync(order), n => n.Note.Contains("previous successful payment"));
    }

    [Fact]
    public async Task SignedFieldsOnTheReturnUrlPayTheOrderWhenNoNotificationCame()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync();

        // Without the notification the order stays pending. The signed fields in the return URL
        // then have to settle it.
        var (returnUrl, order) = await shopper.PayNewOrderAsync(notify: false);
        Assert.Equal(PaymentStatus.Pending, (await store.OrderAsync(order.OrderGuid)).PaymentStatus);

        Assert.Equal($"/checkout/completed/{order.Id}", (await shopper.Client.GetAsync(returnUrl)).Headers.Location?.ToString());
        Assert.Contains(await store.NotesAsync(order), n => n.Note.StartsWith("Origen=Return"));
    }

    [Fact]
    public async Task ReturnWithoutAPaymentShowsThePendingPageThatRefreshesUpToItsLimit()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync();
        var redirect = await shopper.ConfirmOrderAsync();
        await shopper.GetStringAsync(redirect);
        // The return URL is built without any signed fields: the customer GUID plus the order
        // GUID, which is the last segment of the redirect path.
        var returnUrl = $"/Plugins/RedsysPayment/ReturnHandler/{shopper.Customer.CustomerGuid}/{redirect.Split('/').Last()}";

        var page = await shopper.GetStringAsync(returnUrl);
        // The pending page refreshes itself after PendingRefreshSeconds to the same URL with
        // attempt=1, building an absolute URL from the store URL.
        Assert.Contains($"content=\"{RedsysDefaults.PendingRefreshSeconds};url={store.Url}{returnUrl}?attempt=1\"", page);
        // At PendingMaxAttempts the refresh stops and the page says the payment is not confirmed
        // yet.
        page = await shopper.GetStringAsync($"{returnUrl}?attempt={RedsysDefaults.PendingMaxAttempts}");
        Assert.DoesNotContain("http-equiv=\"refresh\"", page);
        Assert.Contains("Your payment has not been confirmed yet.", page);
    }

    [Fact]
    public async Task ReturnLinkOfAnotherCustomerTellsTheResultWithoutShowingTheOrder()
    {
        var owner = await store.NewShopperAsync();
        await owner.ConfigureAsync();
        var (returnUrl, order) = await owner.PayNewOrderAsync();

        // A second shopper opens the owner's return link. The answer must be a 200 page that
        // states the result, with no redirect into the order.
        var response = await (await store.NewShopperAsync()).Client.GetAsync(returnUrl);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains($"The payment of order {order.CustomOrderNumber} is confirmed.", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task NotificationRefusesBadInputAndChangesNothing_AmountMismatchIsNotApplied()
    {
        var shopper = await store.NewShopperAsync();
        await shopper.ConfigureAsync();
        var (returnUrl, order) = await shopper.PayNewOrderAsync(notify: false);
        // The return URL carries exactly the signed fields Redsys posts, so they are reused here
        // as a valid notification body.
        var fields = QueryHelpers.ParseQuery(new Uri(returnUrl).Query).ToDictionary(q => q.Key, q => q.Value.ToString());
        var parameters = Parameters(fields);

        async Task<HttpResponseMessage> NotifyAsync(HttpContent content) =>
            await shopper.Client.PostAsync("/Plugins/RedsysPayment/NotificationHandler", content);
        // Signed changes one merchant parameter on a deep clone, so every call starts again from
        // the untouched original. It then re-encodes the parameters and signs them with the given
        // key and the original Ds_Order. With the default key the forged body carries a valid
        // signature, as the accepted amount change further down shows.
        Dictionary<string, string> Signed(string name, string value, string key = "sq8UypJNOcKpF464TFvrqK9wxU012iC4")
        {
            var changed = (JObject)parameters.DeepClone();
            changed[name] = value;
            var encoded = RedsysSignature.EncodeParameters(changed.ToString());
            return new Dictionary<string, string>
            {
                ["Ds_SignatureVersion"] = fields["Ds_SignatureVersion"],
                ["Ds_MerchantParameters"] = encoded,
                ["Ds_Signature"] = RedsysSignature.Sign(fields["Ds_SignatureVersion"], key, (string)parameters["Ds_Order"], encoded)
            };
        }

        // Five inputs must each be refused with 400 and "KO": a JSON body instead of a form, a
        // form without Ds_Signature, a signature made with another key, another merchant code, and
        // another terminal.
        foreach (var content in new HttpContent[]
                 {
                     new StringContent(new JObject(fields.Select(f => new JProperty(f.Key, f.Value))).ToString()),
                     new FormUrlEncodedContent(fields.Where(f => f.Key != "Ds_Signature")),
                     new FormUrlEncodedContent(Signed("Ds_Response", "0000", "Bq8UypJNOcKpF464TFvrqK9wxU012iC4")),
                     new FormUrlEncodedContent(Signed("Ds_MerchantCode", "999008882")),
                     new FormUrlEncodedContent(Signed("Ds_Terminal", "2"))
                 })
        {
            var response = await NotifyAsync(content);
            Assert.Equal((HttpStatusCode.BadRequest, "KO"), (response.StatusCode, await response.Content.ReadAsStringAsync()));
        }
        // None of the refused bodies may change the order.
        Assert.Equal(PaymentStatus.Pending, (await store.OrderAsync(order.OrderGuid)).PaymentStatus);

        // A correctly signed amount of 100, which is 1.00 in minor units, is acknowledged with 200
        // but not applied. A note records the mismatch with the expected 32.50 EUR.
        Assert.Equal(HttpStatusCode.OK, (await NotifyAsync(new FormUrlEncodedContent(Signed("Ds_Amount", "100")))).StatusCode);
        Assert.Equal(PaymentStatus.Pending, (await store.OrderAsync(order.OrderGuid)).PaymentStatus);
        Assert.Contains(await store.NotesAsync(order), n => n.Note.Contains("does not match the expected amount 32.50 EUR"));

        // The untouched original fields still pay the order afterwards, so neither the refusals
        // nor the mismatch used them up.
        Assert.Equal(HttpStatusCode.OK, (await NotifyAsync(new FormUrlEncodedContent(fields))).StatusCode);
        Assert.Equal(PaymentStatus.Paid, (await store.OrderAsync(order.OrderGuid)).PaymentStatus);
    }
}
