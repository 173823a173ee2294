using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.RedsysPayment;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Host;
using Nop.Services.Orders;

namespace RedsysPayment.Tests;

[CollectionDefinition(Name)]
public class StoreCollection : ICollectionFixture<StoreFixture>
{
    public const string Name = "store";
}

/// <summary>
/// The example store host with the plug-in and the Redsys replacement, shared by the tests one after another.
/// </summary>
public sealed class StoreFixture : IAsyncLifetime
{
    private WebApplication _redsys;

    public WebApplication App { get; private set; }

    public string Url => App.Urls.First();

    public string RedsysUrl => _redsys.Urls.First();

    public async Task InitializeAsync() =>
        (App, _redsys) = await StoreHost.StartAsync("http://127.0.0.1:0", "http://127.0.0.1:0",
            services => services.AddScoped<TestDataPlugin, LicenceForTests>());

    public async Task DisposeAsync()
    {
        await App.StopAsync();
        await _redsys.StopAsync();
    }

    public Task InScopeAsync(Func<IServiceProvider, Task> action) => StoreHost.InScopeAsync(App, action);

    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        T result = default;
        await StoreHost.InScopeAsync(App, async provider => result = await action(provider));
        return result;
    }

    public Task<Order> OrderAsync(Guid orderGuid) =>
        InScopeAsync(provider => provider.GetRequiredService<IOrderService>().GetOrderByGuidAsync(orderGuid));

    public Task<IList<OrderNote>> NotesAsync(Order order) =>
        InScopeAsync(provider => provider.GetRequiredService<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id));

    /// <summary>
    /// A newly registered customer (with a billing address unless told otherwise), logged in, with both products in the cart.
    /// </summary>
    public async Task<Shopper> NewShopperAsync(bool billingAddress = true)
    {
        var customer = new Customer { CustomerGuid = Guid.NewGuid(), Email = $"{Guid.NewGuid():N}@example.com" };
        await InScopeAsync(async provider =>
        {
            var address = new Address { FirstName = "Test", Email = customer.Email };
            await provider.GetRequiredService<IRepository<Address>>().InsertAsync(address);
            customer.BillingAddressId = billingAddress ? address.Id : null;
            await provider.GetRequiredService<IRepository<Customer>>().InsertAsync(customer);
        });

        var shopper = new Shopper(this, customer);
        await shopper.PostAsync("/login", ("email", customer.Email));
        await shopper.PostAsync("/cart/add/1");
        await shopper.PostAsync("/cart/add/2");
        return shopper;
    }
}

/// <summary>
/// Licence status of the real class unless a test makes it expired.
/// </summary>
public class LicenceForTests(RedsysPaymentSettings settings, Nop.Services.Localization.ILocalizationService localizationService)
    : TestDataPlugin(settings, localizationService)
{
    public static bool Expired { get; set; }

    public override Task<LicenseStatus> GetLicenseStatusAsync() =>
        Expired ? Task.FromResult(LicenseStatus.Expired) : base.GetLicenseStatusAsync();
}

/// <summary>
/// A customer's browser on the store, and the admin's.
/// </summary>
public class Shopper
{
    /// <summary>
    /// The configuration page filled with the replacement's merchant: orders before payment, sales.
    /// </summary>
    private static readonly (string Name, string Value)[] Configuration =
    [
        ("UseSandbox", "true"), ("MerchantCode", "999008881"), ("Terminal", "1"), ("SecretKey", "sq8UypJNOcKpF464TFvrqK9wxU012iC4"),
        ("SignatureVersionId", "0"), ("EnableCard", "true"), ("EnableBizum", "true"), ("BizumMaxAmount", "0"), ("CreateOrderModeId", "0"),
        ("TransactModeId", "2"), ("RefundWhenOrderFails", "false"), ("Description", "Order {0}"), ("AdditionalFee", "0"), ("showDebugInfo", "false")
    ];

    private readonly StoreFixture _store;

    public Shopper(StoreFixture store, Customer customer)
    {
        _store = store;
        Customer = customer;
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(store.Url) };
    }

    public Customer Customer { get; }

    public HttpClient Client { get; }

    public Task<HttpResponseMessage> PostAsync(string url, params (string Name, string Value)[] fields) =>
        Client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, f.Value))));

    public Task<string> GetStringAsync(string url) => Client.GetStringAsync(url);

    /// <summary>
    /// Saves the configuration page with the replacement's merchant, changed where given; returns the page shown next.
    /// </summary>
    public async Task<string> ConfigureAsync(params (string Name, string Value)[] changes)
    {
        var fields = Configuration.Where(f => changes.All(c => c.Name != f.Name)).Concat(changes).ToArray();
        await PostAsync("/Admin/RedsysPayment/Configure", fields);
        return await GetStringAsync("/Admin/RedsysPayment/Configure");
    }

    public async Task<string> ChoosePaymentMethodAsync()
    {
        await PostAsync("/checkout/paymentmethod", ("paymentMethod", PluginLog.SystemName));
        return await GetStringAsync("/checkout/paymentinfo");
    }

    /// <summary>
    /// The store's checkout with the plug-in and the method; returns where the store sends the customer.
    /// </summary>
    public async Task<string> ConfirmOrderAsync(string method = "card")
    {
        await ChoosePaymentMethodAsync();
        await PostAsync("/checkout/paymentinfo", ("Redsys.PaymentMethodId", method));
        return (await PostAsync("/checkout/confirm")).Headers.Location?.ToString();
    }

    /// <summary>
    /// Pays an order created before payment: confirm, the signed form, Redsys; returns the return URL and the order.
    /// </summary>
    public async Task<(string ReturnUrl, Order Order)> PayNewOrderAsync(string choice = "pay", bool notify = true, string method = "card")
    {
        var redirect = await ConfirmOrderAsync(method);
        var returnUrl = await PayAtRedsysAsync(SignedFields(await GetStringAsync(redirect)), choice, notify);
        return (returnUrl, await _store.OrderAsync(Guid.Parse(redirect.Split('/').Last())));
    }

    /// <summary>
    /// The pay button of the payment info step when orders are created after payment: StartPayment's JSON answer.
    /// </summary>
    public async Task<JObject> StartPaymentAsync(string method = "card", bool termsAccepted = false)
    {
        var page = await ChoosePaymentMethodAsync();
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        var response = await PostAsync("/Plugins/RedsysPayment/StartPayment",
            ("method", method), ("termsAccepted", termsAccepted.ToString()), ("__RequestVerificationToken", token));
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The three signed fields of the redirect form, or of StartPayment's answer.
    /// </summary>
    public static Dictionary<string, string> SignedFields(string text) =>
        text.TrimStart().StartsWith('{')
            ? JObject.Parse(text)["fields"]!.ToObject<Dictionary<string, string>>()
            : Regex.Matches(text, "name=\"(Ds_\\w+)\" value=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));

    /// <summary>
    /// Posts the fields to the replacement's payment page, as the browser would, and chooses there; returns where
    /// Redsys sends the customer back.
    /// </summary>
    public async Task<string> PayAtRedsysAsync(Dictionary<string, string> fields, string choice = "pay", bool notify = true)
    {
        using var redsys = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(_store.RedsysUrl) };
        var page = await (await redsys.PostAsync("/sis/realizarPago", new FormUrlEncodedContent(fields))).Content.ReadAsStringAsync();
        var action = Regex.Match(page, "action=\"(/sis/realizarPago/[^\"]+)\"").Groups[1].Value;
        var form = new Dictionary<string, string> { ["choice"] = choice };
        if (notify)
            form["notify"] = "on";
        return (await redsys.PostAsync(action, new FormUrlEncodedContent(form))).Headers.Location!.ToString();
    }
}
