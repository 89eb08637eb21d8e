/*
 * Persists a signed-in identity as two files in one folder: the refresh token encrypted with
 * Windows DPAPI for the current user, and metadata as indented camelCase JSON. Save writes both.
 * Load returns a filled IdentityCacheState only when both files exist and read cleanly. A lone
 * file, bad JSON, a null or mismatched schema version, or a failed decrypt makes Load call Clear
 * and return an empty state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GardaBex.Shared;
using Serilog;

namespace GardaBex.Identity;

public sealed class IdentityCache : IIdentityCache
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    // By default the files live under the shared
    // %LOCALAPPDATA%\Ixberix-Data\identity\ folder.
    private readonly string _root;
    private readonly string _refreshBinPath;
    private readonly string _metaJsonPath;

    public IdentityCache(string? rootPath = null)
    {
        _root = rootPath ?? Path.Combine(LocalDataPaths.LocalDataRoot, "identity");
        _refreshBinPath = Path.Combine(_root, "refresh.bin");
        _metaJsonPath = Path.Combine(_root, "meta.json");
    }

    public void Save(string refreshToken, IdentityMeta meta)
    {
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(_root);
        // CurrentUser scope means only the same Windows user can decrypt. Load must also pass null
        // entropy, or Unprotect fails.
        var protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(refreshToken),
            optionalEntropy: null,
            scope: DataProtectionScope.CurrentUser);
        // The token is written before the metadata. If the metadata write then fails, Load sees a
        // token without metadata and clears both.
        File.WriteAllBytes(_refreshBinPath, protectedBytes);

        var json = JsonSerializer.Serialize(meta, SerializerOptions);
        File.WriteAllText(_metaJsonPath, json);
    }

    public IdentityCacheState Load()
    {
        var hasMeta = File.Exists(_metaJsonPath);
        var hasRefresh = File.Exists(_refreshBinPath);
        if (!hasMeta && !hasRefresh)
        {
            return new IdentityCacheState(null, null);
        }

        IdentityMeta? meta = null;
        if (hasMeta)
        {
            try
            {
                meta = JsonSerializer.Deserialize<IdentityMeta>(File.ReadAllText(_metaJsonPath), SerializerOptions);
                // A file whose SchemaVersion differs from CurrentSchemaVersion is discarded and
                // never migrated.
                if (meta is null || meta.SchemaVersion != IdentityMeta.CurrentSchemaVersion)
                {
                    Clear();
                    return new IdentityCacheState(null, null);
                }
            }
            catch (JsonException)
            {
                Clear();
                return new IdentityCacheState(null, null);
            }
        }

        string? refreshToken = null;
        if (hasRefresh)
        {
            try
            {
                var bytes = ProtectedData.Unprotect(
                    File.ReadAllBytes(_refreshBinPath),
                    optionalEntropy: null,
                    scope: DataProtectionScope.CurrentUser);
                refreshToken = Encoding.UTF8.GetString(bytes);
            }
            catch (CryptographicException)
            {
                Clear();
                return new IdentityCacheState(null, null);
            }
        }

        // Covers one file present without the other, e.g. metadata saved but refresh.bin deleted.
        if (meta is null || refreshToken is null)
        {
            Clear();
            return new IdentityCacheState(null, null);
        }

        return new IdentityCacheState(refreshToken, meta);
    }

    /// <summary>
    /// Deletes only the two files; the folder itself is left in place.
    /// </summary>
    public void Clear()
    {
        if (File.Exists(_refreshBinPath))
        {
            File.Delete(_refreshBinPath);
        }
        if (File.Exists(_metaJsonPath))
        {
            File.Delete(_metaJsonPath);
        }
    }
}
