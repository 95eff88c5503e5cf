namespace Trenchcoat.Contracts
{
    // Source-generated context: only the types listed below, and the types reachable from them,
    // get serialization metadata, so serializing any other root type through this context fails at
    // run time. Adding a new record or list means adding its attribute here. The options here are
    // fixed when the code is generated; they give camelCase property names, indented output and
    // enums written as names rather than numbers. Renaming an enum member therefore changes the
    // stored JSON and breaks reading of data written earlier.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, WriteIndented = true, UseStringEnumConverter = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Trenchcoat.Contracts.Contact))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Trenchcoat.Contracts.Contact>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Trenchcoat.Contracts.Tag))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Trenchcoat.Contracts.Tag>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Trenchcoat.Contracts.ChatThread))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Trenchcoat.Contracts.ChatThread>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Trenchcoat.Contracts.ContactEmail))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Trenchcoat.Contracts.ContactEmail>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::System.Guid>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Trenchcoat.Contracts.Space))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Trenchcoat.Contracts.Space>))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Trenchcoat.Contracts.Connection))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.List<global::Trenchcoat.Contracts.Connection>))]
    public sealed partial class TrenchcoatJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
