using GardaBex.Identity;

namespace GardaBex.Tests.Identity;

/// <summary>In-memory stand-in for the DPAPI-backed IdentityCache, which only runs on Windows.</summary>
internal sealed class MemoryIdentityCache : IIdentityCache
{
    public IdentityCacheState State { get; set; } = new(null, null);

    public void Save(string refreshToken, IdentityMeta meta) => State = new(refreshToken, meta);

    public IdentityCacheState Load() => State;

    public void Clear() => State = new(null, null);
}
