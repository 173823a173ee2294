// Stand-in for the nopCommerce host (Nop.Services): catalog, common, configuration, customers, directory,
// localization, logging, messages, stores and themes services, in memory.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services
{
    /// <summary>Settings and attributes are kept as text, as the host's database keeps them.</summary>
    public static class ValueText
    {
        public static string From(object value)
        {
            if (value == null)
                return null;

            var converter = TypeDescriptor.GetConverter(value.GetType());
            return converter.CanConvertFrom(typeof(string))
                ? converter.ConvertToInvariantString(value)
                : JsonConvert.SerializeObject(value);
        }

        public static object To(Type type, string text)
        {
            var converter = TypeDescriptor.GetConverter(type);
            return converter.CanConvertFrom(typeof(string))
                ? converter.ConvertFromInvariantString(text)
                : JsonConvert.DeserializeObject(text, type);
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<IList<Product>> GetAllProductsAsync();
    }

    public class ProductService(IRepository<Product> repository) : IProductService
    {
        public Task<Product> GetProductByIdAsync(int productId) => repository.GetByIdAsync(productId);

        public Task<IList<Product>> GetAllProductsAsync() => Task.FromResult<IList<Product>>(repository.Table.ToList());
    }

    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    public class PriceCalculationService : IPriceCalculationService
    {
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) =>
            Task.FromResult(Math.Round(value, currency?.RoundingDecimals ?? 2, MidpointRounding.AwayFromZero));
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
    }

    public class PriceFormatter(IWorkContext workContext) : IPriceFormatter
    {
        /// <summary>
        /// The price always uses invariant culture with two decimals and the code after, so 1234.5
        /// shows as 1,234.50 followed by the code. showTax is ignored, whereas nopCommerce formats
        /// by the currency's locale or custom format and can add a tax suffix.
        /// </summary>
        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
        {
            var text = price.ToString("N2", CultureInfo.InvariantCulture);
            return showCurrency ? $"{text} {(await workContext.GetWorkingCurrencyAsync()).CurrencyCode}" : text;
        }
    }
}

namespace Nop.Services.Common
{
    public static class NopCommonDefaults
    {
        public static CacheKey GenericAttributeCacheKey => new("Nop.genericattribute.{0}-{1}");
    }

    public interface IGenericAttributeService
    {
        Task<IList<GenericAttribute>> GetAttributesForEntityAsync(int entityId, string keyGroup);
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public class GenericAttributeService(IRepository<GenericAttribute> repository, IShortTermCacheManager shortTermCacheManager) : IGenericAttributeService
    {
        public Task<IList<GenericAttribute>> GetAttributesForEntityAsync(int entityId, string keyGroup) =>
            shortTermCacheManager.GetAsync(
                () => Task.FromResult<IList<GenericAttribute>>(repository.Table.Where(a => a.EntityId == entityId && a.KeyGroup == keyGroup).ToList()),
                NopCommonDefaults.GenericAttributeCacheKey, entityId, keyGroup);

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = await FindAsync(entity, key, storeId);
            return attribute == null ? defaultValue : (TPropType)ValueText.To(typeof(TPropType), attribute.Value);
        }

        /// <summary>An empty value deletes the attribute.</summary>
        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var attribute = await FindAsync(entity, key, storeId);
            var text = ValueText.From(value);

            if (string.IsNullOrWhiteSpace(text))
            {
                if (attribute != null)
                    await repository.DeleteAsync(attribute);
            }
            else if (attribute != null)
                attribute.Value = text;
            else
                await repository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId });

            shortTermCacheManager.Remove(NopCommonDefaults.GenericAttributeCacheKey.Key, entity.Id, entity.GetType().Name);
        }

        private async Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId) =>
            (await GetAttributesForEntityAsync(entity.Id, entity.GetType().Name))
                .FirstOrDefault(a => a.StoreId == storeId && string.Equals(a.Key, key, StringComparison.InvariantCultureIgnoreCase));
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0) where T : ISettings, new();
    }

    /// <summary>One value per key and store; store 0 holds the value for all stores.</summary>
    public class SettingService : ISettingService
    {
        /// <summary>
        /// Values live only in this instance's dictionary, so nothing outlasts the instance, unlike
        /// nopCommerce, whose settings are stored in the database.
        /// </summary>
        private readonly ConcurrentDictionary<(string Key, int StoreId), string> _values = new();

        private static string KeyOf(Type type, string property) => $"{type.Name}.{property}".ToLowerInvariant();

        private static IEnumerable<PropertyInfo> Properties<T>() => typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite);

        private static PropertyInfo Property<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
            (PropertyInfo)((MemberExpression)keySelector.Body).Member;

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in Properties<T>())
            {
                var key = KeyOf(typeof(T), property.Name);
                if (_values.TryGetValue((key, storeId), out var text) || _values.TryGetValue((key, 0), out text))
                    property.SetValue(settings, text == null ? null : ValueText.To(property.PropertyType, text));
            }
            return Task.FromResult(settings);
        }

        public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in Properties<T>())
                _values[(KeyOf(typeof(T), property.Name), storeId)] = ValueText.From(property.GetValue(settings));
            return Task.CompletedTask;
        }

        public Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            foreach (var key in _values.Keys.Where(k => k.Key.StartsWith(typeof(T).Name.ToLowerInvariant() + ".")))
                _values.TryRemove(key, out _);
            return Task.CompletedTask;
        }

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new() =>
            Task.FromResult(_values.ContainsKey((KeyOf(typeof(T), Property(keySelector).Name), storeId)));

        /// <summary>Saves the value for the store when it overrides (or for all stores), else drops the store's own value.</summary>
        public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0) where T : ISettings, new()
        {
            var property = Property(keySelector);
            var key = (KeyOf(typeof(T), property.Name), storeId);
            if (overrideForStore || storeId == 0)
                _values[key] = ValueText.From(property.GetValue(settings));
            else
                _values.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task InsertCustomerAsync(Customer customer);
        Task<bool> IsGuestAsync(Customer customer);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
    }

    public class CustomerService(IRepository<Customer> customers, IRepository<Address> addresses) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) => customers.GetByIdAsync(customerId);

        public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid) =>
            customers.Table.Where(c => c.CustomerGuid == customerGuid).FirstOrDefaultAsync();

        public Task<Customer> GetCustomerByEmailAsync(string email) =>
            customers.Table.Where(c => c.Email == email).FirstOrDefaultAsync();

        public Task InsertCustomerAsync(Customer customer) => customers.InsertAsync(customer);

        /// <summary>A guest has not registered an email.</summary>
        public Task<bool> IsGuestAsync(Customer customer) => Task.FromResult(string.IsNullOrEmpty(customer.Email));

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => addresses.GetByIdAsync(customer.BillingAddressId);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) => addresses.GetByIdAsync(customer.ShippingAddressId);
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public class CurrencyService(IRepository<Currency> repository, CurrencySettings currencySettings) : ICurrencyService
    {
        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => repository.GetByIdAsync(currencyId);

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            repository.Table.Where(c => string.Equals(c.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase)).FirstOrDefaultAsync();

        /// <summary>The one store sells in every currency.</summary>
        public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0) =>
            Task.FromResult<IList<Currency>>(repository.Table.Where(c => !c.Deleted && (showHidden || c.Published)).ToList());

        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            var primary = await GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
            return amount * targetCurrency.Rate / primary.Rate;
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<Language> GetLanguageByIdAsync(int languageId);
        Task<IList<Language>> GetAllLanguagesAsync();
    }

    public class LanguageService(IRepository<Language> repository) : ILanguageService
    {
        public Task<Language> GetLanguageByIdAsync(int languageId) => repository.GetByIdAsync(languageId);

        public Task<IList<Language>> GetAllLanguagesAsync() => Task.FromResult<IList<Language>>(repository.Table.ToList());
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId) where TSettings : ISettings;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    public class LocalizationService(IRepository<LocaleStringResource> repository, ILanguageService languageService, IWorkContext workContext) : ILocalizationService
    {
        /// <summary>The key itself when the working language has no such resource.</summary>
        public async Task<string> GetResourceAsync(string resourceKey)
        {
            var languageId = (await workContext.GetWorkingLanguageAsync()).Id;
            return Find(resourceKey, languageId)?.ResourceValue ?? resourceKey;
        }

        /// <summary>The store keeps no per-language setting values, so the setting's own value stands.</summary>
        public Task<string> GetLocalizedSettingAsync<TSettings>(TSettings settings, Expression<Func<TSettings, string>> keySelector, int languageId, int storeId) where TSettings : ISettings =>
            Task.FromResult(keySelector.Compile()(settings));

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
        {
            foreach (var language in await LanguagesAsync(languageId))
                foreach (var (name, value) in resources)
                {
                    if (Find(name, language.Id) is { } resource)
                        resource.ResourceValue = value;
                    else
                        await repository.InsertAsync(new LocaleStringResource { LanguageId = language.Id, ResourceName = name, ResourceValue = value });
                }
        }

        public async Task DeleteLocaleResourcesAsync(IList<string> resourceNames, int? languageId = null)
        {
            foreach (var resource in repository.Table.Where(r => resourceNames.Contains(r.ResourceName, StringComparer.InvariantCultureIgnoreCase) && (languageId == null || r.LanguageId == languageId)))
                await repository.DeleteAsync(resource);
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
        {
            foreach (var resource in repository.Table.Where(r => r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.InvariantCultureIgnoreCase) && (languageId == null || r.LanguageId == languageId)))
                await repository.DeleteAsync(resource);
        }

        private LocaleStringResource Find(string name, int languageId) =>
            repository.Table.FirstOrDefault(r => r.LanguageId == languageId && string.Equals(r.ResourceName, name, StringComparison.InvariantCultureIgnoreCase));

        private async Task<IList<Language>> LanguagesAsync(int? languageId) =>
            languageId.HasValue ? [await languageService.GetLanguageByIdAsync(languageId.Value)] : await languageService.GetAllLanguagesAsync();
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    public class DefaultLogger(IRepository<Log> repository) : ILogger
    {
        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync("Information", message, exception);

        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync("Warning", message, exception);

        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync("Error", message, exception);

        /// <summary>
        /// The customer argument never reaches the entry, and every call is also echoed to the
        /// console. nopCommerce records the customer, IP and page address on the log entry.
        /// </summary>
        private Task InsertAsync(string level, string message, Exception exception)
        {
            Console.WriteLine($"{level}: {message}");
            return repository.InsertAsync(new Log { LogLevel = level, ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });
        }
    }
}

namespace Nop.Services.Messages
{
    public record Notification(string Type, string Message, bool Encode);

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Notifications wait in TempData for the next page the customer sees.</summary>
    public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory) : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        public void SuccessNotification(string message, bool encode = true) => Add("success", message, encode);

        public void WarningNotification(string message, bool encode = true) => Add("warning", message, encode);

        public void ErrorNotification(string message, bool encode = true) => Add("error", message, encode);

        public static IList<Notification> Read(ITempDataDictionary tempData) =>
            tempData[TempDataKey] is string json ? JsonConvert.DeserializeObject<List<Notification>>(json) : [];

        private void Add(string type, string message, bool encode)
        {
            var tempData = tempDataDictionaryFactory.GetTempData(httpContextAccessor.HttpContext);
            var list = Read(tempData);
            list.Add(new Notification(type, message, encode));
            tempData[TempDataKey] = JsonConvert.SerializeObject(list);
        }
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
        Task<IList<Store>> GetAllStoresAsync();
    }

    public class StoreService(IRepository<Store> repository) : IStoreService
    {
        public Task<Store> GetStoreByIdAsync(int storeId) => repository.GetByIdAsync(storeId);

        public Task<IList<Store>> GetAllStoresAsync() => Task.FromResult<IList<Store>>(repository.Table.ToList());
    }
}

namespace Nop.Services.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    public class ThemeContext : IThemeContext
    {
        /// <summary>
        /// This is always DefaultClean, whereas nopCommerce picks the theme from the customer's
        /// choice or the store settings.
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}
