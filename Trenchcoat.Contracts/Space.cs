/*
 * Immutable space record; Id must be set when created, other properties have defaults.
 */
namespace Trenchcoat.Contracts;

public sealed record Space
{
    public required Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// A fresh SpacePolicy is created per Space unless one is supplied.
    /// </summary>
    public SpacePolicy Policy { get; init; } = new();
}
