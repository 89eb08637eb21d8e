/*
 * Parses and formats Major.Minor.Patch versions with an optional pre-release suffix, and derives
 * the running app's version from assembly metadata. Parsing is lenient: missing or non-numeric
 * components become 0.
 */
using System.Reflection;

namespace GardaBex.Core.Updates;

/// <summary>
/// Immutable semantic version value for Updates state and tag parsing.
/// </summary>
public sealed record SemanticVersionRecord(int Major, int Minor, int Patch, string? PreRelease = null)
{
    public override string ToString()
    {
        return PreRelease is null
            ? $"{Major}.{Minor}.{Patch}"
            : $"{Major}.{Minor}.{Patch}-{PreRelease}";
    }

    public static SemanticVersionRecord Parse(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        // Build metadata after '+' is dropped before splitting, so "1.2.3-beta.1+abc" yields core
        // "1.2.3" and pre-release "beta.1".
        var buildIndex = value.IndexOf('+', StringComparison.Ordinal);
        if (buildIndex >= 0)
            value = value[..buildIndex];

        var preRelease = default(string?);
        var core = value;
        // Only the first '-' splits; anything after it, including further hyphens, stays in the
        // pre-release text.
        var preIndex = value.IndexOf('-', StringComparison.Ordinal);
        if (preIndex >= 0)
        {
            core = value[..preIndex];
            preRelease = value[(preIndex + 1)..];
        }

        var parts = core.Split('.');
        var major = ParseComponent(parts, 0);
        var minor = ParseComponent(parts, 1);
        var patch = ParseComponent(parts, 2);
        return new SemanticVersionRecord(major, minor, patch, preRelease);
    }

    public static SemanticVersionRecord FromEntryAssembly()
    {
        // Falls back to this library's assembly when no entry assembly is available.
        var asm = Assembly.GetEntryAssembly() ?? typeof(SemanticVersionRecord).Assembly;
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        if (!string.IsNullOrWhiteSpace(informational?.InformationalVersion))
        {
            try
            {
                return Parse(informational.InformationalVersion);
            }
            catch (FormatException)
            {
                // fall through
            }
        }

        var v = asm.GetName().Version;
        return v is null
            ? new SemanticVersionRecord(0, 0, 0)
            : new SemanticVersionRecord(v.Major, v.Minor, Math.Max(0, v.Build), null);
    }

    private static int ParseComponent(string[] parts, int index)
    {
        // A short core such as "2.5" leaves patch at 0.
        if (index >= parts.Length)
            return 0;

        return int.TryParse(parts[index], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)
            ? n
            : 0;
    }
}
