namespace GardaBex.UI.Files;

/// <summary>
/// One file of the workspace listing that the file panel's search filters and shows.
/// Compares by value.
/// </summary>
public sealed record WorkspaceFile
{
    /// <summary>Empty entry; the XAML type system activates items through this constructor.</summary>
    public WorkspaceFile()
    {
    }

    public WorkspaceFile(string name, string relativePath, string fullPath)
    {
        Name = name;
        RelativePath = relativePath;
        FullPath = fullPath;
    }

    /// <summary>File name with extension, e.g. "a.cs"; what the search matches.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Path below the workspace root with '/' separators, e.g. "src/a.cs".</summary>
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>Absolute on-disk path with the OS separator; what a mention inserts.</summary>
    public string FullPath { get; set; } = string.Empty;
}
