/*
 * Maps the plugin's endpoints into ASP.NET Core routing, each pairing a route name and path from
 * RedsysDefaults with an action on the RedsysPayment controller. Four of the five paths are
 * prefixed with the language segment; the notification path is mapped on its own, without it.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.RedsysPayment
{
    public class RouteProvider : BaseRouteProvider, IRouteProvider
    {
        #region Methods

        public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
        {
            var languagePattern = GetLanguageRoutePattern();
            // The trailing slash separates the language segment from each path appended below,
            // giving patterns of the form language/path.
            languagePattern += "/";
            
            // This pattern omits the language segment, so the notification URL doesn't depend on
            // the storefront language.
            endpointRouteBuilder.MapControllerRoute(
                RedsysDefaults.NotificationRoute,
                RedsysDefaults.NotificationUrl,
                new { controller = "RedsysPayment", action = "Notification" });

            endpointRouteBuilder.MapControllerRoute(
                RedsysDefaults.RedirectHandlerRoute,
                languagePattern + RedsysDefaults.RedirectHandlerUrl,
                new { controller = "RedsysPayment", action = "RedirectHandler" });

            endpointRouteBuilder.MapControllerRoute(
                RedsysDefaults.StartPaymentRoute,
                languagePattern + RedsysDefaults.StartPaymentUrl,
                new { controller = "RedsysPayment", action = "StartPayment" });

            endpointRouteBuilder.MapControllerRoute(
                RedsysDefaults.ReturnHandlerRoute,
                languagePattern + RedsysDefaults.ReturnHandlerUrl,
                new { controller = "RedsysPayment", action = "ReturnHandler" });

            endpointRouteBuilder.MapControllerRoute(
                RedsysDefaults.CancelHandlerRoute,
                languagePattern + RedsysDefaults.CancelHandlerUrl,
                new { controller = "RedsysPayment", action = "CancelHandler" });
        }

        #endregion

        #region Properties

        public int Priority => -100;

        #endregion
    }
}
