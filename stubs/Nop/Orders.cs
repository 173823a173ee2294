// Stand-in for the nopCommerce host (Nop.Services.Orders, Payments, Plugins): cart, totals, order placing and the
// payment plug-in contract, in memory.
using System.Collections.Concurrent;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Nop.Services.Orders
{
    public enum CustomValueDisplayLocation
    {
        ShippingMethod = 0,
        PaymentMethod = 1,
        CompletedPage = 2
    }

    public class CustomValue(string name, string value, CustomValueDisplayLocation displayLocation = CustomValueDisplayLocation.PaymentMethod, bool displayToCustomer = false, string displayName = null)
    {
        public string Name { get; } = name;
        public string Value { get; set; } = value;
        public CustomValueDisplayLocation DisplayLocation { get; } = displayLocation;
        public bool DisplayToCustomer { get; } = displayToCustomer;
        public string DisplayName { get; } = displayName;
    }

    /// <summary>Custom values by name, kept on the order as XML.</summary>
    public class CustomValues : Dictionary<string, CustomValue>
    {
        public void Add(CustomValue customValue) => this[customValue.Name] = customValue;

        public string SerializeToXml() =>
            new XElement("CustomValues", Values.Select(v => new XElement("Value",
                new XAttribute("Name", v.Name), new XAttribute("Location", v.DisplayLocation),
                new XAttribute("DisplayToCustomer", v.DisplayToCustomer), v.Value ?? ""))).ToString();

        public void FillByXml(string customValuesXml, bool displayToCustomerOnly)
        {
            if (string.IsNullOrWhiteSpace(customValuesXml))
                return;

            foreach (var element in XElement.Parse(customValuesXml).Elements("Value"))
            {
                var display = (bool)element.Attribute("DisplayToCustomer");
                if (!displayToCustomerOnly || display)
                    Add(new CustomValue((string)element.Attribute("Name"), element.Value,
                        Enum.Parse<CustomValueDisplayLocation>((string)element.Attribute("Location")), display));
            }
        }
    }

    public class PlaceOrderResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public Order PlacedOrder { get; set; }
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<Order> GetOrderByGuidAsync(Guid orderGuid);
        Task<IList<Order>> GetOrdersAsync();
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId);
    }

    public class OrderService(IRepository<Order> orders, IRepository<OrderNote> notes) : IOrderService
    {
        public Task<Order> GetOrderByIdAsync(int orderId) => orders.GetByIdAsync(orderId);

        public Task<Order> GetOrderByGuidAsync(Guid orderGuid) => orders.Table.Where(o => o.OrderGuid == orderGuid).FirstOrDefaultAsync();

        public Task<IList<Order>> GetOrdersAsync() => Task.FromResult<IList<Order>>(orders.Table.OrderByDescending(o => o.Id).ToList());

        public Task InsertOrderAsync(Order order) => orders.InsertAsync(order);

        public Task UpdateOrderAsync(Order order) => orders.UpdateAsync(order);

        public Task InsertOrderNoteAsync(OrderNote orderNote) => notes.InsertAsync(orderNote);

        public Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId) =>
            Task.FromResult<IList<OrderNote>>(notes.Table.Where(n => n.OrderId == orderId).ToList());
    }

    public interface IShoppingCartService
    {
        Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0);
        Task AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity);
        Task ClearShoppingCartAsync(Customer customer, int storeId);
        Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes);
        Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity,
            bool addRequiredProducts, int shoppingCartItemId, bool getStandardWarnings, bool getAttributesWarnings,
            bool getGiftCardWarnings, bool getRequiredProductWarnings, bool getRentalWarnings);
        Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart);
    }

    public class ShoppingCartService(IRepository<ShoppingCartItem> repository, IProductService productService) : IShoppingCartService
    {
        public Task<IList<ShoppingCartItem>> GetShoppingCartAsync(Customer customer, ShoppingCartType? shoppingCartType = null, int storeId = 0) =>
            Task.FromResult<IList<ShoppingCartItem>>(repository.Table.Where(i => i.CustomerId == customer.Id
                && (shoppingCartType == null || i.ShoppingCartType == shoppingCartType) && (storeId == 0 || i.StoreId == storeId)).ToList());

        /// <summary>
        /// Unlike nopCommerce, whose AddToCartAsync runs the item checks and returns warnings, this
        /// stub runs no checks. It also finds an existing line by product id alone, where
        /// nopCommerce matches attributes as well.
        /// </summary>
        public async Task AddToCartAsync(Customer customer, Product product, ShoppingCartType shoppingCartType, int storeId, int quantity)
        {
            var item = (await GetShoppingCartAsync(customer, shoppingCartType, storeId)).FirstOrDefault(i => i.ProductId == product.Id);
            if (item != null)
                item.Quantity += quantity;
            else
                await repository.InsertAsync(new ShoppingCartItem { CustomerId = customer.Id, StoreId = storeId, ProductId = product.Id, Quantity = quantity, ShoppingCartType = shoppingCartType });
        }

        public async Task ClearShoppingCartAsync(Customer customer, int storeId)
        {
            foreach (var item in await GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId))
                await repository.DeleteAsync(item);
        }

        /// <summary>The store defines no checkout attributes, so only an empty cart is refused.</summary>
        public Task<IList<string>> GetShoppingCartWarningsAsync(IList<ShoppingCartItem> shoppingCart, string checkoutAttributesXml, bool validateCheckoutAttributes) =>
            Task.FromResult<IList<string>>(shoppingCart.Any() ? [] : ["Your shopping cart is empty"]);

        /// <summary>
        /// Only the product's presence, its published flag and a positive quantity are checked
        /// here; the get…Warnings flags and the other arguments are ignored. nopCommerce honours
        /// those flags and also checks stock and quantity limits.
        /// </summary>
        public Task<IList<string>> GetShoppingCartItemWarningsAsync(Customer customer, ShoppingCartType shoppingCartType, Product product, int storeId,
            string attributesXml, decimal customerEnteredPrice, DateTime? rentalStartDate, DateTime? rentalEndDate, int quantity,
            bool addRequiredProducts, int shoppingCartItemId, bool getStandardWarnings, bool getAttributesWarnings,
            bool getGiftCardWarnings, bool getRequiredProductWarnings, bool getRentalWarnings)
        {
            var warnings = new List<string>();
            if (product == null || !product.Published)
                warnings.Add("Product is not available");
            if (quantity <= 0)
                warnings.Add("Quantity should be positive");
            return Task.FromResult<IList<string>>(warnings);
        }

        public async Task<bool> ShoppingCartRequiresShippingAsync(IList<ShoppingCartItem> shoppingCart)
        {
            foreach (var item in shoppingCart)
                if ((await productService.GetProductByIdAsync(item.ProductId))?.IsShipEnabled == true)
                    return true;
            return false;
        }
    }

    public interface IOrderTotalCalculationService
    {
        Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart);
        Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage);
        Task<(decimal? shoppingCartTotal, decimal discountAmount, List<string> appliedDiscounts, List<string> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true);
    }

    /// <summary>Totals in the primary store currency: item prices plus the selected payment method's fee.</summary>
    public class OrderTotalCalculationService(IProductService productService, IGenericAttributeService genericAttributeService,
        ICustomerService customerService, IServiceProvider serviceProvider) : IOrderTotalCalculationService
    {
        /// <summary>
        /// The subtotal here is only price times quantity, so a missing product throws. nopCommerce
        /// also applies attribute prices, discounts and tax.
        /// </summary>
        public async Task<decimal> GetShoppingCartSubTotalAsync(IList<ShoppingCartItem> cart)
        {
            var subTotal = 0m;
            foreach (var item in cart)
                subTotal += (await productService.GetProductByIdAsync(item.ProductId)).Price * item.Quantity;
            return subTotal;
        }

        public async Task<decimal> CalculatePaymentAdditionalFeeAsync(IList<ShoppingCartItem> cart, decimal fee, bool usePercentage) =>
            Math.Round(usePercentage ? await GetShoppingCartSubTotalAsync(cart) * fee / 100 : fee, 2);

        /// <summary>
        /// Unlike nopCommerce, no shipping, tax, discounts, gift cards or reward points enter this
        /// total. useRewardPoints is ignored and the other outputs are always zero or empty. The
        /// total is the subtotal plus the fee of the payment method saved on the first item's
        /// customer.
        /// </summary>
        public async Task<(decimal? shoppingCartTotal, decimal discountAmount, List<string> appliedDiscounts, List<string> appliedGiftCards, int redeemedRewardPoints, decimal redeemedRewardPointsAmount)>
            GetShoppingCartTotalAsync(IList<ShoppingCartItem> cart, bool? useRewardPoints = null, bool usePaymentMethodAdditionalFee = true)
        {
            if (!cart.Any())
                return (null, 0, [], [], 0, 0);

            var total = await GetShoppingCartSubTotalAsync(cart);
            if (usePaymentMethodAdditionalFee)
            {
                var first = cart[0];
                var customer = await customerService.GetCustomerByIdAsync(first.CustomerId);
                var systemName = await genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, first.StoreId);
                var paymentMethod = await serviceProvider.GetRequiredService<IPaymentPluginManager>().LoadPluginBySystemNameAsync(systemName);
                if (paymentMethod != null)
                    total += await paymentMethod.GetAdditionalHandlingFeeAsync(cart);
            }

            return (total, 0, [], [], 0, 0);
        }
    }

    public interface IOrderProcessingService
    {
        Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest);
        Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest);
        Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync();
        Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart);
        Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        bool CanMarkOrderAsAuthorized(Order order);
        Task MarkAsAuthorizedAsync(Order order);
    }

    public class OrderProcessingService(IOrderService orderService, ICustomerService customerService, IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService, IPaymentPluginManager paymentPluginManager, IWorkContext workContext,
        ICurrencyService currencyService, CurrencySettings currencySettings, OrderSettings orderSettings, IWebHelper webHelper) : IOrderProcessingService
    {
        private static readonly ConcurrentDictionary<int, ProcessPaymentRequest> PaymentRequests = new();

        /// <summary>Builds the order from the customer's cart; the payment method may refuse it.</summary>
        public async Task<PlaceOrderResult> PlaceOrderAsync(ProcessPaymentRequest processPaymentRequest)
        {
            // Unlike nopCommerce, this stub does not validate the cart or addresses, writes no
            // order items and always calls the payment method, even for a zero total. It only
            // totals the cart and saves the order header with a note.
            var result = new PlaceOrderResult();
            var customer = await customerService.GetCustomerByIdAsync(processPaymentRequest.CustomerId);
            var cart = await shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, processPaymentRequest.StoreId);
            var total = (await orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;
            if (total == null)
            {
                result.Errors.Add("Your shopping cart is empty");
                return result;
            }

            processPaymentRequest.OrderTotal = total.Value;
            if (processPaymentRequest.OrderGuid == Guid.Empty)
                processPaymentRequest.OrderGuid = Guid.NewGuid();

            // A missing method throws out of PlaceOrderAsync here; nopCommerce catches such
            // exceptions, logs them and returns them as errors in the result.
            var paymentMethod = await paymentPluginManager.LoadPluginBySystemNameAsync(processPaymentRequest.PaymentMethodSystemName)
                ?? throw new NopException("Payment method couldn't be loaded");
            var paymentResult = await paymentMethod.ProcessPaymentAsync(processPaymentRequest);
            if (!paymentResult.Success)
            {
                foreach (var error in paymentResult.Errors)
                    result.Errors.Add($"Payment error: {error}");
                return result;
            }

            var currency = await workContext.GetWorkingCurrencyAsync();
            var primary = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
            var order = new Order
            {
                OrderGuid = processPaymentRequest.OrderGuid,
                StoreId = processPaymentRequest.StoreId,
                CustomerId = customer.Id,
                CustomerLanguageId = customer.LanguageId ?? (await workContext.GetWorkingLanguageAsync()).Id,
                CustomerCurrencyCode = currency.CurrencyCode,
                CurrencyRate = currency.Rate / primary.Rate,
                CustomerIp = webHelper.GetCurrentIpAddress(),
                OrderTotal = total.Value,
                OrderStatus = OrderStatus.Pending,
                PaymentStatus = paymentResult.NewPaymentStatus,
                PaymentMethodSystemName = processPaymentRequest.PaymentMethodSystemName,
                CustomValuesXml = processPaymentRequest.CustomValues.SerializeToXml(),
                CreatedOnUtc = DateTime.UtcNow
            };
            await orderService.InsertOrderAsync(order);
            order.CustomOrderNumber = order.Id.ToString();
            await orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = "Order placed", CreatedOnUtc = DateTime.UtcNow });
            await shoppingCartService.ClearShoppingCartAsync(customer, processPaymentRequest.StoreId);

            result.PlacedOrder = order;
            return result;
        }

        /// <summary>
        /// Requests live in a static dictionary keyed by customer id, shared by every instance and
        /// kept until cleared with null, whereas nopCommerce keeps this request in the customer's
        /// session.
        /// </summary>
        public async Task SetProcessPaymentRequestAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var customerId = (await workContext.GetCurrentCustomerAsync()).Id;
            if (processPaymentRequest == null)
                PaymentRequests.TryRemove(customerId, out _);
            else
                PaymentRequests[customerId] = processPaymentRequest;
        }

        public async Task<ProcessPaymentRequest> GetProcessPaymentRequestAsync() =>
            PaymentRequests.GetValueOrDefault((await workContext.GetCurrentCustomerAsync()).Id);

        public async Task<bool> ValidateMinOrderSubtotalAmountAsync(IList<ShoppingCartItem> cart) =>
            await orderTotalCalculationService.GetShoppingCartSubTotalAsync(cart) >= orderSettings.MinOrderSubtotalAmount;

        public async Task<bool> ValidateMinOrderTotalAmountAsync(IList<ShoppingCartItem> cart) =>
            ((await orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal ?? 0) >= orderSettings.MinOrderTotalAmount;

        public bool CanMarkOrderAsPaid(Order order) =>
            order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus is PaymentStatus.Pending or PaymentStatus.Authorized;

        /// <summary>
        /// There is no CanMarkOrderAsPaid check here. nopCommerce throws when the order can't be
        /// marked as paid, and it also raises an event and sends notifications.
        /// </summary>
        public async Task MarkOrderAsPaidAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            if (order.OrderStatus == OrderStatus.Pending)
                order.OrderStatus = OrderStatus.Processing;
            await orderService.UpdateOrderAsync(order);
            await orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = "Order has been marked as paid", CreatedOnUtc = DateTime.UtcNow });
        }

        public bool CanMarkOrderAsAuthorized(Order order) =>
            order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus == PaymentStatus.Pending;

        public async Task MarkAsAuthorizedAsync(Order order)
        {
            order.PaymentStatus = PaymentStatus.Authorized;
            if (order.OrderStatus == OrderStatus.Pending)
                order.OrderStatus = OrderStatus.Processing;
            await orderService.UpdateOrderAsync(order);
            await orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = "Order has been marked as authorized", CreatedOnUtc = DateTime.UtcNow });
        }
    }
}

namespace Nop.Services.Payments
{
    /// <summary>
    /// nopCommerce also defines Unknown = 0 and Button = 20, which this stub lacks.
    /// </summary>
    public enum PaymentMethodType
    {
        Standard = 10,
        Redirection = 15
    }

    /// <summary>
    /// nopCommerce also has Manual = 10 and Automatic = 20.
    /// </summary>
    public enum RecurringPaymentType
    {
        NotSupported = 0
    }

    public abstract class PaymentResult
    {
        public IList<string> Errors { get; set; } = new List<string>();
        public bool Success => !Errors.Any();
        public void AddError(string error) => Errors.Add(error);
    }

    public class ProcessPaymentRequest
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public Guid OrderGuid { get; set; }
        public decimal OrderTotal { get; set; }
        public string PaymentMethodSystemName { get; set; }
        public Order InitialOrder { get; set; }
        public Orders.CustomValues CustomValues { get; set; } = new();
    }

    public class ProcessPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class PostProcessPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentRequest
    {
        public Order Order { get; set; }
    }

    public class CapturePaymentResult : PaymentResult
    {
        public string CaptureTransactionId { get; set; }
        public string CaptureTransactionResult { get; set; }
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class RefundPaymentRequest
    {
        public Order Order { get; set; }
        public decimal AmountToRefund { get; set; }
        public bool IsPartialRefund { get; set; }
    }

    public class RefundPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class VoidPaymentRequest
    {
        public Order Order { get; set; }
    }

    public class VoidPaymentResult : PaymentResult
    {
        public PaymentStatus NewPaymentStatus { get; set; } = PaymentStatus.Pending;
    }

    public class CancelRecurringPaymentRequest
    {
        public Order AssociatedOrder { get; set; }
    }

    public class CancelRecurringPaymentResult : PaymentResult;

    public interface IPaymentMethod : IPlugin
    {
        Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest);
        Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart);
        Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart);
        Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
        Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
        Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);
        Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest);
        Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest);
        Task<bool> CanRePostProcessPaymentAsync(Order order);
        Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form);
        Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form);
        Type GetPublicViewComponent();
        bool SupportCapture { get; }
        bool SupportPartiallyRefund { get; }
        bool SupportRefund { get; }
        bool SupportVoid { get; }
        RecurringPaymentType RecurringPaymentType { get; }
        PaymentMethodType PaymentMethodType { get; }
        bool SkipPaymentInfo { get; }
        Task<string> GetPaymentMethodDescriptionAsync();
    }

    public interface IPaymentPluginManager
    {
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
        Task<IList<IPaymentMethod>> LoadActivePluginsAsync();
        bool IsPluginActive(IPaymentMethod paymentMethod);
    }

    /// <summary>Installed payment methods come from the container; the active ones are named in the payment settings.</summary>
    public class PaymentPluginManager(IServiceProvider serviceProvider, PaymentSettings paymentSettings) : IPaymentPluginManager
    {
        public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName) =>
            Task.FromResult(serviceProvider.GetServices<IPaymentMethod>()
                .FirstOrDefault(p => p.PluginDescriptor.Installed && string.Equals(p.PluginDescriptor.SystemName, systemName, StringComparison.InvariantCultureIgnoreCase)));

        public Task<IList<IPaymentMethod>> LoadActivePluginsAsync() =>
            Task.FromResult<IList<IPaymentMethod>>(serviceProvider.GetServices<IPaymentMethod>().Where(p => p.PluginDescriptor.Installed && IsPluginActive(p)).ToList());

        public bool IsPluginActive(IPaymentMethod paymentMethod) =>
            paymentSettings.ActivePaymentMethodSystemNames.Contains(paymentMethod.PluginDescriptor.SystemName, StringComparer.InvariantCultureIgnoreCase);
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>What plugin.json says of a plug-in, and whether it is installed.</summary>
    public class PluginDescriptor
    {
        public string FriendlyName { get; set; }
        public string SystemName { get; set; }
        public string FileName { get; set; }
        public bool Installed { get; set; }
    }

    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }

        public virtual string GetConfigurationPageUrl() => null;

        /// <summary>
        /// nopCommerce's base plug-in does nothing here and leaves recording the install to the
        /// plugin service. This stub sets Installed at once, so PaymentPluginManager finds the
        /// plug-in right after install, and a null PluginDescriptor throws.
        /// </summary>
        public virtual Task InstallAsync()
        {
            PluginDescriptor.Installed = true;
            return Task.CompletedTask;
        }

        public virtual Task UninstallAsync()
        {
            PluginDescriptor.Installed = false;
            return Task.CompletedTask;
        }

        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
}
