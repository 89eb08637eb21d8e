using System.Text.Json.Serialization;

namespace GardaBex.Skins
{
    [JsonSerializable(typeof(SkinManifestDto))]
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = false)]
    internal partial class SkinManifestDtoContext : JsonSerializerContext
    {
    }
}
