using MelveVo.Plugin.Payments.RedsysPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.RedsysPayment;

/// <summary>
/// Represents plugin defaults
/// </summary>
public static class RedsysDefaults
{
    #region URLs

    /// <summary>
    /// Gets the value for sandbox redirect url
    /// </summary>
    public static string SandboxRedirectUrl => "https://sis-t.redsys.es:25443/sis/realizarPago";

    /// <summary>
    /// Gets the value for production environment redirect url
    /// </summary>
    public static string ProductionRedirectUrl => "https://sis.redsys.es/sis/realizarPago";

    /// <summary>
    /// Gets the value for sandbox rest url
    /// </summary>
    public static string SandboxRestUrl => "https://sis-t.redsys.es:25443/sis/rest/trataPeticionREST";

    /// <summary>
    /// Gets the value for production rest url
    /// </summary>
    public static string ProductionRestUrl => "https://sis.redsys.es/sis/rest/trataPeticionREST";

    /// <summary>
    /// Gets the value for sandbox query url
    /// </summary>
    public static string SandboxQueryUrl => "https://sis-t.redsys.es/apl02/services/SerClsWSConsulta";

    /// <summary>
    /// Gets the value for production query url
    /// </summary>
    public static string ProductionQueryUrl => "https://sis.redsys.es/apl02/services/SerClsWSConsulta";

    /// <summary>
    /// Gets the value for user agent
    /// </summary>
    public static string UserAgent => "MelveVo-1.0";

    /// <summary>
    /// Gets the value for request timeout in seconds
    /// </summary>
    public static int RequestTimeoutSeconds => 30;

    /// <summary>
    /// Gets the value for route that handle redirected to payment gateway
    /// </summary>
    public static string RedirectHandlerRoute => "Plugins/RedsysPayment/PaymentHandler";

    /// <summary>
    /// Gets the value for url that handle redirected to payment gateway
    /// </summary>
    public static string RedirectHandlerUrl => $"{RedirectHandlerRoute}/{{orderGuid}}";

    /// <summary>
    /// Gets the value for route that starts with payment gateway redirected
    /// </summary>
    public static string StartPaymentRoute => "Plugins/RedsysPayment/StartPayment";

    /// <summary>
    /// Gets the value for url that starts with payment gateway redirected
    /// </summary>
    public static string StartPaymentUrl => StartPaymentRoute;

    /// <summary>
    /// Gets the value for route that handle return from payment gateway
    /// </summary>
    public static string ReturnHandlerRoute => "Plugins/RedsysPayment/ReturnHandler";

    /// <summary>
    /// Gets the value for url that handle return from payment gateway
    /// </summary>
    public static string ReturnHandlerUrl => $"{ReturnHandlerRoute}/{{customerGuid}}/{{orderGuid}}";

    /// <summary>
    /// Gets the value for route that handle rejection from payment gateway
    /// </summary>
    public static string CancelHandlerRoute => "Plugins/RedsysPayment/CancelHandler";

    /// <summary>
    /// Gets the value for url that handle rejection from payment gateway
    /// </summary>
    public static string CancelHandlerUrl => $"{CancelHandlerRoute}/{{customerGuid}}/{{orderGuid}}";

    /// <summary>
    /// Gets the value for route that handle notification requests
    /// </summary>
    public static string NotificationRoute => "Plugins/RedsysPayment/NotificationHandler";

    /// <summary>
    /// Gets the value for url that handle notification requests
    /// </summary>
    public static string NotificationUrl => NotificationRoute;

    /// <summary>
    /// Gets the value for maximum url length
    /// </summary>
    public static int UrlMaxLength => 250;

    #endregion

    #region Attributes

    /// <summary>
    /// Gets the value for custom attribute of number
    /// </summary>
    public static string OrderNumberAttribute => "Redsys.CustomOrderNumber";

    /// <summary>
    /// Gets the value for custom attribute of attempts
    /// </summary>
    public static string AttemptsAttribute => "Redsys.CustomOrderAttempts";

    /// <summary>
    /// Gets the value for max attempts
    /// </summary>
    public static int OrderAttemptsMax => 10;

    /// <summary>
    /// Gets the value for custom attribute of created after payment
    /// </summary>
    public static string CreatedAfterPaymentAttribute => "Redsys.CreatedAfterPayment";

    /// <summary>
    /// Gets the value for custom attribute of pending payments
    /// </summary>
    public static string PendingPaymentAttribute => "Redsys.PendingPayment";

    /// <summary>
    /// Gets the value for maximum number of pending payments attempts
    /// </summary>
    public static int PendingAttemptsMax => 10;

    /// <summary>
    /// Gets the value for time in minutes that we want to expire a created but not paid order
    /// </summary>
    public static int PendingAttemptReuseMinutes => 120;

    /// <summary>
    /// Gets the value for days that we want to keep failed or pending orders before we delete it
    /// </summary>
    public static int PendingAttemptRetentionDays => 7;

    /// <summary>
    /// Gets the value for key group of customer attributes
    /// </summary>
    public static string CustomerAttributeNamespace => "Customer";

    /// <summary>
    /// Gets the value for state of a pending attempt that was paid but could not become an order, so that it is not
    /// processed again
    /// </summary>
    public static string PendingPaymentState => "OrderNotCreated";

    #endregion

    #region Payment

    /// <summary>
    /// Gets the value for max await time in seconds for payment gateway response
    /// </summary>
    public static int OrderTicketLifetimeSeconds => 120;

    /// <summary>
    /// Gets the value for lock key used while creating an order during payment
    /// </summary>
    public static string CreateOrderLockKey => "Redsys.CreatingOrder";

    /// <summary>
    /// Gets the value of max await time in seconds for payment gateway creation when there is many payment attempts at the same time
    /// </summary>
    public static int CreateOrderLockSeconds => 60;

    /// <summary>
    /// Gets the value of retries for payment gateway creation when there is many payment attempts at the same time
    /// </summary>
    public static int CreateOrderWaitRetries => 20;

    /// <summary>
    /// Gets the value for delay to await for payment gateway generation during payment
    /// </summary>
    public static int CreateOrderWaitDelayMs => 500;

    /// <summary>
    /// Gets the value for max await time in minutes to make payment before we stop blocking order creation
    /// </summary>
    public static int PendingPaymentTimeoutMinutes => 60;

    /// <summary>
    /// Gets the value for max await time in seconds for pending payment validation flow
    /// </summary>
    public static int PendingRefreshSeconds => 3;

    /// <summary>
    /// Gets the value for max attempts during pending payment validation flow
    /// </summary>
    public static int PendingMaxAttempts => 20;

    #endregion

    #region Refund

    /// <summary>
    /// Gets the value for cache key to control that refunds are in process
    /// </summary>
    public static string RefundInProgressCacheKey => "Redsys.RefundInProgress";

    #endregion

    #region Methods

    /// <summary>
    /// Gets the value for field name of payment method checkout component
    /// </summary>
    public static string MethodFieldName => "Redsys.PaymentMethodId";

    /// <summary>
    /// Gets the value for payment method id to handle the payment as Bizum instead of a credit/debit card payment
    /// </summary>
    public static string MethodCustomValue => "BZUM";

    #endregion

    #region Bizum

    /// <summary>
    /// Gets the value for currency code for bizum payments
    /// </summary>
    public static string BizumCurrencyCode => "EUR";

    /// <summary>
    /// Gets the value of logo for payment method for bizum payments
    /// </summary>
    public static string BizumImagePath => "~/Plugins/Payments.RedsysPayment/Content/icon.gif";

    #endregion

    #region Redsys codes

    /// <summary>
    /// Gets the value for transaction type of a pre-authorization, which authorizes and does not charge
    /// </summary>
    public static string TransactionTypeAuthorize => RedsysTransactionType.Preauthorization;

    /// <summary>
    /// Gets the value for Ds_State of a queried operation that is still in progress
    /// </summary>
    public static string QueryStateInProgress => "P";

    /// <summary>
    /// Gets the value for Ds_State of a queried operation that is finished
    /// </summary>
    public static string QueryStateConfirmed => "F";

    /// <summary>Signature error</summary>
    public const string ErrorSignature = "SIS0042";

    /// <summary>Notification error</summary>
    public const string ErrorNotification = "SIS0041";

    /// <summary>Malformed request</summary>
    public const string ErrorXmlStructure = "SIS0007";

    /// <summary>Request with invalid content</summary>
    public const string ErrorXmlContent = "SIS0431";

    /// <summary>Operation not allowed through this entry</summary>
    public const string ErrorWrongFunction = "SIS0218";

    /// <summary>Payment method not allowed for the terminal</summary>
    public const string ErrorProcessType = "SIS0252";

    /// <summary>Unknown merchant or terminal</summary>
    public const string ErrorMerchantConfig = "SIS0026";

    /// <summary>Transaction type not allowed; a signed request from a known merchant got this far</summary>
    public const string ErrorResponseModeInvalid = "SIS0015";

    #endregion

    #region Languages (Ds_Merchant_ConsumerLanguage)

    public static string Language_Spanish => "001";
    public static string Language_English => "002";
    public static string Language_Catalan => "003";
    public static string Language_French => "004";
    public static string Language_Netherlands => "006";
    public static string Language_Italian => "007";
    public static string Language_Swedish => "008";
    public static string Language_Portuguese => "009";
    public static string Language_Valencian => "010";
    public static string Language_Polish => "011";
    public static string Language_Galician => "012";
    public static string Language_Basque => "013";
    public static string Language_Bulgarian => "100";
    public static string Language_Croatian => "191";
    public static string Language_Danish => "208";
    public static string Language_Estonian => "233";
    public static string Language_Finnish => "246";
    public static string Language_Greek => "300";
    public static string Language_Latvian => "428";
    public static string Language_Lithuanian => "440";
    public static string Language_NorskNy => "578";
    public static string Language_Russian => "643";

    #endregion

    #region Constraints

    /// <summary>
    /// Gets the value of description max length
    /// </summary>
    public static int DescriptionMaxLength => 125;

    /// <summary>
    /// Gets the value of merchant code max length
    /// </summary>
    public static int MerchantCodeMaxLength => 9;

    /// <summary>
    /// Gets the value for gateway default language
    /// </summary>
    public static string DefaultLanguage => Language_Spanish;

    #endregion
}
