/*
 * Values worked out for a cart before paying: order total, amount, currency with its code and
 * numeric code, amount in minor units, rate, fingerprint, language and currency ids, language, and
 * the order GUID along with whether it was reused.
 */
using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Payments.RedsysPayment.Domain;

public class RedsysCartQuote
{
    public decimal OrderTotal { get; set; }

    public decimal Amount { get; set; }

    public Currency Currency { get; set; }

    public string CurrencyCode { get; set; }

    public int CurrencyNumeric { get; set; }

    public long AmountMinor { get; set; }

    public decimal Rate { get; set; }

    public string Fingerprint { get; set; }

    public int LanguageId { get; set; }

    public int CurrencyId { get; set; }

    public Guid OrderGuid { get; set; }

    public bool OrderGuidReused { get; set; }

    public string Language { get; set; }
}
