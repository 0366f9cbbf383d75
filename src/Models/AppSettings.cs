namespace Torrerio.Arsip.App.Models;

public sealed class AppSettings
{
    /// <summary>
    /// Checked together with VaultRootPath; an empty path means no vault is set.
    /// </summary>
    public bool VaultConfigured { get; set; }
    public string VaultRootPath { get; set; } = "";
    /// <summary>Kode bahasa UI, bawaan "id".</summary>
    public string UiLanguage { get; set; } = "id";
    /// <summary>Hash kata sandi. Null = belum diset.</summary>
    public string? PasswordHash { get; set; }

    /// <summary>Nama pengguna. Default <c>admin</c>.</summary>
    public string Username { get; set; } = "admin";

    /// <summary>True setelah produk diaktifkan (tersimpan di pengaturan).</summary>
    public bool IsActivated { get; set; }

    /// <summary>Informasi waktu aktivasi.</summary>
    public string? ActivatedAtUtc { get; set; }

    /// <summary>Tampilan daftar di Pustaka Dokumen, disimpan sebagai nama enum (bawaan "Details").</summary>
    public string DokumenListViewMode { get; set; } = "Details";

    /// <summary>Daftar / grid Pustaka: tampilkan nama berekstensi (mis. berkas.pdf).</summary>
    public bool ShowFileExtensions { get; set; } = true;
}
