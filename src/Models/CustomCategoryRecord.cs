/*
 * Pairs a custom category's identifier with the name shown for it.
 */
namespace Torrerio.Arsip.App.Models;

public sealed class CustomCategoryRecord
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
}
