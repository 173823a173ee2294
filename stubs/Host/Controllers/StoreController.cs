// Example store host (stand-in for nopCommerce): the public store pages the plug-in joins or redirects to.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework;

namespace Nop.Host.Controllers;

public class StoreController(IWorkContext workContext, IStoreContext storeContext, IShoppingCartService shoppingCartService,
    IProductService productService, ICustomerService customerService, ICurrencyService currencyService,
    IGenericAttributeService genericAttributeService, IOrderTotalCalculationService orderTotalCalculationService,
    IOrderProcessingService orderProcessingService, IOrderService orderService, IPaymentPluginManager paymentPluginManager) : Controller
{
    [HttpGet("/")]
    public async Task<IActionResult> Index()
    {
        ViewBag.Customer = await workContext.GetCurrentCustomerAsync();
        ViewBag.Currency = await workContext.GetWorkingCurrencyAsync();
        ViewBag.Currencies = await currencyService.GetAllCurrenciesAsync();
        return View(await productService.GetAllProductsAsync());
    }

    [HttpPost("/cart/add/{productId:int}")]
    public async Task<IActionResult> AddToCart(int productId)
    {
        await shoppingCartService.AddToCartAsync(await workContext.GetCurrentCustomerAsync(), await productService.GetProductByIdAsync(productId),
            ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id, 1);
        return RedirectToRoute("ShoppingCart");
    }

    [HttpPost("/cart/clear")]
    public async Task<IActionResult> ClearCart()
    {
        await shoppingCartService.ClearShoppingCartAsync(await workContext.GetCurrentCustomerAsync(), (await storeContext.GetCurrentStoreAsync()).Id);
        return RedirectToRoute("ShoppingCart");
    }

    [HttpPost("/currency/{currencyId:int}")]
    public async Task<IActionResult> SetCurrency(int currencyId)
    {
        await workContext.SetWorkingCurrencyAsync(await currencyService.GetCurrencyByIdAsync(currencyId));
        return Redirect("/");
    }

    [HttpGet("/cart", Name = "ShoppingCart")]
    public async Task<IActionResult> Cart()
    {
        var cart = await GetCartAsync();
        ViewBag.Total = (await orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: false)).shoppingCartTotal;
        ViewBag.Products = (await productService.GetAllProductsAsync()).ToDictionary(p => p.Id);
        return View(cart);
    }

    [HttpGet("/login", Name = "Login")]
    public IActionResult Login() => View();

    [HttpPost("/login")]
    public async Task<IActionResult> Login(string email)
    {
        var customer = await customerService.GetCustomerByEmailAsync(email);
        if (customer == null)
            return View();

        // The stub signs in by email alone, with no password check, unlike nopCommerce, which
        // validates the credentials before signing the customer in.
        Response.Cookies.Append(WebWorkContext.CustomerCookieName, customer.CustomerGuid.ToString(), new CookieOptions { HttpOnly = true });
        return Redirect("/");
    }

    /// <summary>
    /// A fixed text stands in for any topic, unlike nopCommerce, which loads the topic by its
    /// system name.
    /// </summary>
    [HttpGet("/t/{SystemName}", Name = "Topic")]
    [HttpGet("/t-popup/{SystemName}", Name = "TopicPopup")]
    public IActionResult Topic(string systemName) => Content($"Terms of service ({systemName}): goods are sold as seen.");

    [HttpGet("/checkout/paymentmethod")]
    public async Task<IActionResult> PaymentMethod()
    {
        var cart = await GetCartAsync();
        var methods = new List<(IPaymentMethod Method, decimal Fee, string Description)>();
        foreach (var method in await paymentPluginManager.LoadActivePluginsAsync())
            if (!await method.HidePaymentMethodAsync(cart))
                methods.Add((method, await method.GetAdditionalHandlingFeeAsync(cart), await method.GetPaymentMethodDescriptionAsync()));
        return View(methods);
    }

    [HttpPost("/checkout/paymentmethod")]
    public async Task<IActionResult> PaymentMethod(string paymentMethod)
    {
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.SelectedPaymentMethodAttribute,
            paymentMethod, (await storeContext.GetCurrentStoreAsync()).Id);
        return Redirect("/checkout/paymentinfo");
    }

    [HttpGet("/checkout/paymentinfo")]
    public async Task<IActionResult> PaymentInfo() => View(await GetSelectedPaymentMethodAsync());

    [HttpPost("/checkout/paymentinfo")]
    public async Task<IActionResult> PaymentInfo(IFormCollection form)
    {
        var paymentMethod = await GetSelectedPaymentMethodAsync();
        var warnings = await paymentMethod.ValidatePaymentFormAsync(form);
        if (warnings.Any())
        {
            ViewBag.Warnings = warnings;
            return View(paymentMethod);
        }

        await orderProcessingService.SetProcessPaymentRequestAsync(await paymentMethod.GetPaymentInfoAsync(form));
        return Redirect("/checkout/confirm");
    }

    [HttpGet("/checkout/confirm")]
    public async Task<IActionResult> Confirm()
    {
        ViewBag.Total = (await orderTotalCalculationService.GetShoppingCartTotalAsync(await GetCartAsync())).shoppingCartTotal;
        return View("Confirm");
    }

    [HttpPost("/checkout/confirm")]
    public async Task<IActionResult> ConfirmOrder()
    {
        var paymentMethod = await GetSelectedPaymentMethodAsync();
        var request = await orderProcessingService.GetProcessPaymentRequestAsync() ?? new ProcessPaymentRequest();
        request.StoreId = (await storeContext.GetCurrentStoreAsync()).Id;
        request.CustomerId = (await workContext.GetCurrentCustomerAsync()).Id;
        request.PaymentMethodSystemName = paymentMethod.PluginDescriptor.SystemName;

        var result = await orderProcessingService.PlaceOrderAsync(request);
        if (!result.Success)
        {
            ViewBag.Warnings = result.Errors;
            return await Confirm();
        }

        await orderProcessingService.SetProcessPaymentRequestAsync(null);
        await paymentMethod.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = result.PlacedOrder });
        if (Response.StatusCode is >= 300 and < 400)
            return new EmptyResult();

        return RedirectToRoute("CheckoutCompleted", new { orderId = result.PlacedOrder.Id });
    }

    [HttpGet("/checkout/completed/{orderId:int}", Name = "CheckoutCompleted")]
    public async Task<IActionResult> Completed(int orderId) => await OrderViewAsync(orderId, "Completed");

    [HttpGet("/orderdetails/{orderId:int}", Name = "OrderDetails")]
    public async Task<IActionResult> OrderDetails(int orderId) => await OrderViewAsync(orderId, "OrderDetails");

    /// <summary>
    /// Retry of the payment from the order details, as the store offers it when the method allows.
    /// </summary>
    [HttpPost("/orderdetails/{orderId:int}/repost")]
    public async Task<IActionResult> RePostPayment(int orderId)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        // The stub asks only the plug-in whether re-posting is possible. nopCommerce's payment
        // service also requires re-posting to be enabled in settings, the method to be active, and
        // the order to be pending, not deleted and not cancelled.
        if (order.CustomerId != (await workContext.GetCurrentCustomerAsync()).Id || !await paymentMethod.CanRePostProcessPaymentAsync(order))
            return RedirectToRoute("OrderDetails", new { orderId });

        await paymentMethod.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        return Response.StatusCode is >= 300 and < 400 ? new EmptyResult() : RedirectToRoute("OrderDetails", new { orderId });
    }

    private async Task<IActionResult> OrderViewAsync(int orderId, string view)
    {
        var order = await orderService.GetOrderByIdAsync(orderId);
        if (order == null || order.CustomerId != (await workContext.GetCurrentCustomerAsync()).Id)
            return Challenge();

        var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);
        ViewBag.CanRePost = paymentMethod != null && await paymentMethod.CanRePostProcessPaymentAsync(order);
        ViewBag.Notes = (await orderService.GetOrderNotesByOrderIdAsync(orderId)).Where(n => n.DisplayToCustomer).ToList();
        return View(view, order);
    }

    private async Task<IList<ShoppingCartItem>> GetCartAsync() =>
        await shoppingCartService.GetShoppingCartAsync(await workContext.GetCurrentCustomerAsync(), ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id);

    private async Task<IPaymentMethod> GetSelectedPaymentMethodAsync() =>
        await paymentPluginManager.LoadPluginBySystemNameAsync(await genericAttributeService.GetAttributeAsync<string>(
            await workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.SelectedPaymentMethodAttribute, (await storeContext.GetCurrentStoreAsync()).Id));
}
