/*
 * One dashboard search hit, marked as a folder or a file, with its display text, category id and
 * full path.
 */
namespace Torrerio.Arsip.App.Models;

/// <summary>Hasil pencarian dashboard — dokumen atau folder virtual.</summary>
public sealed class DashboardSearchResultItem
{
    public DashboardSearchHitKind Kind { get; init; }
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public required string CategoryId { get; init; }
    public required string FullPath { get; init; }
}

public enum DashboardSearchHitKind
{
    Folder,
    File
}
