/*
 * Drives the plug-in's admin side through the HTTP client and checks the results in the store's
 * services. It covers uninstall, install and update of resources, settings and the active method;
 * the configuration page with its connection test; store-scope overrides of a setting; licence
 * warnings; and the debug log switch. The tests share one store fixture, so every test that
 * changes a scope or the static LicenceForTests flag restores it in a finally block.
 */
using MelveVo.Plugin.Payments.RedsysPayment;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;

namespace RedsysPayment.Tests;

/// <summary>
/// Install, configuration page, licence and debug log.
/// </summary>
[Collection(StoreCollection.Name)]
public class InstallAndConfigurationTests(StoreFixture store)
{
    private const string DescriptionKey = "Plugins.Payments.RedsysPayment.PaymentMethodDescription";

    [Fact]
    public async Task UninstallRemovesResourcesSettingsAndMethod_InstallAndUpdateBringThemBack()
    {
        var admin = await store.NewShopperAsync();
        await admin.ConfigureAsync();

        // After uninstall the resource lookup gives back the key itself, which means the text is
        // gone. The Terminal setting is null and the method is no longer active.
        await admin.PostAsync($"/admin/plugin/{PluginLog.SystemName}/uninstall");
        Assert.Equal((DescriptionKey, null, false), await InstalledStateAsync());
        Assert.DoesNotContain(PluginLog.SystemName, await admin.GetStringAsync("/checkout/paymentmethod"));

        await admin.PostAsync($"/admin/plugin/{PluginLog.SystemName}/install");
        // Install brings back the description text, Terminal "1" and the active method.
        Assert.Equal(("Pay by card or Bizum through Redsys", "1", true), await InstalledStateAsync());

        await store.InScopeAsync(async provider =>
        {
            var localizationService = provider.GetRequiredService<ILocalizationService>();
            // The resource is overwritten with other text. UpdateAsync from 1.00 to 1.01 is then
            // expected to write the plug-in's text back.
            await localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [DescriptionKey] = "old text" });
            await provider.GetServices<IPaymentMethod>().Single().UpdateAsync("1.00", "1.01");
            Assert.Equal("Pay by card or Bizum through Redsys", await localizationService.GetResourceAsync(DescriptionKey));
        });
    }

    /// <summary>
    /// Reads the three values in a fresh scope, so they come from the store and not from what the
    /// page showed.
    /// </summary>
    private Task<(string Description, string Terminal, bool Active)> InstalledStateAsync() =>
        store.InScopeAsync(async provider =>
        {
            var settingService = provider.GetRequiredService<ISettingService>();
            return (await provider.GetRequiredService<ILocalizationService>().GetResourceAsync(DescriptionKey),
                (await settingService.LoadSettingAsync<RedsysPaymentSettings>()).Terminal,
                (await settingService.LoadSettingAsync<PaymentSettings>()).ActivePaymentMethodSystemNames.Contains(PluginLog.SystemName));
        });

    [Fact]
    public async Task ConfigurePageSavesTheSettingsAndTestsTheConnection()
    {
        var admin = await store.NewShopperAsync();

        // Posting a testconnection field runs the connection test on save. With valid settings
        // both the REST check and the status query must report success.
        var page = await admin.ConfigureAsync(("Description", "Shop order {0}"), ("testconnection", ""));
        Assert.Contains("value=\"Shop order {0}\"", page);
        Assert.Contains($"<code>{store.Url}/Plugins/RedsysPayment/NotificationHandler</code>", page);
        Assert.Contains("notification-success\">Redsys accepted the merchant and the signature", page);
        Assert.Contains("notification-success\">The Redsys status query answers.", page);

        // A different secret key must make Redsys refuse the signature, and the status query must
        // fail with SIS0042.
        page = await admin.ConfigureAsync(("SecretKey", "Bq2AqpSGTeUyM900GAzdcX4mhF790rM3"), ("testconnection", ""));
        Assert.Contains("notification-error\">Redsys refused the signature", page);
        Assert.Contains("notification-error\">The Redsys status query failed: SIS0042", page);

        // Without a merchant code the connection test does not run and asks for the missing
        // values.
        page = await admin.ConfigureAsync(("MerchantCode", ""), ("testconnection", ""));
        Assert.Contains("notification-error\">Enter the merchant code, terminal and secret key first.", page);
    }

    [Fact]
    public async Task StoreScopeKeepsItsOwnValueOnlyWhileItOverrides()
    {
        var admin = await store.NewShopperAsync();
        await admin.ConfigureAsync(("Description", "All stores"));
        await admin.PostAsync("/admin/storescope", ("storeId", "1"));
        try
        {
            // With the override box checked, store 1 keeps its own description while the
            // all-stores value stays unchanged.
            var page = await admin.ConfigureAsync(("Description", "Store one"), ("Description_OverrideForStore", "true"));
            Assert.Contains("name=\"Description_OverrideForStore\" value=\"true\" checked=\"checked\"", page);
            Assert.Equal(("Store one", "All stores"), await DescriptionsAsync());

            // Saving again without the override flag drops the store value, so store 1 falls back
            // to the all-stores text.
            await admin.ConfigureAsync(("Description", "Store one"));
            Assert.Equal(("All stores", "All stores"), await DescriptionsAsync());
        }
        finally
        {
            await admin.ConfigureAsync();
        }
    }

    private Task<(string Store, string AllStores)> DescriptionsAsync() =>
        store.InScopeAsync(async provider =>
        {
            var settingService = provider.GetRequiredService<ISettingService>();
            // Loading with store id 1 gives that store's value where it has one, and the
            // all-stores value otherwise.
            return ((await settingService.LoadSettingAsync<RedsysPaymentSettings>(1)).Description,
                (await settingService.LoadSettingAsync<RedsysPaymentSettings>()).Description);
        });

    [Fact]
    public async Task LicenceStatusComesFromTheSerialNumber_ExpiredLicenceBlocksCheckout()
    {
        var admin = await store.NewShopperAsync();

        // The serial number decides the licence warning: empty means not registered, "12-34" is
        // rejected as invalid, and "AB12CD" passes the format but ends as BadProof.
        await admin.ConfigureAsync(("SerialNumber", ""));
        Assert.Contains("Payments.RedsysPayment The Redsys plug-in is not registered", await admin.GetStringAsync("/admin/warnings"));
        await admin.ConfigureAsync(("SerialNumber", "12-34"));
        Assert.Contains("The serial number of the Redsys plug-in is not valid.", await admin.GetStringAsync("/admin/warnings"));
        var page = await admin.ConfigureAsync(("SerialNumber", "AB12CD"));
        Assert.Contains("Licence status: BadProof", page);
        Assert.Contains("could not be verified", await admin.GetStringAsync("/admin/warnings"));

        Assert.Contains("value=\"card\"", await admin.ChoosePaymentMethodAsync());
        // LicenceForTests.Expired is static and seen by every test in the collection, so it is
        // reset in the finally block even when an assertion fails.
        LicenceForTests.Expired = true;
        try
        {
            page = await admin.ChoosePaymentMethodAsync();
            Assert.Contains("The Redsys plug-in licence has expired.", page);
            Assert.DoesNotContain("value=\"card\"", page);
        }
        finally
        {
            LicenceForTests.Expired = false;
        }
    }

    [Fact]
    public async Task DebugLogWritesEachStepOnlyWhileShowDebugInfoIsOn()
    {
        var shopper = await store.NewShopperAsync();
        // The debug log sits under the plug-in's folder in the test output directory. Log returns
        // an empty string while the file does not exist.
        var log = Path.Combine(AppContext.BaseDirectory, "Plugins", PluginLog.SystemName, "Logs", "debug.log");
        string Log() => File.Exists(log) ? File.ReadAllText(log) : "";

        await shopper.ConfigureAsync(("showDebugInfo", "false"));
        var redirect = await shopper.ConfirmOrderAsync();
        // The snapshot is taken after confirming, so only the redirect page request is compared
        // while logging is off.
        var before = Log();
        await shopper.GetStringAsync(redirect);
        Assert.Equal(before, Log());

        await shopper.ConfigureAsync(("showDebugInfo", "true"));
        await shopper.GetStringAsync(redirect);
        var order = await store.OrderAsync(Guid.Parse(redirect.Split('/').Last()));
        // Only the text written after the snapshot is searched, so entries from earlier tests
        // cannot satisfy the assertion.
        Assert.Contains($"INFO RedirectHandler order #{order.Id} signed Ds_MerchantParameters", Log()[before.Length..]);
    }
}
