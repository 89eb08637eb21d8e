using System.Text.Json.Serialization;

namespace GardaBex.Skins;

[JsonSourceGenerationOptions(
    WriteIndented = false,
    PropertyNamingPolicy = JsonKnownNamingPolicy.Unspecified)]
[JsonSerializable(typeof(SessionContractV1))]
[JsonSerializable(typeof(SessionContractContext))]
[JsonSerializable(typeof(SessionContractPermissionMode))]
public partial class SessionContractJsonContext : JsonSerializerContext
{
}
