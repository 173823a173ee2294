/*
 * Registers the plug-in's services at start-up. These are a typed HttpClient for the Redsys API
 * with a fixed timeout and User-Agent, a per-request RedsysPaymentSettings for the current store,
 * the payment manager, the plug-in's log and licence services, and a consumer of system-warning
 * events.
 */
using MelveVo.Plugin.Payments.RedsysPayment.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.RedsysPayment.Infrastructure;

/// <summary>
/// Registers the plug-in's services with the host at start-up.
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpClient<IRedsysApiClient, RedsysApiClient>(client =>
        {
            // The timeout applies to every REST operation and status query, because they all go
            // through this client.
            client.Timeout = TimeSpan.FromSeconds(RedsysDefaults.RequestTimeoutSeconds);
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", RedsysDefaults.UserAgent);
        });

        // Each request scope gets settings loaded once for the current store. The factory cannot
        // be async, so both awaits are replaced by .Result.
        services.AddScoped(serviceProvider => serviceProvider.GetRequiredService<ISettingService>()
            .LoadSettingAsync<RedsysPaymentSettings>(serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);
        services.AddScoped<IRedsysPaymentManager, RedsysPaymentManager>();
        services.AddScoped<PluginLog>();
        services.AddScoped<TestDataPlugin>();
        services.AddScoped<IConsumer<SystemWarningCreatedEvent>, SystemWarningCreatedEventConsumer>();
    }

    /// <summary>
    /// The plug-in adds nothing to the request pipeline.
    /// </summary>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// Startups run in ascending Order, so these registrations come after those with lower values.
    /// </summary>
    public int Order => 3000;
}
