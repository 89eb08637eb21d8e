/*
 * Logs lock, unlock, suspend and resume by hooking the main window's message handling. The
 * constructor installs a subclass procedure and registers for session-change messages. WindowProc
 * names the few events of interest, logs them with the local time and then passes every message
 * on. Dispose undoes both registrations, once only.
 */
using System.Runtime.InteropServices;
using Serilog;

namespace GardaBex.App;

/// <summary>
/// Logs when the workstation locks or unlocks and when the machine suspends or resumes, so a log
/// reader can tell a stalled session from a sleeping machine. Subclasses the main window to see
/// WM_WTSSESSION_CHANGE (after WTSRegisterSessionNotification) and WM_POWERBROADCAST.
/// </summary>
internal sealed class SystemEventLogger : IDisposable
{
    private const uint WM_WTSSESSION_CHANGE = 0x02B1;
    private const uint WM_POWERBROADCAST = 0x0218;
    private const int NOTIFY_FOR_THIS_SESSION = 0;
    private const int WTS_SESSION_LOCK = 0x7;
    private const int WTS_SESSION_UNLOCK = 0x8;
    private const int PBT_APMSUSPEND = 0x4;
    private const int PBT_APMRESUMESUSPEND = 0x7;
    private const int PBT_APMRESUMEAUTOMATIC = 0x12;
    /// <summary>
    /// This id and _proc together name the subclass, and RemoveWindowSubclass must pass the same
    /// pair to take it off.
    /// </summary>
    private static readonly nuint SubclassId = 0x47424C;

    private readonly nint _hwnd;
    private readonly ILogger _log;
    // Held in a field so the delegate the native side calls is never collected.
    private readonly SubclassProc _proc;
    private bool _disposed;

    public SystemEventLogger(nint hwnd, ILogger log)
    {
        _hwnd = hwnd;
        _log = log;
        _proc = WindowProc;
        // Without the subclass no event can be seen, so failure throws; a failed session
        // registration below only warns, and suspend and resume are still logged.
        if (!SetWindowSubclass(hwnd, _proc, SubclassId, 0))
        {
            throw new InvalidOperationException("SetWindowSubclass failed.");
        }

        if (!WTSRegisterSessionNotification(hwnd, NOTIFY_FOR_THIS_SESSION))
        {
            log.Warning("WTSRegisterSessionNotification failed ({Error}); lock/unlock will not be logged.", Marshal.GetLastWin32Error());
        }
    }

    private nint WindowProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint refData)
    {
        // wParam carries the lock or unlock code for session changes and the power event for power
        // broadcasts; both resume codes log as "resume", and anything else gives null and is not
        // logged.
        var what = (msg, (int)wParam) switch
        {
            (WM_WTSSESSION_CHANGE, WTS_SESSION_LOCK) => "lock",
            (WM_WTSSESSION_CHANGE, WTS_SESSION_UNLOCK) => "unlock",
            (WM_POWERBROADCAST, PBT_APMSUSPEND) => "suspend",
            (WM_POWERBROADCAST, PBT_APMRESUMESUSPEND or PBT_APMRESUMEAUTOMATIC) => "resume",
            _ => null,
        };
        if (what is not null)
        {
            _log.Information("System event: {Event} at {Time:O}", what, DateTimeOffset.Now);
        }

        // Every message, logged or not, goes on to the default handling, so the window behaves as
        // it would without the subclass.
        return DefSubclassProc(hwnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        // A second Dispose returns here, so neither unregister call is made twice.
        if (_disposed) return;
        _disposed = true;
        WTSUnRegisterSessionNotification(_hwnd);
        RemoveWindowSubclass(_hwnd, _proc, SubclassId);
    }

    private delegate nint SubclassProc(nint hwnd, uint msg, nint wParam, nint lParam, nuint id, nuint refData);

    [DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nuint refData);

    [DllImport("comctl32.dll", SetLastError = true)]
    private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);

    [DllImport("comctl32.dll")]
    private static extern nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report this call's failure code in the
    /// constructor's warning.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSRegisterSessionNotification(nint hwnd, int flags);

    [DllImport("wtsapi32.dll")]
    private static extern bool WTSUnRegisterSessionNotification(nint hwnd);
}
