// Example store host (stand-in for nopCommerce): the host's container, seed data and plug-in loading.
using System.Reflection;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Services.Themes;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;
using Redsys.Replacement;

namespace Nop.Host;

public static class StoreHost
{
    public const string CustomerEmail = "customer@example.com";

    /// <summary>
    /// Starts the Redsys replacement, then the store: one store, EUR and USD, English and Spanish, a registered
    /// customer with a billing address, two products in the customer's cart, and the plug-ins of Plugins/ installed.
    /// Tests may replace services after the plug-ins registered theirs.
    /// </summary>
    public static async Task<(WebApplication Store, WebApplication Redsys)> StartAsync(string storeUrl, string redsysUrl,
        Action<IServiceCollection> configureServices = null)
    {
        var redsys = RedsysServer.Create(redsysUrl, new RedsysOptions());
        await redsys.StartAsync();

        var root = AppContext.BaseDirectory;
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = root, ApplicationName = typeof(StoreHost).Assembly.GetName().Name });
        builder.WebHost.UseUrls(storeUrl);
        var services = builder.Services;
        var mvc = services.AddControllersWithViews().AddJsonOptions(options => options.JsonSerializerOptions.PropertyNamingPolicy = null);
        services.AddHttpContextAccessor();
        services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler(() => new RedsysReplacementHandler(new Uri(redsys.Urls.First()))));

        services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<ILocker, MemoryLocker>();
        services.AddSingleton<ISettingService, SettingService>();
        services.AddSingleton<INopFileProvider>(new NopFileProvider(root));
        services.AddSingleton<IThemeContext, ThemeContext>();
        services.AddScoped<IShortTermCacheManager, PerRequestCacheManager>();
        services.AddScoped<IWorkContext, WebWorkContext>();
        services.AddScoped<IStoreContext, WebStoreContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<INopUrlHelper, NopUrlHelper>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<Nop.Services.Logging.ILogger, DefaultLogger>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<ILanguageService, LanguageService>();
        services.AddScoped<ILocalizationService, LocalizationService>();
        services.AddScoped<ICurrencyService, CurrencyService>();
        services.AddScoped<ICustomerService, CustomerService>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IPriceCalculationService, PriceCalculationService>();
        services.AddScoped<IPriceFormatter, PriceFormatter>();
        services.AddScoped<IShoppingCartService, ShoppingCartService>();
        services.AddScoped<IOrderService, OrderService>();
        services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        // Only these six settings classes are registered, whereas nopCommerce registers every
        // ISettings class it finds, so a plug-in's own settings class resolves here only if
        // something else registers it.
        AddSettings<CommonSettings>(services);
        AddSettings<CurrencySettings>(services);
        AddSettings<OrderSettings>(services);
        AddSettings<PaymentSettings>(services);
        AddSettings<ShippingSettings>(services);
        AddSettings<ShoppingCartSettings>(services);

        var plugins = new List<(PluginDescriptor Descriptor, Assembly Assembly)>();
        foreach (var file in Directory.GetFiles(Path.Combine(root, "Plugins"), "plugin.json", SearchOption.AllDirectories))
        {
            var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(file));
            // Assembly.Load by name finds the plug-in only where the default load context can
            // resolve it, not from its Plugins folder, whereas nopCommerce loads the plug-in's
            // file from that folder.
            var assembly = Assembly.Load(Path.GetFileNameWithoutExtension(descriptor.FileName));
            plugins.Add((descriptor, assembly));
            mvc.AddApplicationPart(assembly);
            foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
            {
                // Startups run in discovery order and only ConfigureServices is called, whereas
                // nopCommerce sorts them by Order and also calls Configure on the application.
                if (typeof(INopStartup).IsAssignableFrom(type))
                    ((INopStartup)Activator.CreateInstance(type)).ConfigureServices(services, builder.Configuration);
                if (typeof(IPaymentMethod).IsAssignableFrom(type))
                    services.AddScoped(provider =>
                    {
                        var plugin = (IPaymentMethod)ActivatorUtilities.CreateInstance(provider, type);
                        plugin.PluginDescriptor = descriptor;
                        return plugin;
                    });
            }
        }

        configureServices?.Invoke(services);
        var app = builder.Build();
        EngineContext.Current = new EngineContext(app.Services);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.Combine(root, "Plugins")),
            RequestPath = "/Plugins",
            ContentTypeProvider = new FileExtensionContentTypeProvider(new Dictionary<string, string> { [".gif"] = "image/gif", [".png"] = "image/png" })
        });
        app.UseRouting();
        foreach (var type in plugins.SelectMany(p => p.Assembly.GetTypes()).Where(t => typeof(IRouteProvider).IsAssignableFrom(t) && !t.IsAbstract))
            ((IRouteProvider)Activator.CreateInstance(type)).RegisterRoutes(app);
        app.MapControllerRoute("areas", "{area:exists}/{controller}/{action}/{id?}");
        app.MapControllers();

        await SeedAsync(app, storeUrl);
        await InScopeAsync(app, async provider =>
        {
            // Every start installs every payment plug-in, whereas nopCommerce installs a plug-in
            // once, on request, and keeps it installed across restarts.
            foreach (var plugin in provider.GetServices<IPaymentMethod>())
                await plugin.InstallAsync();
        });

        await app.StartAsync();
        await InScopeAsync(app, async provider => (await provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync()).Url = app.Urls.First());
        return (app, redsys);
    }

    /// <summary>
    /// Runs start-up work as a request of the store would, so that the plug-in resolves its services from the scope.
    /// </summary>
    public static async Task InScopeAsync(WebApplication app, Func<IServiceProvider, Task> action)
    {
        using var scope = app.Services.CreateScope();
        var accessor = scope.ServiceProvider.GetRequiredService<IHttpContextAccessor>();
        accessor.HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
        try
        {
            await action(scope.ServiceProvider);
        }
        finally
        {
            accessor.HttpContext = null;
        }
    }

    private static void AddSettings<T>(IServiceCollection services) where T : class, ISettings, new() =>
        services.AddScoped(provider => provider.GetRequiredService<ISettingService>()
            .LoadSettingAsync<T>(provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id).Result);

    private static async Task SeedAsync(WebApplication app, string storeUrl)
    {
        var services = app.Services;
        await services.GetRequiredService<IRepository<Store>>().InsertAsync(new Store { Name = "Demo store", Url = storeUrl });
        var languages = services.GetRequiredService<IRepository<Language>>();
        await languages.InsertAsync(new Language { Name = "English", LanguageCulture = "en-US" });
        await languages.InsertAsync(new Language { Name = "Español", LanguageCulture = "es-ES" });
        var euro = new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1 };
        await services.GetRequiredService<IRepository<Currency>>().InsertAsync(euro);
        await services.GetRequiredService<IRepository<Currency>>().InsertAsync(new Currency { Name = "US Dollar", CurrencyCode = "USD", Rate = 1.1m });

        var settingService = services.GetRequiredService<ISettingService>();
        await settingService.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = euro.Id });
        await settingService.SaveSettingAsync(new PaymentSettings());
        await settingService.SaveSettingAsync(new OrderSettings());

        var address = new Address { FirstName = "Ana", Email = CustomerEmail };
        await services.GetRequiredService<IRepository<Address>>().InsertAsync(address);
        var customer = new Customer { CustomerGuid = Guid.NewGuid(), Email = CustomerEmail, BillingAddressId = address.Id };
        await services.GetRequiredService<IRepository<Customer>>().InsertAsync(customer);

        var products = services.GetRequiredService<IRepository<Product>>();
        var cart = services.GetRequiredService<IRepository<ShoppingCartItem>>();
        foreach (var product in new[] { new Product { Name = "Coffee mug", Price = 12.50m }, new Product { Name = "T-shirt", Price = 20m } })
        {
            await products.InsertAsync(product);
            await cart.InsertAsync(new ShoppingCartItem { CustomerId = customer.Id, StoreId = 1, ProductId = product.Id, Quantity = 1, ShoppingCartType = ShoppingCartType.ShoppingCart });
        }

        await services.GetRequiredService<IRepository<LocaleStringResource>>().InsertAsync(
            new LocaleStringResource { LanguageId = 1, ResourceName = "ShoppingCart", ResourceValue = "Shopping cart" });
    }

    /// <summary>
    /// Sends the plug-in's calls to the Redsys hosts to the replacement, keeping path and query.
    /// </summary>
    private class RedsysReplacementHandler(Uri replacement) : DelegatingHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.RequestUri!.Host.EndsWith("redsys.es", StringComparison.OrdinalIgnoreCase))
                request.RequestUri = new Uri(replacement, request.RequestUri.PathAndQuery);
            return base.SendAsync(request, cancellationToken);
        }
    }
}
