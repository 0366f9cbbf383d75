namespace Torrerio.Arsip.App.Models;

/// <summary>
/// Hasil operasi arsip (impor/pindah/salin) — jika terjadi benturan nama, file disimpan dengan nama
/// unik; UI dapat menampilkan pesan melalui properti ini.
/// </summary>
public readonly record struct DocumentFolderOperationResult(
    bool WasRenamedDueToConflict,
    string FinalFileName,
    string IntendedFileName);
