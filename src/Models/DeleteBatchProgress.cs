/*
 * Carries one progress step: current count, total and an optional detail name.
 */
namespace Torrerio.Arsip.App.Models;

public sealed class DeleteBatchProgress
{
    public int Current { get; init; }
    public int Total { get; init; }
    public string? DetailName { get; init; }
}
