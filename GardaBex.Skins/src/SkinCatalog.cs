/*
 * Builds the lists of skins that load and skins that fail from folders on disk. Refresh scans the
 * built-in root first and then, if the gate allows it, the user root. Both scans share one set of
 * ids, compared case-insensitively. So a user skin whose id clashes with a built-in one, for
 * example "Default" against "default", always lands in the failing list. Each scan adds to local
 * builders, and the two public arrays are replaced only after both scans finish. Until the first
 * Refresh, both lists are empty and Default and FindById return null.
 */
using System.Collections.Immutable;

using GardaBex.Core.Notifications;

using Serilog;

namespace GardaBex.Skins;

/// <summary>
/// Scans the skins folders for skin folders, validates each manifest, and
/// keeps two disjoint lists — skins that load and skins that fail — so one
/// bad skin never blocks the rest. Re-runnable through <see cref="Refresh"/>.
/// </summary>
public sealed class SkinCatalog
{
    private readonly string _builtInRoot;
    private readonly string _userRoot;
    private readonly ILogger _logger;

    /// <summary>
    /// Default hex for the synthesized <c>overlay-color</c> tweak (see
    /// <see cref="AugmentWithOverlayColorTweak"/>). Null when no tweak is added.
    /// </summary>
    private readonly string? _overlayColorDefaultHex;

    /// <summary>
    /// This gate is called once per Refresh, not at construction, so its answer can change between
    /// refreshes.
    /// </summary>
    private readonly Func<bool> _userSkinsAllowed;
    /// <summary>
    /// This starts empty and is only ever replaced as a whole by Refresh, never changed in place.
    /// </summary>
    private ImmutableArray<LoadedSkin> _loadedSkins = [];
    private ImmutableArray<FailingSkin> _failingSkins = [];

    /// <param name="overlayColorDefaultHex">
    /// When non-null, every skin that renders the generated default layout
    /// (see <see cref="SkinHostDecisions.UsesGeneratedDefaultLayout"/>) gets
    /// its loaded <see cref="SkinManifest.Tweaks"/> augmented with the
    /// synthesized <c>overlay-color</c> tweak (default = this hex), unless
    /// the skin's own manifest already declares one.
    /// </param>
    public SkinCatalog(string builtInRoot, string userRoot, ILogger logger, string? overlayColorDefaultHex = null, Func<bool>? userSkinsAllowed = null)
    {
        ArgumentNullException.ThrowIfNull(builtInRoot);
        ArgumentNullException.ThrowIfNull(userRoot);
        ArgumentNullException.ThrowIfNull(logger);
        _builtInRoot = builtInRoot;
        _userRoot = userRoot;
        _logger = logger;
        _overlayColorDefaultHex = overlayColorDefaultHex;
        _userSkinsAllowed = userSkinsAllowed ?? (static () => true);
    }

    public ImmutableArray<LoadedSkin> LoadedSkins => _loadedSkins;

    public ImmutableArray<FailingSkin> FailingSkins => _failingSkins;

    /// <summary>The bundled <c>default</c> skin, if it loaded (ids are unique).</summary>
    public LoadedSkin? Default => FindById("default");

    public void Refresh()
    {
        // The results collect in local builders, so callers keep seeing the previous lists until
        // both scans finish. If a scan throws, the old lists stay in place.
        ImmutableArray<LoadedSkin>.Builder loaded = ImmutableArray.CreateBuilder<LoadedSkin>();
        ImmutableArray<FailingSkin>.Builder failing = ImmutableArray.CreateBuilder<FailingSkin>();
        // One set serves both roots, so whichever skin is scanned first keeps a contested id.
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        ScanRoot(_builtInRoot, SkinSource.BuiltIn, seenIds, loaded, failing);
        // When the gate returns false, the user root is not even enumerated. User skins then
        // appear in neither list, not even as failing.
        bool userSkinsEnabled = _userSkinsAllowed();
        if (userSkinsEnabled)
        {
            ScanRoot(_userRoot, SkinSource.User, seenIds, loaded, failing);
        }

        _loadedSkins = loaded.ToImmutable();
        _failingSkins = failing.ToImmutable();
        _logger.Information(
            "SkinCatalog refresh: {Loaded} loaded, {Failing} failing (user skins {UserSkins}).",
            _loadedSkins.Length,
            _failingSkins.Length,
            userSkinsEnabled ? "loaded" : "gated");
    }

    /// <summary>
    /// Adds the built-in <c>overlay-color</c> color tweak when the skin's
    /// manifest does not already declare it; otherwise returns the manifest
    /// unchanged.
    /// </summary>
    private static SkinManifest AugmentWithOverlayColorTweak(SkinManifest manifest, string foregroundHex)
    {
        // The match is ordinal and case-sensitive, so a declared key of "Overlay-Color" does not
        // stop the built-in tweak from being added.
        foreach (TweakSchema existing in manifest.Tweaks)
        {
            if (string.Equals(existing.Key, "overlay-color", StringComparison.Ordinal))
            {
                return manifest;
            }
        }

        // The synthesized tweak goes after any tweaks the manifest already declares.
        ImmutableArray<TweakSchema> augmented = manifest.Tweaks.Add(
            new TweakSchema.ColorTweak("overlay-color", "Overlay color", foregroundHex));
        return manifest with { Tweaks = augmented };
    }

    public LoadedSkin? FindById(string id)
    {
        // This is a linear scan that returns the first match. Refresh keeps ids unique under the
        // same case-insensitive comparison, so at most one skin can match.
        foreach (LoadedSkin skin in _loadedSkins)
        {
            if (string.Equals(skin.Manifest.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                return skin;
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves each manifest <c>sounds</c> filename into a full path under
    /// the skin's folder.
    /// </summary>
    private static ImmutableDictionary<FinishNotificationKind, LoadedSkinSound> ResolveSounds(
        ImmutableDictionary<FinishNotificationKind, SkinManifestSound> manifestSounds,
        string folderPath)
    {
        // This early return skips creating a builder when the skin declares no sounds.
        if (manifestSounds.IsEmpty)
        {
            return ImmutableDictionary<FinishNotificationKind, LoadedSkinSound>.Empty;
        }

        ImmutableDictionary<FinishNotificationKind, LoadedSkinSound>.Builder resolved =
            ImmutableDictionary.CreateBuilder<FinishNotificationKind, LoadedSkinSound>();
        foreach (KeyValuePair<FinishNotificationKind, SkinManifestSound> entry in manifestSounds)
        {
            // GetFullPath turns the combined path into an absolute one and resolves segments such
            // as "..".
            string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(folderPath, entry.Value.File));
            resolved[entry.Key] = new LoadedSkinSound(path, entry.Value.Label);
        }

        return resolved.ToImmutable();
    }

    private void ScanRoot(
        string root,
        SkinSource source,
        HashSet<string> seenIds,
        ImmutableArray<LoadedSkin>.Builder loaded,
        ImmutableArray<FailingSkin>.Builder failing)
    {
        // A missing root adds nothing to either list; it is not recorded as a failure.
        if (!Directory.Exists(root))
        {
            return;
        }

        // Only the direct subfolders are scanned. Their order comes from the file system, and
        // within one root that order decides which of two duplicate ids wins.
        foreach (string folder in Directory.EnumerateDirectories(root))
        {
            string manifestFile = System.IO.Path.Combine(folder, "manifest.json");
            string htmlFile = System.IO.Path.Combine(folder, "index.html");

            if (!File.Exists(manifestFile))
            {
                failing.Add(new FailingSkin(folder, source, "manifest.json", "manifest.json is missing"));
                continue;
            }

            string manifestText;
            try
            {
                manifestText = File.ReadAllText(manifestFile);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failing.Add(new FailingSkin(folder, source, "manifest.json", $"could not read manifest.json: {ex.Message}"));
                continue;
            }

            SkinManifestResult result = SkinManifestValidator.Parse(manifestText, System.IO.Path.GetFileName(folder), folder);
            switch (result)
            {
                case SkinManifestResult.Ok ok:
                    // The index.html check runs before the id is registered. A skin that fails
                    // here therefore does not claim its id, and a later skin with the same id can
                    // still load.
                    if (SkinHostDecisions.RequiresIndexHtml(ok.Manifest) && !File.Exists(htmlFile))
                    {
                        failing.Add(new FailingSkin(folder, source, "index.html", "index.html is missing"));
                    }
                    else if (!seenIds.Add(ok.Manifest.Id))
                    {
                        failing.Add(new FailingSkin(
                            folder,
                            source,
                            "id",
                            $"id \"{ok.Manifest.Id}\" is already in use by an earlier skin (duplicate ids are rejected)"));
                    }
                    else
                    {
                        // The tweak is added only when a default hex was supplied and the layout
                        // is generated. Generated means a v2 skin with states and no index.html
                        // file in its folder.
                        SkinManifest manifestForLoad = _overlayColorDefaultHex is not null && SkinHostDecisions.UsesGeneratedDefaultLayout(ok.Manifest, folder)
                            ? AugmentWithOverlayColorTweak(ok.Manifest, _overlayColorDefaultHex)
                            : ok.Manifest;
                        // Sounds are resolved against this skin's own folder. The augmented
                        // manifest keeps the original Sounds, so it does not matter which manifest
                        // is passed.
                        ImmutableDictionary<FinishNotificationKind, LoadedSkinSound> sounds = ResolveSounds(manifestForLoad.Sounds, folder);
                        loaded.Add(new LoadedSkin(manifestForLoad, folder, source, sounds));
                    }

                    break;
                case SkinManifestResult.Error error:
                    // Validation errors keep the validator's own field and message for this
                    // folder.
                    failing.Add(new FailingSkin(folder, source, error.Field, error.Message));
                    break;
            }
        }
    }
}
