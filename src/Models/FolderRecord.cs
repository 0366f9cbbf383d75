/*
 * A named folder linked to its parent's Id, or null when it has none.
 */
namespace Torrerio.Arsip.App.Models;

public sealed class FolderRecord
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string? ParentId { get; init; }
}
