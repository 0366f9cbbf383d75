using System.IO;

namespace Torrerio.Arsip.App.Models;

public sealed class DokumenItem
{
    public required string Id { get; init; }
    public required string Nama { get; init; }
    public required string TipeFile { get; init; }
    public required string LokasiFolder { get; init; }
    public required string Diperbarui { get; init; }
    public required string Ukuran { get; init; }

    /// <summary>Ukuran file dalam byte untuk pengurutan kolom Lihat detail.</summary>
    public long UkuranSortBytes { get; init; }

    /// <summary>Tanggal/waktu terakhir berkas diperbarui (ticks UTC) untuk pengurutan kolom.</summary>
    public long DiperbaruiSortUtcTicks { get; init; }

    /// <summary>True untuk baris folder virtual di daftar Pustaka Dokumen.</summary>
    public bool IsFolder { get; init; }

    /// <summary>Nama seperti ditampilkan: tanpa ekstensi bila pengaturan "Ekstensi" dimatikan.</summary>
    public string TampilNama =>
        IsFolder || App.Settings.ShowFileExtensions || Path.GetFileNameWithoutExtension(Nama).Length == 0
            ? Nama
            : Path.GetFileNameWithoutExtension(Nama);

    public string JenisTampil => TipeFile;
    public string UkuranTampil => Ukuran;
    public string TanggalDiubahTampil => Diperbarui;
    public string KategoriTampil => LokasiFolder;
}
