using GardaBex.Persistence;
using Serilog;

namespace GardaBex.Core;

/// <summary>
/// Self-healing startup checks. Run once at app start to surface
/// degraded states the user can fix without opening a terminal: <c>gardabex-hook.exe</c>
/// missing (status detection beyond Running is broken without it; this just surfaces
/// the problem early).
/// </summary>
public static class StartupChecks
{
    /// <summary>Logs a warning when <c>gardabex-hook.exe</c> cannot be found at <paramref name="path"/>.</summary>
    public static void CheckHelperExe(string path, IFileSystem fileSystem, ILogger logger)
    {
        // Only logs and returns; startup continues with the exe absent, so callers must not treat
        // a missing helper as fatal.
        if (!fileSystem.FileExists(path))
        {
            logger.Warning("gardabex-hook.exe missing at {Path}; status detection beyond Running will be unavailable", path);
        }
    }
}
