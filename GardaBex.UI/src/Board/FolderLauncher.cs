/*
 * Opens a folder in Windows Explorer, creating it first if absent; any exception is logged as a
 * warning rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using Serilog;

namespace GardaBex.UI.Board;

internal static class FolderLauncher
{
    public static void OpenInExplorer(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            // The quotes keep a path containing spaces as one argument.
            _ = Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open folder in Explorer: {Path}", path);
        }
    }
}
