/*
 * Resolves the path of a plugin view for the working theme and caches the answer per theme and
 * file. GetViewPathAsync adds the .cshtml extension when it is missing and then calls
 * GetThemesPathAsync. That method tries four locations in a fixed order and returns the first one
 * that exists. If none exists, it returns the last candidate anyway.
 */
using MelveVo.Plugin.Payments.RedsysPayment.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Themes;

namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

public class ResolveViewPathHelper
{
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        // The check ignores case, so "Configure.CSHTML" is left as it is rather than getting a
        // second extension.
        if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
        {
            viewname += ".cshtml";
        }

        return await GetThemesPathAsync(viewname);
    }

    public static async Task<string> GetThemesPathAsync(string file)
    {
        var currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();

        var staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
        // The key holds both the theme name and the file, so each theme resolves and caches its
        // own path.
        var cacheKey = staticCacheManager.PrepareKeyForDefaultCache(
            ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);

        // Files are only checked on a cache miss, so a view added later is not seen while the
        // cached entry lasts.
        return await staticCacheManager.GetAsync(cacheKey, () =>
        {
            var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            var path = "/Plugins/" + PluginLog.SystemName + "/Themes/" + currentThemeName + "/Views/" + file;
            // The order is: current theme under /Plugins, DefaultClean under /Plugins, current
            // theme under PluginLog.Folder, then DefaultClean under PluginLog.Folder. For example,
            // theme "Pavilion" tries
            // "/Plugins/{SystemName}/Themes/Pavilion/Views/Configure.cshtml" first.
            if (!fileProvider.FileExists(fileProvider.MapPath(path)))
            {
                path = "/Plugins/" + PluginLog.SystemName + "/Themes/DefaultClean/Views/" + file;
                if (!fileProvider.FileExists(fileProvider.MapPath(path)))
                {
                    path = PluginLog.Folder + PluginLog.SystemName + "/Themes/" + currentThemeName + "/Views/" + file;
                    if (!fileProvider.FileExists(fileProvider.MapPath(path)))
                    {
                        // This last fallback is returned without checking that the file exists.
                        path = PluginLog.Folder + PluginLog.SystemName + "/Themes/DefaultClean/Views/" + file;
                    }
                }
            }
            return path;
        });
    }
}
