/*
 * One record whose required properties must all be set when it is created, and whose init-only
 * properties cannot be changed afterwards.
 */
namespace Torrerio.Arsip.App.Models;

public sealed class TugasItem
{
    public required string Id { get; init; }
    public required string Judul { get; init; }
    public string? Deskripsi { get; init; }
    public required string Jenis { get; init; }
    /// <summary>0–100</summary>
    public int Progres { get; init; }
    public DateTime? WaktuUtc { get; init; }
    public required string WaktuTampil { get; init; }
    public required string Diperbarui { get; init; }
}
