namespace Trenchcoat.Core.Spaces
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(global::System.Text.Json.JsonSerializerDefaults.General, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, UseStringEnumConverter = true, WriteIndented = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Trenchcoat.Core.Spaces.SpaceRegistryFile))]
    internal sealed partial class SpaceRegistryJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
