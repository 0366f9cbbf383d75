/*
 * Progress snapshot for a disk sync, with init-only properties and Phase naming the current stage
 * from preparing through registering.
 */
namespace Torrerio.Arsip.App.Models;

public sealed class SyncDiskProgress
{
    public SyncDiskPhase Phase { get; init; }
    public int TotalFiles { get; init; }
    public int CurrentIndex { get; init; }
    public int RegisteredSoFar { get; init; }
    public int SkippedSoFar { get; init; }
    public string? CurrentPath { get; init; }
}

public enum SyncDiskPhase
{
    Preparing,
    MappingFolders,
    Counting,
    Registering
}
