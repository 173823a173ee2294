/*
 * Holds a list of pending Redsys attempts. For each one it keeps the cart snapshot (fingerprint,
 * totals, currency, rate, language), the customer, store and IP, the method and transaction type,
 * the Redsys state and response, and the shop-side result: order id, note, completion flag, status
 * and transaction id.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Domain;

public class RedsysPendingPayment
{
    /// <summary>
    /// Starts as an empty list, so a new instance can be added to straight away.
    /// </summary>
    public List<RedsysPendingAttempt> Attempts { get; set; } = [];
}

public class RedsysPendingAttempt
{
    public string OrderNumber { get; set; }

    public Guid OrderGuid { get; set; }

    public int StoreId { get; set; }

    public int CustomerId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public string Fingerprint { get; set; }

    public decimal OrderTotal { get; set; }

    public long AmountMinor { get; set; }

    public string Currency { get; set; }

    public int CurrencyNumeric { get; set; }

    public decimal Rate { get; set; }

    public int LanguageId { get; set; }

    public int CurrencyId { get; set; }

    public string CustomerIp { get; set; }

    public string Method { get; set; }

    public string TransactionType { get; set; }

    public string State { get; set; }

    public string Response { get; set; }

    public int OrderId { get; set; }

    public string Note { get; set; }

    public bool Completed { get; set; }

    public string RedsysOrderStatus { get; set; }

    /// <summary>
    /// Nullable, so having no recorded status is kept apart from every real order status.
    /// </summary>
    public Nop.Core.Domain.Orders.OrderStatus? StatusWhenFinished { get; set; }

    public string TransactionId { get; set; }

    /// <summary>
    /// Null until a time is set.
    /// </summary>
    public DateTime? SentToNop { get; set; }
}

public static class RedsysOrderStatuses
{
    public const string Refunded = "Refunded";
}
