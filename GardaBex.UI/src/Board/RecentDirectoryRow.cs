using CommunityToolkit.Mvvm.ComponentModel;
using WinRT;

namespace GardaBex.UI.Board;

/// <summary>
/// View-model row for a recently used directory in the Board "Create new session" dialog.
/// </summary>
/// <remarks>
/// <see cref="IsStale"/> and <see cref="PromptVisible"/> are source-generated observable properties,
/// so bound views receive <c>PropertyChanged</c> notifications when they change.
/// </remarks>
[WinRTRuntimeClassName("Microsoft.UI.Xaml.Data.INotifyPropertyChanged")]
public sealed partial class RecentDirectoryRow : ObservableObject
{
    /// <summary>
    /// Path is stored exactly as given, and nothing here checks that it exists; staleness is set
    /// separately through IsStale.
    /// </summary>
    public RecentDirectoryRow(string path, DateTime lastUsedUtc)
    {
        Path = path;
        LastUsedUtc = lastUsedUtc;
    }

    /// <summary>Fully-qualified directory path. Bound to the row's primary text block.</summary>
    public string Path { get; }

    /// <summary>UTC timestamp of the last use of this path.</summary>
    public DateTime LastUsedUtc { get; }

    /// <summary>
    /// Human-readable relative-time string suitable for the row's secondary text. Computed from
    /// <see cref="LastUsedUtc"/> at call time.
    /// </summary>
    /// <remarks>
    /// Buckets: &lt;1 min → "just now"; &lt;1 h → "Xm ago"; &lt;1 d → "Xh ago"; &lt;7 d → "Xd ago";
    /// &lt;30 d → "Xw ago"; otherwise the local date <c>yyyy-MM-dd</c>.
    /// </remarks>
    public string RelativeTimeDisplay
    {
        get
        {
            // A future LastUsedUtc gives a negative delta, which falls into "just now" because
            // every negative value is below one minute.
            var delta = DateTime.UtcNow - LastUsedUtc;
            if (delta.TotalMinutes < 1) return "just now";
            if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
            if (delta.TotalHours < 24) return $"{(int)delta.TotalHours}h ago";
            if (delta.TotalDays < 7) return $"{(int)delta.TotalDays}d ago";
            // Days 7 to 29 divide by 7 and truncate, so 13 days reads "1w ago" and 29 days reads
            // "4w ago".
            if (delta.TotalDays < 30) return $"{(int)(delta.TotalDays / 7)}w ago";
            // The fallback shows a date and not an age, and it converts to local time so the day
            // matches the user's calendar.
            return LastUsedUtc.ToLocalTime().ToString("yyyy-MM-dd");
        }
    }

    /// <summary>
    /// True when the row's path is no longer a usable directory.
    /// </summary>
    [ObservableProperty]
    private bool _isStale;

    /// <summary>
    /// Visibility flag for the row's prompt line, kept as its own observable property.
    /// </summary>
    [ObservableProperty]
    private bool _promptVisible;
}
