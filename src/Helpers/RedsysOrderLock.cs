namespace MelveVo.Plugin.Payments.RedsysPayment.Helpers;

/// <summary>
/// Keyed in-process lock that serializes processing of the same order. All callers for
/// one order share a single SemaphoreSlim while any of them holds or awaits it.
/// </summary>
public static class RedsysOrderLock
{
    private sealed class LockEntry
    {
        public readonly SemaphoreSlim Gate = new(1, 1);

        public int RefCount;
    }

    private static readonly Dictionary<Guid, LockEntry> s_entries = new();

    public static async Task<IDisposable> LockAsync(
        Guid orderGuid,
        int timeoutMs = 30000)
    {
        LockEntry entry;

        lock (s_entries)
        {
            if (!s_entries.TryGetValue(orderGuid, out entry))
            {
                entry = new LockEntry();
                s_entries[orderGuid] = entry;
            }

            entry.RefCount++;
        }

        bool acquired;

        try
        {
            acquired = await entry.Gate.WaitAsync(timeoutMs);
        }
        catch
        {
            Release(orderGuid, entry);

            throw;
        }

        return new LockReleaser(orderGuid, entry, acquired);
    }

    private static void Release(Guid orderGuid, LockEntry entry)
    {
        lock (s_entries)
        {
            entry.RefCount--;

            // Only drop the map slot once no caller (waiter OR holder) still references this
            // exact entry, so every caller for the order keeps using the same semaphore.
            if (entry.RefCount == 0)
                s_entries.Remove(orderGuid);
        }
    }

    private sealed class LockReleaser : IDisposable
    {
        private readonly Guid _orderGuid;

        private readonly LockEntry _entry;

        private readonly bool _acquired;

        private bool _disposed;

        public LockReleaser(Guid orderGuid, LockEntry entry, bool acquired)
        {
            _orderGuid = orderGuid;
            _entry = entry;
            _acquired = acquired;
        }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            if (_acquired)
                _entry.Gate.Release();

            Release(_orderGuid, _entry);
        }
    }
}
