/*
 * Exposes one P/Invoke entry into Microsoft.WindowsAppRuntime.dll for managed callers.
 */
using System.Runtime.InteropServices;
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    /// <summary>
    /// ExactSpelling stops the marshaller from probing A- or W-suffixed names.
    /// </summary>
    [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int
    WindowsAppRuntime_EnsureIsLoaded();
}
