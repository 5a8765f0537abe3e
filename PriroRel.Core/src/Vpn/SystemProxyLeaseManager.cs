/*
 * Takes over the Windows system proxy for one session and hands it back, keeping a persisted lease
 * so the settings can be restored after a crash. Every public step except IsStillApplied runs
 * under the store's lock. Acquire first restores any lease left by a dead owner. It then records
 * the current and loopback settings in a new lease and saves it, and only after that writes the
 * proxy. Release and RecoverAbandoned both go through Restore, which clears the record only once
 * restoration succeeds or is not needed.
 */
using System.Diagnostics;
using System.IO;

namespace PriroRel.Core.Vpn;

public sealed class SystemProxyLeaseManager(
    ISystemProxyBackend backend,
    ISystemProxyLeaseStore store,
    Func<SystemProxyLease, bool>? ownerAlive = null)
{
    /// <summary>
    /// Identifies this manager's lease. Release refuses any record carrying another session id.
    /// </summary>
    private readonly string _sessionId = Guid.NewGuid().ToString("N");
    private SystemProxySettings? _applied;
    public bool IsAcquired { get; private set; }
    public string? LastNotice { get; private set; }

    public void Acquire(int port)
    {
        using var _ = store.Lock();
        SystemProxyLease? stale = store.Load();
        if (stale is not null)
        {
            // A live owner blocks acquisition. A dead owner's lease is restored first, so its
            // saved prior settings are not lost.
            if ((ownerAlive ?? OwnerAlive)(stale))
                throw new IOException("Системным прокси уже управляет другая работающая копия PriroRel.");
            Restore(stale);
        }
        SystemProxySettings before = backend.Read();
        var applied = SystemProxySettings.Loopback(port);
        using Process me = Process.GetCurrentProcess();
        var lease = new SystemProxyLease(Environment.ProcessId, me.StartTime.ToUniversalTime().Ticks, _sessionId, before, applied);
        // Saving before writing means a crash right after Write still leaves a record to restore
        // from.
        store.Save(lease);
        IsAcquired = true;
        _applied = applied;
        LastNotice = null;
        try
        {
            backend.Write(applied);
            if (!backend.Read().SameAs(applied)) throw new IOException("Windows не подтвердила применение системного прокси.");
        }
        catch
        {
            // If the restore also fails, IsAcquired stays true and the lease stays stored, so
            // Release can retry. The original exception is rethrown in every case.
            try { Restore(lease); IsAcquired = false; } catch { }
            throw;
        }
    }

    public void Release()
    {
        if (!IsAcquired) return;
        using var _ = store.Lock();
        SystemProxyLease lease = store.Load()
            ?? throw new IOException("Запись восстановления системного прокси недоступна. Ядро не будет остановлено.");
        // When the record is missing or belongs to another session, the method throws and
        // IsAcquired stays true.
        if (lease.SessionId != _sessionId)
            throw new IOException("Владелец системного прокси изменился. Настройки не перезаписаны.");
        Restore(lease);
        IsAcquired = false;
    }

    public bool RecoverAbandoned()
    {
        using var _ = store.Lock();
        SystemProxyLease? lease = store.Load();
        if (lease is null || (ownerAlive ?? OwnerAlive)(lease)) return false;
        Restore(lease);
        return true;
    }

    public bool IsStillApplied()
    {
        if (!IsAcquired || _applied is null) return false;
        var current = backend.Read();
        // Only the server and the proxy bit are compared, unlike SameAs. Changes to other flags or
        // to bypass still count as applied.
        return string.Equals(current.Server, _applied.Server, StringComparison.OrdinalIgnoreCase)
            && (current.Flags & SystemProxySettings.ProxyFlag) != 0;
    }

    private void Restore(SystemProxyLease lease)
    {
        SystemProxySettings? target = SystemProxySettings.Restoration(backend.Read(), lease.Before, lease.Applied);
        if (target is not null)
        {
            backend.Write(target);
            SystemProxySettings after = backend.Read();
            // Throws only when the write did not take and the proxy still points at the leased
            // server. The throw skips Clear, so the record survives for a retry.
            if (!after.SameAs(target)
                && string.Equals(after.Server, lease.Applied.Server, StringComparison.OrdinalIgnoreCase)
                && (after.Flags & SystemProxySettings.ProxyFlag) != 0)
                throw new IOException("Не удалось восстановить системный прокси Windows. Запись восстановления сохранена; повторите отключение.");
        }
        else LastNotice = "Настройки прокси изменены вне PriroRel; новое значение сохранено.";
        store.Clear();
    }

    private static bool OwnerAlive(SystemProxyLease lease)
    {
        try
        {
            using var p = Process.GetProcessById(lease.OwnerPid);
            // Comparing the start time as well as the pid stops a reused pid from passing as the
            // owner. Missing or exited processes count as dead. Any other error counts as alive,
            // so a lease is never taken from an owner that cannot be inspected.
            return !p.HasExited && p.StartTime.ToUniversalTime().Ticks == lease.OwnerStartUtcTicks;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch { return true; }
    }
}
