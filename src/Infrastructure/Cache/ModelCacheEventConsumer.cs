using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Services.Events;

namespace MelveVo.Plugin.Payments.RedsysPayment.Infrastructure.Cache;

public class ModelCacheEventConsumer
{
    /// <summary>
    /// Key for available themes list caching
    /// </summary>
    public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";

    public static CacheKey THEMES_PATH_CacheKey => new CacheKey(THEMES_PATH);
}
