/*
 * Decides which Redsys payment methods (card, Bizum) to offer for a cart or an order, works out
 * the currency, amount and rounding to charge, and builds the signed form that sends the shopper
 * to the Redsys payment page. The cart and order method lookups resolve a currency and, when
 * needed, an amount, then call GetAvailableMethods. That method returns an empty list for any
 * currency Redsys has no numeric code for. Methods that accept settings fall back to the injected
 * store settings when given null, except the order lookup, which loads the order's own store
 * settings. Stored payment attempts are read back from a JSON generic attribute on the order.
 */
using System.Globalization;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using MelveVo.Plugin.Payments.RedsysPayment.Domain;
using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;
using MelveVo.Plugin.Payments.RedsysPayment.Helpers;
using MelveVo.Plugin.Payments.RedsysPayment.Models;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.RedsysPayment.Services;

/// <summary>
/// Implementation of IRedsysPaymentManager
/// </summary>
public partial class RedsysPaymentManager : IRedsysPaymentManager
{
    #region Constants

    /// <summary>
    /// Prefix for this class's own cache keys, so the currency-rounding entries cannot collide with
    /// keys used elsewhere.
    /// </summary>
    private const string ProviderNamespacePrefix = "MelveVo.Plugin.Payments.RedsysPayment.";
    
    private readonly IRedsysApiClient apiClient;
    private readonly IRepository<GenericAttribute> genericAttributeRepository;
    private readonly ICustomerService customerService;
    private readonly IGenericAttributeService genericAttributeService;
    private readonly IOrderService orderService;
    private readonly ICurrencyService currencyService;
    private readonly IPriceCalculationService priceCalculationService;
    private readonly IOrderProcessingService orderProcessingService;
    private readonly ISettingService settingService;
    private readonly ILocalizationService localizationService;
    private readonly ILanguageService languageService;
    private readonly IStaticCacheManager cacheManager;
    private readonly IWorkContext workContext;
    private readonly IWebHelper webHelper;
    private readonly ILogger logger;
    private readonly IShoppingCartService shoppingCartService;
    private readonly IOrderTotalCalculationService orderTotalCalculationService;
    private readonly IProductService productService;
    private readonly IPriceFormatter priceFormatter;
    private readonly IStoreService storeService;
    private readonly IStoreContext storeContext;
    private readonly ILocker locker;
    private readonly IShortTermCacheManager shortTermCacheManager;
    private readonly CurrencySettings currencySettings;
    private readonly ShoppingCartSettings shoppingCartSettings;
    private readonly OrderSettings orderSettings;
    private readonly ShippingSettings shippingSettings;
    /// <summary>
    /// Fallback settings for public methods whose settings argument is null.
    /// </summary>
    private readonly RedsysPaymentSettings redsysPaymentSettings;
    /// <summary>
    /// Read once in the constructor, so changing the debug setting later does not affect an
    /// instance that already exists.
    /// </summary>
    private readonly bool verboseLogging;
    private readonly PluginLog fnsLogger;

    #endregion


    #region Constructor

    public RedsysPaymentManager(IRedsysApiClient apiClient,
        IRepository<GenericAttribute> genericAttributeRepository,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IPriceCalculationService priceCalculationService,
        IOrderProcessingService orderProcessingService,
        ISettingService settingService,
        ILocalizationService localizationService,
        ILanguageService languageService,
        IStaticCacheManager staticCacheManager,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IProductService productService,
        IPriceFormatter priceFormatter,
        IStoreService storeService,
        IStoreContext storeContext,
        ILocker locker,
        IShortTermCacheManager shortTermCacheManager,
        CurrencySettings currencySettings,
        ShoppingCartSettings shoppingCartSettings,
        OrderSettings orderSettings,
        ShippingSettings shippingSettings,
        RedsysPaymentSettings redsysPaymentSettings,
        PluginLog fnsLogger)
    {
        this.apiClient = apiClient;
        this.genericAttributeRepository = genericAttributeRepository;
        this.customerService = customerService;
        this.genericAttributeService = genericAttributeService;
        this.orderService = orderService;
        this.currencyService = currencyService;
        this.priceCalculationService = priceCalculationService;
        this.orderProcessingService = orderProcessingService;
        this.settingService = settingService;
        this.localizationService = localizationService;
        this.languageService = languageService;
        cacheManager = staticCacheManager;
        this.workContext = workContext;
        this.webHelper = webHelper;
        this.logger = logger;
        this.shoppingCartService = shoppingCartService;
        this.orderTotalCalculationService = orderTotalCalculationService;
        this.productService = productService;
        this.priceFormatter = priceFormatter;
        this.storeService = storeService;
        this.storeContext = storeContext;
        this.locker = locker;
        this.shortTermCacheManager = shortTermCacheManager;
        this.currencySettings = currencySettings;
        this.shoppingCartSettings = shoppingCartSettings;
        this.orderSettings = orderSettings;
        this.shippingSettings = shippingSettings;
        this.redsysPaymentSettings = redsysPaymentSettings;
        // Only the injected settings decide verbose logging; settings passed into individual
        // methods never change it.
        verboseLogging = redsysPaymentSettings.showDebugInfo;
        this.fnsLogger = fnsLogger;
    }

    #endregion


    #region Utilities

    /// <summary>
    /// Null or empty input is returned as is; anything else is trimmed first and then cut, so "
    /// abcd " with maxLength 2 gives "ab".
    /// </summary>
    private static string TruncateTrimmed(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        value = value.Trim();
        return value.Length <= maxLength
            ? value
            : value[..maxLength];
    }

    private static string FormatAmount(decimal amount)
    {
        // The "0" format writes a whole number with no decimal point or group separators, and the
        // invariant culture keeps it independent of the server locale; 1999.7m gives "2000".
        return amount.ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reduces text to printable ASCII; null or whitespace-only input gives an empty string, never
    /// null.
    /// </summary>
    private static string SanitizeText(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // Decomposition splits accented letters into a base letter plus combining marks, so
        // dropping the marks below turns "é" into "e" and "ñ" into "n".
        var normalized = value.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);

        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // Any character left outside the space-to-tilde range, such as control characters or
            // non-Latin letters, becomes a space, so the text keeps its length before the final
            // cleanup.
            sb.Append(character is >= ' ' and <= '~'
                ? character
                : ' ');
        }

        // Each run of backticks, carets or equals signs becomes one space; other runs of spaces
        // are not collapsed. Trimming again after the cut means the result can be shorter than
        // maxLength.
        var clean = Regex.Replace(sb.ToString(), @"[`^=]+", " ").Trim();
        return clean.Length <= maxLength
            ? clean
            : clean[..maxLength].TrimEnd();
    }

    private string BuildDescription(RedsysPaymentSettings settings, string orderNumber)
    {
        // An empty configured description falls back to "Ref #{0}", so order 123 is described as
        // "Ref #123".
        var pattern = string.IsNullOrWhiteSpace(settings.Description)
            ? "Ref #{0}"
            : settings.Description;
        // String.Replace is used instead of string.Format, so other braces in a configured pattern
        // stay literal and cannot throw. A pattern without a placeholder gets the number appended,
        // so "Order" gives "Order 123", and a null number leaves just "Order".
        var description = pattern.Contains("{0}")
            ? pattern.Replace("{0}", orderNumber ?? "")
            : $"{pattern} {orderNumber}".Trim();

        return SanitizeText(description, RedsysDefaults.DescriptionMaxLength);
    }

    private static string GetTransactionType(RedsysPaymentSettings settings, string method)
    {
        // Bizum is always sent as a preauthorization. Sale is chosen only for card payments when
        // the mode is AuthorizeAndCapture.
        return settings.TransactMode != TransactMode.AuthorizeAndCapture || RedsysPayMethod.IsBizum(method)
            ? RedsysTransactionType.Preauthorization
            : RedsysTransactionType.Sale;
    }

    private void InvalidateAttributeCache(int entityId, string keyGroup)
    {
        // Drops the short-term cached value for this entity and key group, so the next
        // generic-attribute read goes back to the data store.
        shortTermCacheManager.Remove(NopCommonDefaults.GenericAttributeCacheKey.Key, entityId, keyGroup);
    }

    private int ParseNumericCurrencyCode(string currencyCode)
    {
        // Unknown or null codes map to 0, so callers must check for 0 before sending a currency to
        // Redsys.
        return RedsysCurrencyHelper.TryGetNumeric(currencyCode, out var currencyNumeric)
            ? currencyNumeric
            : 0;
    }

    private async Task LogUnsupportedCurrencyAsync(string currencyCode)
    {
        // A null code is logged as empty text.
        var normalized = (currencyCode ?? "").Trim();
        var message = $"RedSys being asked for availability with invalid currency code {normalized}";

        if (verboseLogging)
        {
            // The platform log gets the error only in verbose mode, while the plugin log below
            // records it every time.
            await logger.ErrorAsync(message);
        }

        await fnsLogger.ErrorsAsync(message);
    }

    /// <summary>
    /// Validates the redirect URLs, builds the merchant parameter set, encodes it and signs it. It
    /// throws RedsysException before any parameters are built if a URL is missing or too long.
    /// </summary>
    private RedirectFormModel BuildRedirectForm(
        RedsysPaymentSettings settings,
        string orderNumber,
        long amount,
        int currencyNumeric,
        string transactionType,
        string method,
        string consumerLanguage,
        string description,
        string merchantData,
        string urlOk,
        string urlKo)
    {
        // Fetched once, so the notification URL that is checked is the same one placed in
        // DS_MERCHANT_MERCHANTURL.
        var notificationUrl = GetNotificationUrl();
        
        foreach (var (name, value) in new[]
                 {
                     ("URLOK", urlOk),
                     ("URLKO", urlKo),
                     ("URLNOTIFICATION", notificationUrl)
                 })
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new RedsysException("Invalid redirect URL", $"{name} is required.");
            }
            
            if (value.Length > RedsysDefaults.UrlMaxLength)
            {
                throw new RedsysException("Invalid redirect URL", $"{name} must be {RedsysDefaults.UrlMaxLength} characters or fewer: {value}");
            }
        }
        
        // The amount is already an integer and is written with invariant digits. Merchant code is
        // trimmed and null-safe, and the terminal goes through the client's normalization so the
        // signed value matches what the client expects.
        var parameters = new Dictionary<string, string>
        {
            ["DS_MERCHANT_AMOUNT"] = amount.ToString(CultureInfo.InvariantCulture),
            ["DS_MERCHANT_ORDER"] = orderNumber,
            ["DS_MERCHANT_MERCHANTCODE"] = (settings.MerchantCode ?? "").Trim(),
            ["DS_MERCHANT_CURRENCY"] = currencyNumeric.ToString(CultureInfo.InvariantCulture),
            ["DS_MERCHANT_TRANSACTIONTYPE"] = transactionType,
            ["DS_MERCHANT_TERMINAL"] = RedsysApiClient.NormalizeTerminal(settings.Terminal),
            ["DS_MERCHANT_MERCHANTURL"] = notificationUrl,
            ["DS_MERCHANT_URLOK"] = urlOk,
            ["DS_MERCHANT_URLKO"] = urlKo,
            ["DS_MERCHANT_MERCHANTDATA"] = merchantData,
            ["DS_MERCHANT_CONSUMERLANGUAGE"] = consumerLanguage
        };

        // The description is always sent, even when it is empty.
        parameters["DS_MERCHANT_PRODUCTDESCRIPTION"] = description;

        // Bizum forces the "z" method and card-only configurations force "C". When all terminal
        // methods are allowed, the key is left out entirely.
        if (RedsysPayMethod.IsBizum(method))
        {
            parameters["DS_MERCHANT_PAYMETHODS"] = "z";
        }
        else if (!settings.ShowAllTerminalMethods)
        {
            parameters["DS_MERCHANT_PAYMETHODS"] = "C";
        }

        var signatureVersion = RedsysSignature.ToVersionString(settings.SignatureVersion);
        // The exact JSON is encoded and then signed with the secret key and order number. Any
        // change to the parameters must happen before this point, or the signature no longer
        // covers them.
        var parameterJson = JsonConvert.SerializeObject(parameters);
        var merchantParameters = RedsysSignature.EncodeParameters(parameterJson);
        var signature = RedsysSignature.Sign(signatureVersion, settings.SecretKey, orderNumber, merchantParameters);

        // The raw JSON is returned alongside the encoded form so it can be inspected or logged.
        return new RedirectFormModel
        {
            ActionUrl = GetRedirectUrl(settings),
            SignatureVersion = signatureVersion,
            MerchantParameters = merchantParameters,
            Signature = signature,
            OrderNumber = orderNumber,
            Parameters = parameterJson
        };
    }

    #endregion


    #region Public methods

    /// <summary>
    /// Loads settings for the current store.
    /// </summary>
    public virtual async Task<RedsysPaymentSettings> LoadSettingsAsync(int storeId)
    {
        return await settingService.LoadSettingAsync<RedsysPaymentSettings>(storeId);
    }

    public virtual bool IsConfigured(RedsysPaymentSettings settings)
    {
        // A null argument means the injected store settings are checked.
        settings ??= redsysPaymentSettings;

        // All three of merchant code, secret key and terminal must be non-blank. Any one missing
        // makes the plugin unconfigured.
        return !string.IsNullOrWhiteSpace(settings.MerchantCode)
            && !string.IsNullOrWhiteSpace(settings.SecretKey)
            && !string.IsNullOrWhiteSpace(settings.Terminal);
    }

    public virtual string GetRedirectUrl(RedsysPaymentSettings settings)
    {
        settings ??= redsysPaymentSettings;

        return settings.UseSandbox
            ? RedsysDefaults.SandboxRedirectUrl
            : RedsysDefaults.ProductionRedirectUrl;
    }

    public virtual string GetNotificationUrl()
    {
        // Trailing slashes are removed from the store location before one slash is added, so a
        // location that ends in "/" does not produce "//".
        return webHelper.GetStoreLocation().TrimEnd('/') + "/" + RedsysDefaults.NotificationUrl;
    }

    public virtual IList<string> GetAvailableMethods(RedsysPaymentSettings settings, string currencyCode, decimal amount)
    {
        settings ??= redsysPaymentSettings;

        var methods = new List<string>();

        // An unsupported currency yields no methods at all, even when card is enabled.
        if (!RedsysCurrencyHelper.TryGetNumeric(currencyCode, out var currencyNumeric))
        {
            return methods;
        }

        // Card, when enabled, always comes first in the list.
        if (settings.EnableCard)
        {
            methods.Add(RedsysPayMethod.Card);
        }

        // Bizum needs its fixed currency, compared trimmed and case-insensitively. A maximum of
        // zero or less means no limit, and the limit is inclusive: with a maximum of 1000, 1000 is
        // allowed and 1000.01 is not.
        if (settings.EnableBizum
            && string.Equals((currencyCode ?? "").Trim(), RedsysDefaults.BizumCurrencyCode, StringComparison.OrdinalIgnoreCase)
            && (settings.BizumMaxAmount <= 0 || amount <= settings.BizumMaxAmount))
        {
            methods.Add(RedsysPayMethod.Bizum);
        }

        return methods;
    }

    public virtual async Task<IList<string>> GetAvailableMethodsForCartAsync(IList<ShoppingCartItem> cart, RedsysPaymentSettings settings)
    {
        settings ??= redsysPaymentSettings;

        var primaryCurrency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);
        var workingCurrency = await workContext.GetWorkingCurrencyAsync();
        // The shopper's working currency is used only when multi-currency is enabled; otherwise
        // the primary store currency is used.
        var currency = settings.SupportMultiCurrency && workingCurrency != null ? workingCurrency : primaryCurrency;
        var currencyCode = (currency?.CurrencyCode ?? "").Trim().ToUpperInvariant();

        if (!RedsysCurrencyHelper.TryGetNumeric(currencyCode, out _))
        {
            await LogUnsupportedCurrencyAsync(currencyCode);
            return new List<string>();
        }

        // The amount stays 0 unless a Bizum limit actually has to be checked, and 0 always passes
        // the limit test in GetAvailableMethods.
        var amount = 0m;

        if (settings.EnableBizum
            && settings.BizumMaxAmount > 0
            && string.Equals(currencyCode, RedsysDefaults.BizumCurrencyCode, StringComparison.OrdinalIgnoreCase)
            && cart != null
            && cart.Any())
        {
            // The cart total comes back in primary currency. It is converted only when the chosen
            // currency differs, so a 50 total at rate 1.2 is checked as 60. A null total counts as
            // 0.
            var (orderTotal, _, _, _, _, _) = await orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true);
            amount = currency.Id == primaryCurrency?.Id
                ? orderTotal ?? 0
                : await currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotal ?? 0, currency);
        }

        return GetAvailableMethods(settings, currencyCode, amount);
    }

    public virtual async Task<IList<string>> GetAvailableMethodsForOrderAsync(Order order, RedsysPaymentSettings settings)
    {
        // Unlike the other lookups, missing settings are loaded for the order's store rather than
        // taken from the injected settings.
        settings ??= await LoadSettingsAsync(order.StoreId);
        var (amount, currency) = await GetCurrencyAmountFromOrderAsync(order.OrderTotal, order, settings.SupportMultiCurrency);
        var currencyCode = (currency?.CurrencyCode ?? "").Trim().ToUpperInvariant();

        // An unsupported currency is only logged here. GetAvailableMethods then returns the empty
        // list itself.
        if (!RedsysCurrencyHelper.TryGetNumeric(currencyCode, out _))
        {
            await LogUnsupportedCurrencyAsync(currencyCode);
        }

        return GetAvailableMethods(settings, currencyCode, amount);
    }

    public virtual async Task<string> GetMethodNameAsync(string method)
    {
        // Any method that is not Bizum, including null, is named as card.
        return RedsysPayMethod.IsBizum(method)
            ? await GetResourceStringAsync("Route.Bizum")
            : await GetResourceStringAsync("Route.Card");
    }

    public virtual async Task<(decimal Amount, Currency Currency)> GetCurrencyAmountFromOrderAsync(
        decimal amount, Order order, bool supportMultiCurrency)
    {
        // The order amount is used unchanged in primary currency when multi-currency is off or the
        // rate is non-positive or exactly 1.
        if (!supportMultiCurrency
            || order.CurrencyRate <= 0
            || order.CurrencyRate == 1)
        {
            var primaryCurrency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);

            return (amount, primaryCurrency);
        }

        var customerCurrencyCode = await GetRedsysCustomerCurrencyCodeAsync(order, supportMultiCurrency);

        if (!string.IsNullOrWhiteSpace(customerCurrencyCode))
        {
            // The amount is multiplied by the order's rate with no rounding here, so 100 at 1.1
            // gives 110 in the customer's currency. ConvertAmountAsync does the rounding.
            return (amount * order.CurrencyRate, await currencyService.GetCurrencyByCodeAsync(customerCurrencyCode));
        }
        
        // Reached when the customer currency is unusable: the order falls back to primary currency
        // with the unconverted amount.
        var primaryStoreCurrency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);

        return (amount, primaryStoreCurrency);
    }

    /// <summary>
    /// The customer's currency of the order, when multi-currency is on and Redsys and the store both know it.
    /// </summary>
    private async Task<string> GetRedsysCustomerCurrencyCodeAsync(Order order, bool supportMultiCurrency)
    {
        // Returns null when multi-currency is off, when Redsys has no numeric code for the
        // currency, or when the store has no currency with that code.
        var code = (order.CustomerCurrencyCode ?? "").Trim().ToUpperInvariant();

        return supportMultiCurrency && RedsysCurrencyHelper.TryGetNumeric(code, out _)
            && await currencyService.GetCurrencyByCodeAsync(code) != null
            ? code
            : null;
    }

    private async Task<decimal> ConvertAmountAsync(decimal amount, Currency currency, string currencyCode, bool roundAsCharged)
    {
        var decimals = await GetCurrencyDecimalsAsync(currency, currencyCode, roundAsCharged);

        // Midpoint values round away from zero, so 10.125 at 2 decimals becomes 10.13 rather than
        // banker's 10.12.
        return Math.Round(amount, decimals, MidpointRounding.AwayFromZero);
    }

    private async Task<int> GetCurrencyDecimalsAsync(Currency currency, string currencyCode, bool roundAsCharged)
    {
        // Without charge-style rounding, 2 decimals are always used.
        if (!roundAsCharged)
        {
            return 2;
        }

        if (currency != null)
        {
            // A currency that rounds order totals is charged in whole units; otherwise its own
            // rounding decimals apply.
            return currency.RoundOrderTotalsEnabled ? 0 : currency.RoundingDecimals;
        }

        currencyCode = (currencyCode ?? "").Trim().ToUpperInvariant();

        if (string.IsNullOrWhiteSpace(currencyCode))
        {
            return 2;
        }

        // The cached result is keyed only by the normalized currency code.
        var cacheKey = cacheManager.PrepareKeyForShortTermCache(
            new CacheKey(ProviderNamespacePrefix + "currency-rounding-{0}"),
            currencyCode);

        return await cacheManager.GetAsync(cacheKey, async () =>
        {
            var store = await storeContext.GetCurrentStoreAsync();
            // Only currencies linked to the current store, and not deleted, are considered; the
            // code match ignores case and surrounding spaces.
            var storeCurrencyIds = (await currencyService.GetAllCurrenciesAsync(storeId: store.Id))
                .Select(x => x.Id)
                .ToArray();
            var matchingCurrency = (await currencyService.GetAllCurrenciesAsync())
                .FirstOrDefault(x => !x.Deleted
                    && storeCurrencyIds.Contains(x.Id)
                    && string.Equals(x.CurrencyCode?.Trim(), currencyCode, StringComparison.OrdinalIgnoreCase));

            if (matchingCurrency == null)
            {
                // An unknown code falls back to 2 decimals.
                return 2;
            }

            return matchingCurrency.RoundOrderTotalsEnabled
                ? 0
                : matchingCurrency.RoundingDecimals;
        });
    }

    public virtual async Task<IList<RedsysOrderAttempt>> GetOrderAttemptsAsync(Order order)
    {
        var result = new List<RedsysOrderAttempt>();

        if (order == null)
        {
            return result;
        }

        // The cached attribute is cleared first so attempts written by another request are seen.
        InvalidateAttributeCache(order.Id, RedsysDefaults.AttemptsAttribute);
        var raw = await genericAttributeService.GetAttributeAsync<string>(order, RedsysDefaults.AttemptsAttribute);

        if (string.IsNullOrWhiteSpace(raw))
        {
            return result;
        }

        try
        {
            // A stored JSON "null" gives an empty list. Null entries and attempts without an order
            // number are dropped.
            var attempts = JsonConvert.DeserializeObject<List<RedsysOrderAttempt>>(raw) ?? new List<RedsysOrderAttempt>();
            result.AddRange(attempts.Where(attempt => attempt != null && !string.IsNullOrWhiteSpace(attempt.OrderNumber)));
        }
        catch (Exception exc)
        {
            // Unreadable JSON is logged as a warning, and the result stays empty instead of
            // throwing.
            await logger.WarningAsync($"Invalid Redsys attempts for order {order.Id}: {exc.Message}");
        }

        return result;
    }

    #endregion
}
