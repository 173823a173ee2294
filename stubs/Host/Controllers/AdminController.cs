// Example store host (stand-in for nopCommerce): the admin pages that call the plug-in (orders, warnings, plug-ins).
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Payments;
using Nop.Core.Events;
using Nop.Services.Common;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.Framework;

namespace Nop.Host.Controllers;

[Route("admin")]
public class AdminController(IOrderService orderService, IPaymentPluginManager paymentPluginManager, IEventPublisher eventPublisher,
    INotificationService notificationService, IWorkContext workContext, IGenericAttributeService genericAttributeService,
    IServiceProvider serviceProvider) : Controller
{
    [HttpGet("")]
    public async Task<IActionResult> Index()
    {
        ViewBag.Plugins = serviceProvider.GetServices<IPaymentMethod>().ToList();
        return View(await orderService.GetOrdersAsync());
    }

    [HttpGet("order/{orderId:int}")]
    public async Task<IActionResult> Order(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        ViewBag.PaymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        ViewBag.Notes = await orderService.GetOrderNotesByOrderIdAsync(orderId);
        return View(order);
    }

    /// <summary>
    /// Capture, refund, partial refund or void through the order's payment method; the order takes the new payment status.
    /// </summary>
    [HttpPost("order/{orderId:int}/{operation}")]
    public async Task<IActionResult> OrderAction(int orderId, string operation, decimal amount)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        PaymentResult result;
        // The stub calls the payment method directly and sets the order fields itself. nopCommerce
        // does this through its order processing service, whose capture, refund and void methods
        // first check that the operation is allowed and also add an order note.
        switch (operation)
        {
            case "capture":
                var capture = await paymentMethod.CaptureAsync(new CapturePaymentRequest { Order = order });
                if (capture.Success)
                {
                    order.CaptureTransactionId = capture.CaptureTransactionId;
                    order.CaptureTransactionResult = capture.CaptureTransactionResult;
                    order.PaymentStatus = capture.NewPaymentStatus;
                    order.PaidDateUtc = DateTime.UtcNow;
                }
                result = capture;
                break;
            case "refund":
            case "partialrefund":
                var partial = operation == "partialrefund";
                var toRefund = partial ? amount : order.OrderTotal - order.RefundedAmount;
                var refund = await paymentMethod.RefundAsync(new RefundPaymentRequest { Order = order, AmountToRefund = toRefund, IsPartialRefund = partial });
                if (refund.Success)
                {
                    order.RefundedAmount += toRefund;
                    order.PaymentStatus = refund.NewPaymentStatus;
                }
                result = refund;
                break;
            case "void":
                var voided = await paymentMethod.VoidAsync(new VoidPaymentRequest { Order = order });
                if (voided.Success)
                    order.PaymentStatus = voided.NewPaymentStatus;
                result = voided;
                break;
            default:
                return NotFound();
        }

        await orderService.UpdateOrderAsync(order);
        foreach (var error in result.Errors)
            notificationService.ErrorNotification(error);
        if (result.Success)
            notificationService.SuccessNotification($"Done: {operation}, payment status {order.PaymentStatus}");
        return Redirect($"/admin/order/{orderId}");
    }

    [HttpGet("warnings")]
    public async Task<IActionResult> Warnings()
    {
        var warnings = new List<SystemWarningModel>();
        await eventPublisher.PublishAsync(new SystemWarningCreatedEvent(warnings));
        return View(warnings);
    }

    [HttpPost("plugin/{systemName}/{operation}")]
    public async Task<IActionResult> Plugin(string systemName, string operation)
    {
        var plugin = serviceProvider.GetServices<IPaymentMethod>().First(p => p.PluginDescriptor.SystemName == systemName);
        if (operation == "install" && !plugin.PluginDescriptor.Installed)
            await plugin.InstallAsync();
        if (operation == "uninstall" && plugin.PluginDescriptor.Installed)
            await plugin.UninstallAsync();
        return Redirect("/admin");
    }

    [HttpPost("storescope")]
    public async Task<IActionResult> StoreScope(int storeId)
    {
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), WebStoreContext.StoreScopeAttribute, storeId);
        return Redirect("/admin");
    }
}
