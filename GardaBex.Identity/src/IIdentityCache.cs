/*
 * Stores one refresh token with its identity metadata, and loads or clears it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace GardaBex.Identity;

public interface IIdentityCache
{
    void Save(string refreshToken, IdentityMeta meta);
    IdentityCacheState Load();
    void Clear();
}
