/*
 * Keeps one issue time per order GUID in a shared concurrent map: Issue records it, TryRedeem
 * consumes it once and accepts it only within the configured lifetime, and Cancel discards it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

/// <summary>
/// One-shot, time-limited tickets for order GUIDs.
/// </summary>
public static class RedsysOrderTicket
{
    private static readonly ConcurrentDictionary<Guid, DateTime> Tickets = new();

    public static void Issue(Guid orderGuid)
    {
        var cutoff = DateTime.UtcNow.AddSeconds(-RedsysDefaults.OrderTicketLifetimeSeconds);
        // Stale entries are pruned only here, on each Issue call.
        foreach (var guid in Tickets.Where(t => t.Value < cutoff).Select(t => t.Key).ToList())
            Tickets.TryRemove(guid, out _);
        Tickets[orderGuid] = DateTime.UtcNow;
    }

    public static bool TryRedeem(Guid orderGuid)
    {
        // Removing before the age check makes each ticket single-use, even when expired.
        if (!Tickets.TryRemove(orderGuid, out var issuedAt))
            return false;
        return (DateTime.UtcNow - issuedAt).TotalSeconds <= RedsysDefaults.OrderTicketLifetimeSeconds;
    }

    public static void Cancel(Guid orderGuid) => Tickets.TryRemove(orderGuid, out _);
}
