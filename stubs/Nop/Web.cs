// Stand-in for the nopCommerce host (Nop.Web.Framework, Nop.Web): work and store contexts, MVC base types, routing.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Stores;

namespace Nop.Web.Framework
{
    /// <summary>The customer comes from a cookie; a request without one gets a new guest.</summary>
    public class WebWorkContext(IHttpContextAccessor httpContextAccessor, ICustomerService customerService, ILanguageService languageService,
        ICurrencyService currencyService, CurrencySettings currencySettings) : IWorkContext
    {
        public const string CustomerCookieName = ".Nop.Customer";

        private Customer _customer;

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_customer != null)
                return _customer;

            var context = httpContextAccessor.HttpContext;
            if (Guid.TryParse(context?.Request.Cookies[CustomerCookieName], out var customerGuid))
                _customer = await customerService.GetCustomerByGuidAsync(customerGuid);

            if (_customer == null)
            {
                _customer = new Customer { CustomerGuid = Guid.NewGuid() };
                await customerService.InsertCustomerAsync(_customer);
                if (context is { Response.HasStarted: false })
                    context.Response.Cookies.Append(CustomerCookieName, _customer.CustomerGuid.ToString(), new CookieOptions { HttpOnly = true });
            }

            return _customer;
        }

        public Task SetCurrentCustomerAsync(Customer customer = null)
        {
            _customer = customer;
            return Task.CompletedTask;
        }

        public async Task<Language> GetWorkingLanguageAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            var languages = await languageService.GetAllLanguagesAsync();
            return languages.FirstOrDefault(l => l.Id == customer.LanguageId) ?? languages.First();
        }

        public async Task SetWorkingLanguageAsync(Language language) => (await GetCurrentCustomerAsync()).LanguageId = language?.Id;

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var customer = await GetCurrentCustomerAsync();
            return (customer.CurrencyId is int id ? await currencyService.GetCurrencyByIdAsync(id) : null)
                ?? await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
        }

        public async Task SetWorkingCurrencyAsync(Currency currency) => (await GetCurrentCustomerAsync()).CurrencyId = currency?.Id;
    }

    /// <summary>
    /// One store; the admin picks the settings scope (0: all stores) as a customer attribute. The work context is
    /// resolved when needed, since its settings depend on the current store.
    /// </summary>
    public class WebStoreContext(IStoreService storeService, IServiceProvider serviceProvider, IGenericAttributeService genericAttributeService) : IStoreContext
    {
        public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

        /// <summary>
        /// Always the first store here, whatever host the request used; nopCommerce picks the store
        /// whose host values match the request.
        /// </summary>
        public async Task<Store> GetCurrentStoreAsync() => (await storeService.GetAllStoresAsync()).First();

        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var customer = await serviceProvider.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            var storeId = await genericAttributeService.GetAttributeAsync<int>(customer, StoreScopeAttribute);
            // nopCommerce returns 0 without reading the attribute when fewer than two stores
            // exist; this stub always reads the attribute.
            return await storeService.GetStoreByIdAsync(storeId) != null ? storeId : 0;
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePaymentController : Controller;
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model) =>
            Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>The display name is the locale resource of the key.</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(DisplayNameValue).Result;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public interface INopUrlHelper
    {
        /// <summary>Absolute when a protocol is given, else a path.</summary>
        string RouteUrl(string routeName, object values = null, string protocol = null);
        Task<string> RouteTopicUrlAsync(string systemName);
    }

    public class NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator) : INopUrlHelper
    {
        public string RouteUrl(string routeName, object values = null, string protocol = null) =>
            protocol == null
                ? linkGenerator.GetPathByRouteValues(httpContextAccessor.HttpContext, routeName, values)
                : linkGenerator.GetUriByRouteValues(httpContextAccessor.HttpContext, routeName, values, protocol);

        /// <summary>
        /// nopCommerce looks the topic up and links its search-engine name; here the system name
        /// goes straight into a "Topic" route, with no check that such a topic exists.
        /// </summary>
        public Task<string> RouteTopicUrlAsync(string systemName) => Task.FromResult(RouteUrl("Topic", new { SystemName = systemName }));
    }
}

namespace Nop.Web.Infrastructure
{
    public abstract class BaseRouteProvider
    {
        /// <summary>The store has no language segment in its URLs.</summary>
        protected string GetLanguageRoutePattern() => "";
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        CopyrightRemovalKey
    }

    public record SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = systemWarnings;
    }
}
