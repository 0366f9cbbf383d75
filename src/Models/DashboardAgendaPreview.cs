namespace Torrerio.Arsip.App.Models;

/// <summary>Baris ringkasan agenda di dashboard (tanpa deskripsi penuh).</summary>
public sealed class DashboardAgendaPreview
{
    public required string Judul { get; init; }
    public required string WaktuTampil { get; init; }
}
