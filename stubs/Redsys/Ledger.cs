// Replacement for the Redsys gateway (payment page, REST API, SOAP status query), for local runs and tests.
using System.Collections.Concurrent;

namespace Redsys.Replacement;

/// <summary>One answered operation: type "0" sale, "1" pre-authorization, "2" confirmation, "3" refund, "9" cancellation.</summary>
internal sealed record Operation(string TransactionType, long Amount, string Currency, string Response,
    string AuthorisationCode, bool Bizum, DateTime Time)
{
    /// <summary>0000-0099 for payments, 0900 / 0400 for REST operations.</summary>
    public bool Succeeded => Response.StartsWith("00", StringComparison.Ordinal) || Response is "0900" or "0400";
}

/// <summary>A checked payment request waiting for the buyer's choice on the payment page.</summary>
internal sealed record PendingPayment(string SignatureVersion, IDictionary<string, string> Parameters, long Amount);

/// <summary>Thread-safe in-memory operations per Redsys order number, plus the open payment pages.</summary>
internal sealed class Ledger
{
    private readonly Dictionary<string, List<Operation>> _orders = new(StringComparer.Ordinal);

    public ConcurrentDictionary<string, PendingPayment> Pending { get; } = new(StringComparer.Ordinal);

    /// <summary>Runs <paramref name="action"/> on the order's operations while holding the ledger lock.</summary>
    public T Use<T>(string order, Func<List<Operation>, T> action)
    {
        lock (_orders)
        {
            if (!_orders.TryGetValue(order, out var operations))
                _orders[order] = operations = new List<Operation>();
            return action(operations);
        }
    }
}
