using GardaBex.Shared;

namespace GardaBex.Persistence;

/// <summary>
/// Static path lookup. Each property rebuilds its path from the current special folders on every
/// read, and only UserSkinsFolderPath creates anything on disk.
/// </summary>
public static class PersistencePaths
{
    // Current app folder name under %APPDATA% and %LOCALAPPDATA%.
    internal const string AppFolderName = "Ixberix";

    // Pre-rebrand folder name. Resolved only for the one-time migration of existing installs.
    internal const string LegacyAppFolderName = "GardaBex";

    // Name prefix of diagnostics-probe entries that belong in the host local data root.
    private const string ProbeEntryPrefix = "probe";

    public static string AppDataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppFolderName);

    public static string StateFilePath => Path.Combine(AppDataDirectory, "state.json");

    public static string SettingsFilePath => Path.Combine(AppDataDirectory, "settings.json");

    public static string RecentsFilePath => Path.Combine(AppDataDirectory, "recents.json");

    public static string ManuallyAddedReposFilePath => Path.Combine(
        AppDataDirectory,
        "manually-added-repos.json");

    public static string LogsDirectory => Path.Combine(AppDataDirectory, "logs");

    public static string LogFilePathTemplate => Path.Combine(LogsDirectory, "ixberix-.log");

    public static string LocalAppDataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppFolderName);

    /// <summary>Host local data root (sessions + device.json). See <see cref="LocalDataPaths.LocalDataRoot"/>.</summary>
    public static string LocalDataRoot => LocalDataPaths.LocalDataRoot;

    /// <summary>Per-session data: <c>{LocalDataRoot}\sessions</c>.</summary>
    public static string SessionsRoot => Path.Combine(LocalDataRoot, "sessions");

    /// <summary>Stable device identity: <c>{LocalDataRoot}\device.json</c>.</summary>
    public static string DeviceFilePath => Path.Combine(LocalDataRoot, "device.json");

    // User skins folder; created here on demand.
    public static string UserSkinsFolderPath
    {
        get
        {
            var path = Path.Combine(AppDataDirectory, "skins");
            // Runs on every read. It is a no-op when the folder already exists, so callers can
            // rely on the folder being there.
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// One-time migration from the pre-rebrand <c>%APPDATA%\GardaBex</c> / <c>%LOCALAPPDATA%\GardaBex</c>
    /// folders into their <c>Ixberix</c> counterparts: same-named entries move, everything else stays.
    /// Idempotent — a no-op once the legacy folders are empty or gone, and never clobbers an entry that
    /// already exists under the new folder.
    /// </summary>
    public static FolderMigrationResult MigrateLegacyFoldersIfPresent()
    {
        // Totals cover both roots. For example, 3 entries moved under APPDATA and 2 under
        // LOCALAPPDATA give EntriesMoved = 5.
        var moved = 0;
        var skipped = 0;
        foreach (var root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
        {
            var (m, s) = MigrateLegacyTree(Environment.GetFolderPath(root));
            moved += m;
            skipped += s;
        }
        return new FolderMigrationResult(moved, skipped);
    }

    // Moves the contents of <c>{rootBase}\GardaBex</c> into <c>{rootBase}\Ixberix</c>. An entry that
    // already exists under the target — or one that cannot be moved (locked, in use, read-only) — is
    // left in place rather than failing the migration.
    internal static (int Moved, int Skipped) MigrateLegacyTree(string rootBase)
    {
        var legacy = Path.Combine(rootBase, LegacyAppFolderName);
        if (!Directory.Exists(legacy))
        {
            return (0, 0);
        }

        var target = Path.Combine(rootBase, AppFolderName);
        // Created before the loop because moving an entry needs an existing destination parent.
        Directory.CreateDirectory(target);

        var moved = 0;
        var skipped = 0;
        foreach (var entry in Directory.EnumerateFileSystemEntries(legacy))
        {
            if (TryMoveEntry(entry, target))
            {
                moved++;
            }
            else
            {
                skipped++;
            }
        }

        // Best effort: drop the legacy folder once it is empty — a skipped entry leaves it in place,
        // so this never discards data.
        try
        {
            // Directory.Delete without recursion only removes an empty folder, and this check
            // keeps it from throwing in the usual case.
            if (!Directory.EnumerateFileSystemEntries(legacy).Any())
            {
                Directory.Delete(legacy);
            }
        }
        catch (IOException)
        {
            // Cosmetic — an unremovable empty folder doesn't block anything.
        }

        return (moved, skipped);
    }

    // Entry names (case-insensitive) that belong in the host local data root, plus the diagnostics
    // probe's entries.
    internal static bool IsInRootDataEntry(string name) =>
        InRootDataEntries.Contains(name, StringComparer.OrdinalIgnoreCase)
        || name.StartsWith(ProbeEntryPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One-time migration of the host-data entries (<c>identity</c>, <c>sessions</c>, <c>device.json</c>,
    /// <c>Sentry</c> and the diagnostics probe's entries) from <c>%LOCALAPPDATA%\Ixberix</c> into the host
    /// local data root. Same move-if-absent rules: idempotent, never clobbers an entry already under the
    /// target, failures skipped not thrown.
    /// </summary>
    public static FolderMigrationResult MigrateInRootDataToDataDirIfPresent() =>
        MigrateInRootDataToDataDir(LocalAppDataRoot, LocalDataRoot);

    internal static FolderMigrationResult MigrateInRootDataToDataDir(string source, string target)
    {
        if (!Directory.Exists(source))
        {
            return new FolderMigrationResult(0, 0);
        }

        // Degenerate paths guard: never "migrate" a folder into itself.
        if (string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(source)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)),
                StringComparison.OrdinalIgnoreCase))
        {
            return new FolderMigrationResult(0, 0);
        }

        Directory.CreateDirectory(target);

        var moved = 0;
        var skipped = 0;
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            // Only listed names and names starting with "probe" (for example "probe-1.log") move.
            // Everything else stays in the source folder.
            if (IsInRootDataEntry(Path.GetFileName(entry)))
            {
                if (TryMoveEntry(entry, target))
                {
                    moved++;
                }
                else
                {
                    skipped++;
                }
            }
        }

        return new FolderMigrationResult(moved, skipped);
    }

    // Move one entry into targetDir unless it already exists there (never clobber) or cannot be moved
    // (locked, in use, read-only) — skipped, never thrown.
    private static bool TryMoveEntry(string entry, string targetDir)
    {
        var name = Path.GetFileName(entry);
        var destination = Path.Combine(targetDir, name);
        // A file and a folder of the same name clash either way. The existing entry wins, and the
        // legacy one stays where it was.
        if (Directory.Exists(destination) || File.Exists(destination))
        {
            return false;
        }
        try
        {
            // Anything that is not a directory goes through File.Move.
            if (Directory.Exists(entry))
            {
                Directory.Move(entry, destination);
            }
            else
            {
                File.Move(entry, destination);
            }
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Result of a folder migration pass.</summary>
    public sealed record FolderMigrationResult(int EntriesMoved, int EntriesSkipped);

    // Exact historical update-feed base URLs and their current replacements. Only these exact values
    // are rewritten; any other value (empty, user-custom, or already-current) is left untouched.
    private static readonly (string OldUrl, string NewUrl)[] LegacyUpdateFeedUrlMigrations =
    [
        ("https://legacy-feed-one.example/release/", "https://updates.example/updates/"),
        ("https://legacy-feed-two.example/release/", "https://updates.example/updates/"),
        ("https://legacy-feed-two.example/prerelease/", "https://updates.example/updates-prerelease/"),
    ];

    // Entry names that belong in the host local data root.
    private static readonly string[] InRootDataEntries = ["identity", "sessions", "device.json", "Sentry"];

    /// <summary>
    /// Rewrites a frozen update-feed base URL in <c>settings.json</c> from one of the old release or
    /// prerelease URLs to its current replacement. Only the EXACT old values are rewritten; custom or
    /// empty values, or an already-current value, are untouched. Exception-safe: a missing or malformed
    /// file is a silent no-op. Returns true if the file was rewritten.
    /// </summary>
    public static bool RewriteStaleUpdateFeedUrlIfPresent()
    {
        // This resolves to the new Ixberix folder. A settings file still under the legacy folder
        // is not seen, so it only gets rewritten if the folder migration has already moved it.
        var path = SettingsFilePath;
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var content = File.ReadAllText(path);
            string? current;
            using (var doc = System.Text.Json.JsonDocument.Parse(content))
            {
                // The key name comes from nameof, camelCased as the settings store writes it, so
                // renaming the Settings property changes which key is read. TryGetProperty matches
                // case-sensitively.
                if (!doc.RootElement.TryGetProperty(System.Text.Json.JsonNamingPolicy.CamelCase.ConvertName(nameof(GardaBex.Persistence.Models.Settings.UpdateFeedUrl)), out var el))
                {
                    return false;
                }

                if (el.ValueKind != System.Text.Json.JsonValueKind.String)
                {
                    return false;
                }

                current = el.GetString();
            }

            if (current is null)
            {
                return false;
            }

            foreach (var (oldUrl, newUrl) in LegacyUpdateFeedUrlMigrations)
            {
                // Matching is ordinal and exact. A different case or a missing trailing slash
                // leaves the value unchanged.
                if (!string.Equals(current, oldUrl, StringComparison.Ordinal))
                {
                    continue;
                }

                // Patch only this value in the raw JSON (preserve formatting/unknown keys elsewhere).
                var updated = content.Replace(oldUrl, newUrl, StringComparison.Ordinal);
                File.WriteAllText(path, updated);
                // The old URLs are all distinct, so at most one entry can match, and the first
                // match ends the loop.
                return true;
            }

            return false;
        }
        catch (System.Text.Json.JsonException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
