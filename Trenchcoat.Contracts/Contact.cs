using System.Text.Json.Serialization;

namespace Trenchcoat.Contracts;

public sealed record Contact
{
    /// <summary>
    /// Not required: an import reads an absent id as Guid.Empty and mints a fresh one.
    /// </summary>
    public Guid Id { get; init; }

    public ContactKind Kind { get; init; }

    public string FirstName { get; init; } = string.Empty;
    public string LastName { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public string Organization { get; init; } = string.Empty;
    public string JobTitle { get; init; } = string.Empty;
    public string Website { get; init; } = string.Empty;

    public List<ContactEmail> Emails { get; init; } = [];
    public List<Guid> TagIds { get; init; } = [];
    public List<Guid> ThreadIds { get; init; } = [];

    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// The name, else the organization, else the first email address: a contact always has one
    /// of the three.
    /// </summary>
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            var name = $"{FirstName} {LastName}".Trim();
            if (name.Length > 0) return name;
            if (Organization.Length > 0) return Organization;
            return Emails.FirstOrDefault()?.Address ?? string.Empty;
        }
    }
}

public sealed record ContactEmail(string Label, string Address);
