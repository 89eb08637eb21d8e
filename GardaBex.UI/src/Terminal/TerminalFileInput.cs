namespace GardaBex.UI.Terminal;

using System.Text;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

/// <summary>
/// Formats file/folder references for TUI paste from Explorer drag-drop and from a Ctrl+V
/// clipboard holding copied files.
///
/// A TUI (Claude Code) does not insert dragged text into its input the way a shell does; it
/// registers one window-level drag handler (which we suppress, since its effect is always
/// "none") and turns each dropped path into an <c>[Image #n]</c> attachment by reading the
/// path from that handler's event.dataTransfer — a WebView2-internal object we cannot reach.
/// But it reacts to Ctrl+V: with a clipboard image it attaches the image; with a CF_TEXT
/// path it inserts the path as text.
///
/// Therefore the path string this class produces is fed into the existing clipboard writeText
/// + synthetic Ctrl+V bridge. It exists independently of that bridge rather than on top of
/// it: the bridge only fires on a non-empty Text format, and a copied Explorer file carries
/// no Text format at all, so that route reaches only folder *names* and never the single-file
/// path — the silent miss this replaces.
/// </summary>
internal static class TerminalFileInput
{
    /// <summary>
    /// Formats paths as a single shell-style space-separated string, quoting ones with
    /// embedded spaces. Empty or null entries are skipped.
    /// </summary>
    public static string FormatPaths(IReadOnlyList<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);

        // An empty list yields an empty string, as does a list whose entries are all null or
        // empty.
        if (paths.Count == 0) return string.Empty;

        var parts = new StringBuilder();
        for (var i = 0; i < paths.Count; i++)
        {
            var p = paths[i] ?? string.Empty;
            if (p.Length == 0) continue;
            // Separator is added only once text exists, so skipped entries leave no double or
            // leading spaces.
            if (parts.Length > 0) parts.Append(' ');
            // Only spaces trigger quoting; a path containing a double quote or other shell
            // characters is emitted as is.
            if (p.Contains(' ')) parts.Append('"').Append(p).Append('"');
            else parts.Append(p);
        }
        return parts.ToString();
    }

    /// <summary>
    /// Extracts and formats the paths of a drag-drop storage-item collection. Items without
    /// a resolved path (virtual/deferred content) are skipped rather than emitted as empty
    /// quotes.
    /// </summary>
    public static string FormatStorageItemPaths(IReadOnlyList<IStorageItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        if (items.Count == 0) return string.Empty;

        var paths = new List<string>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            // Null items and items with no path are dropped before formatting, so they never
            // appear as empty quotes.
            var path = items[i]?.Path;
            if (!string.IsNullOrEmpty(path))
                paths.Add(path);
        }
        // Returns an empty string, not null, when nothing usable remains; only the clipboard
        // method maps failures to null.
        return FormatPaths(paths);
    }

    /// <summary>
    /// Reads the system clipboard and, when it carries file references (a storage-item
    /// format, set by Explorer "Copy"), formats them as a text reference. Returns null
    /// when there are no usable file paths, so the caller falls back to the existing
    /// image/text paths.
    /// </summary>
    public static async Task<string?> TryResolveClipboardFilesAsync()
    {
        DataPackageView data;
        try
        {
            // Clipboard access can throw, for example while another process holds it; any failure
            // means no file paths.
            data = Clipboard.GetContent();
        }
        catch
        {
            return null;
        }

        // Text-only clipboard content returns null here so the caller keeps its normal paste
        // handling.
        if (data is null || !data.Contains(StandardDataFormats.StorageItems))
            return null;

        IReadOnlyList<IStorageItem> items;
        try
        {
            // Reading the items can fail separately from reading the package, so it has its own
            // catch.
            items = await data.GetStorageItemsAsync();
        }
        catch
        {
            return null;
        }
        // Can return an empty string when every item lacks a path, which differs from the null
        // returned on failure.
        return FormatStorageItemPaths(items);
    }
}
