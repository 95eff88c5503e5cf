/*
 * Immutable tag record with required Id; Name defaults to empty.
 */
namespace Trenchcoat.Contracts;

public sealed record Tag
{
    public required Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;
}
