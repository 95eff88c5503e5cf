using System.Text.Json.Serialization;

namespace Trenchcoat.Contracts
{
    // Source-generated context: only the types listed below, and the types reachable from them,
    // get serialization metadata, so serializing any other root type through this context fails at
    // run time. Adding a new record or list means adding its attribute here. The options here are
    // fixed when the code is generated; they give camelCase property names, indented output and
    // enums written as names rather than numbers. Renaming an enum member therefore changes the
    // stored JSON and breaks reading of data written earlier.
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true, UseStringEnumConverter = true)]
    [JsonSerializable(typeof(Contact))]
    [JsonSerializable(typeof(List<Contact>))]
    [JsonSerializable(typeof(Tag))]
    [JsonSerializable(typeof(List<Tag>))]
    [JsonSerializable(typeof(ChatThread))]
    [JsonSerializable(typeof(List<ChatThread>))]
    [JsonSerializable(typeof(ContactEmail))]
    [JsonSerializable(typeof(List<ContactEmail>))]
    [JsonSerializable(typeof(List<Guid>))]
    [JsonSerializable(typeof(Space))]
    [JsonSerializable(typeof(List<Space>))]
    [JsonSerializable(typeof(Connection))]
    [JsonSerializable(typeof(List<Connection>))]
    public sealed partial class TrenchcoatJsonContext : JsonSerializerContext
    {
    }
}
