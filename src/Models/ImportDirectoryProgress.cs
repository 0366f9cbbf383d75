namespace Torrerio.Arsip.App.Models;

/// <summary>
/// Progress while importing a folder tree (counting phase and per-file copy phase).
/// </summary>
public sealed class ImportDirectoryProgress
{
    public ImportDirectoryPhase Phase { get; init; }
    /// <summary>Files discovered while scanning (counting phase).</summary>
    public int CountingFilesFound { get; init; }
    /// <summary>
    /// One-based or zero-based is set by the producer; pair it with TotalFiles for the copy-phase
    /// position.
    /// </summary>
    public int CurrentIndex { get; init; }
    public int TotalFiles { get; init; }
    public string? CurrentRelativePath { get; init; }
    /// <summary>
    /// ImportedSoFar plus SkippedSoFar counts files finished so far, never more than TotalFiles.
    /// </summary>
    public int ImportedSoFar { get; init; }
    public int SkippedSoFar { get; init; }
    /// <summary>Bytes written so far for the file currently being copied.</summary>
    public long CurrentFileBytesRead { get; init; }
    /// <summary>Total bytes for the current file.</summary>
    public long CurrentFileBytesTotal { get; init; }
}

public enum ImportDirectoryPhase
{
    Scanning,
    Counting,
    Importing
}
