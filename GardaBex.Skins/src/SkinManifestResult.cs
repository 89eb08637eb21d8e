/*
 * Represents a parse outcome as either Ok with a SkinManifest, or Error naming the field that
 * failed.
 */
namespace GardaBex.Skins;

/// <summary>C# 스타일 discriminated union — 파싱 결과.</summary>
public abstract record SkinManifestResult
{
    /// <summary>
    /// The private constructor keeps subclasses to the nested Ok and Error, so a match over them is
    /// complete.
    /// </summary>
    private SkinManifestResult()
    {
    }

    public sealed record Ok(SkinManifest Manifest) : SkinManifestResult;

    public sealed record Error(string Field, string Message) : SkinManifestResult;
}
