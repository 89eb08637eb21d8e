namespace GardaBex.Skins;

/// <summary>
/// Pure policy questions about how a skin lays itself out, kept as static functions over the validated manifest.
/// </summary>
public static class SkinHostDecisions
{
    /// <summary>
    /// Whether the manifest is a skin-v2 manifest
    /// (<c>schema == "gardabex-skin/2"</c>).
    /// </summary>
    public static bool IsV2(SkinManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The schema comparison is ordinal, so any other casing or version string is treated as
        // v1.
        return string.Equals(manifest.Schema, "gardabex-skin/2", StringComparison.Ordinal);
    }

    /// <summary>
    /// Whether the manifest needs an <c>index.html</c> file on disk to
    /// render: true for every v1 manifest and for a v2
    /// manifest that declares no <c>states</c>; false for a v2 manifest
    /// with declared states.
    /// </summary>
    public static bool RequiresIndexHtml(SkinManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // A v2 manifest whose States is null or empty still needs index.html, the same as v1.
        if (IsV2(manifest)
            && manifest.States is { Count: > 0 })
        {
            // v2 with declared states: its behavior is host-generated from the
            // states model, not index.html.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Whether the skin's rendered layout is host-generated rather than
    /// authored: a v2 skin with declared <c>states</c> and no
    /// <c>index.html</c> in its folder. Always false for a v1 skin.
    /// </summary>
    public static bool UsesGeneratedDefaultLayout(SkinManifest manifest, string folderPath)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(folderPath);

        if (IsV2(manifest)
            && manifest.States is { Count: > 0 })
        {
            // A v2 skin with states may still ship its own index.html; in that case the authored
            // file takes over the layout, so the generated one is not used.
            return !File.Exists(System.IO.Path.Combine(folderPath, "index.html"));
        }

        return false;
    }
}
