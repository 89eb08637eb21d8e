/*
 * Holds one file or directory node for a tree view, with observable children and a flag recording
 * whether those children were loaded.
 */
using System.Collections.ObjectModel;

namespace GardaBex.UI.Files;

public sealed class FileTreeItem
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public bool IsDirectory { get; set; }
    public string Glyph => IsDirectory ? "\uE8B7" : "\uE8A5";
    public ObservableCollection<FileTreeItem> Children { get; } = new();
    public bool Loaded { get; set; }

    /// <summary>
    /// An empty FullPath marks a placeholder node rather than a real entry.
    /// </summary>
    public bool IsPlaceholder => FullPath.Length == 0;
}
