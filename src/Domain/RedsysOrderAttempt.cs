/*
 * Records one payment attempt by order number, method, transaction type, minor-unit amount,
 * currency, total and creation time; State holds text such as Started or AmountMismatch.
 */
namespace MelveVo.Plugin.Payments.RedsysPayment.Domain;

public class RedsysOrderAttempt
{
    public const string Started = "Started";
    public const string AmountMismatch = "AmountMismatch";

    public string OrderNumber { get; set; }

    public string Method { get; set; }

    public string TransactionType { get; set; }

    public long AmountMinor { get; set; }

    public int CurrencyNumeric { get; set; }

    public decimal OrderTotal { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public string State { get; set; }

    public string Response { get; set; }
}
