// Stand-in for the nopCommerce host (Nop.Core): only the members the plug-in and the example host call, in memory.
using System.Collections.Concurrent;
using System.Net.Mail;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException(string message) : Exception(message);

    public static class CommonHelper
    {
        /// <summary>
        /// This stub checks with MailAddress, whereas nopCommerce matches a regular expression, so
        /// borderline addresses can be judged differently.
        /// </summary>
        public static bool IsValidEmail(string email) =>
            !string.IsNullOrWhiteSpace(email) && MailAddress.TryCreate(email.Trim(), out var address) && address.Address == email.Trim();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task SetCurrentCustomerAsync(Customer customer = null);
        Task<Language> GetWorkingLanguageAsync();
        Task SetWorkingLanguageAsync(Language language);
        Task<Currency> GetWorkingCurrencyAsync();
        Task SetWorkingCurrencyAsync(Currency currency);
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetCurrentIpAddress();
        string GetCurrentRequestProtocol();
        string GetStoreLocation();
    }

    /// <summary>Store location from the current request, else from the store's URL.</summary>
    public class WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext) : IWebHelper
    {
        public string GetCurrentIpAddress() => httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? "";

        public string GetCurrentRequestProtocol() => httpContextAccessor.HttpContext?.Request.Scheme ?? "http";

        public string GetStoreLocation()
        {
            var request = httpContextAccessor.HttpContext?.Request;
            if (request != null && request.Host.HasValue)
                return $"{request.Scheme}://{request.Host}{request.PathBase}/";

            return storeContext.GetCurrentStoreAsync().Result.Url.TrimEnd('/') + "/";
        }
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey(string key)
    {
        public string Key { get; set; } = key;

        /// <summary>Minutes</summary>
        public int CacheTime { get; set; } = 60;
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        CacheKey PrepareKeyForShortTermCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task SetAsync<T>(CacheKey key, T data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime Expires)> _items = new();

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(string.Format(cacheKey.Key, cacheKeyParameters)) { CacheTime = cacheKey.CacheTime };

        /// <summary>
        /// Keeps the key's own CacheTime, whereas nopCommerce gives short-term keys its configured
        /// short-term cache time.
        /// </summary>
        public CacheKey PrepareKeyForShortTermCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters);

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (_items.TryGetValue(key.Key, out var item) && item.Expires > DateTime.UtcNow)
                return (T)item.Value;

            var value = await acquire();
            await SetAsync(key, value);
            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (key.CacheTime > 0)
                _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(string.Format(cacheKey.Key, cacheKeyParameters), out _);
            return Task.CompletedTask;
        }
    }

    /// <summary>Per-request cache of entity lookups.</summary>
    public interface IShortTermCacheManager
    {
        Task<T> GetAsync<T>(Func<Task<T>> acquire, CacheKey cacheKey, params object[] cacheKeyParameters);
        void Remove(string cacheKey, params object[] cacheKeyParameters);
    }

    public class PerRequestCacheManager : IShortTermCacheManager
    {
        private readonly Dictionary<string, object> _items = new();

        public async Task<T> GetAsync<T>(Func<Task<T>> acquire, CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            var key = string.Format(cacheKey.Key, cacheKeyParameters);
            if (_items.TryGetValue(key, out var value))
                return (T)value;

            var result = await acquire();
            _items[key] = result;
            return result;
        }

        public void Remove(string cacheKey, params object[] cacheKeyParameters) =>
            _items.Remove(string.Format(cacheKey, cacheKeyParameters));
    }

    public interface ILocker
    {
        /// <returns>False when another caller holds the lock</returns>
        Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
    }

    public class MemoryLocker : ILocker
    {
        private readonly ConcurrentDictionary<string, DateTime> _locks = new();

        public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
        {
            var expires = DateTime.UtcNow + expirationTime;
            if (!_locks.TryAdd(resource, expires))
            {
                if (!_locks.TryGetValue(resource, out var held) || held > DateTime.UtcNow || !_locks.TryUpdate(resource, expires, held))
                    return false;
            }

            try
            {
                await action();
                return true;
            }
            finally
            {
                _locks.TryRemove(resource, out _);
            }
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings;
}

namespace Nop.Core.Events
{
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // A consumer that throws stops the loop and the exception reaches the caller, whereas
            // nopCommerce's publisher logs each consumer's exception and goes on to the next.
            foreach (var consumer in serviceProvider.GetServices<Nop.Services.Events.IConsumer<TEvent>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface INopFileProvider
    {
        bool FileExists(string filePath);
        string MapPath(string path);
    }

    public class NopFileProvider(string root) : INopFileProvider
    {
        public bool FileExists(string filePath) => File.Exists(filePath);

        public string MapPath(string path) =>
            Path.Combine(root, path.TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
    }

    public class EngineContext(IServiceProvider root)
    {
        public static EngineContext Current { get; set; }

        /// <summary>From the current request's scope, else from the root container.</summary>
        public T Resolve<T>() where T : class
        {
            var httpContext = root.GetService<IHttpContextAccessor>()?.HttpContext;
            // An unregistered service throws here, whereas nopCommerce's engine returns null.
            return (httpContext?.RequestServices ?? root).GetRequiredService<T>();
        }
    }
}
