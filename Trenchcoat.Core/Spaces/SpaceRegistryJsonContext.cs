using System.Text.Json;
using System.Text.Json.Serialization;

namespace Trenchcoat.Core.Spaces
{
    [JsonSourceGenerationOptions(JsonSerializerDefaults.General, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true, WriteIndented = true)]
    [JsonSerializable(typeof(SpaceRegistryFile))]
    internal sealed partial class SpaceRegistryJsonContext : JsonSerializerContext
    {
    }
}
