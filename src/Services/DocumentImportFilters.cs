namespace Torrerio.Arsip.App.Services;

public static class DocumentImportFilters
{
    public static string GetDialogFilter(string category)
    {
        // Every category offers the same open-dialog filter, so the category argument has no
        // effect.
        return "Semua file|*.*";
    }

    public static IReadOnlyList<(string Label, string Extension)> GetNewFileMenuEntries(string category)
    {
        // Favourites is a view over starred documents, not a storage category, so new files cannot
        // be created there.
        if (DocumentCategoryKeys.IsFavoritesCategory(category))
            return Array.Empty<(string Label, string Extension)>();

        // Kategori built-in dan kustom berbagi daftar template: pembuatan file baru dibatasi jenis umum
        // (teks/Markdown/PNG/RTF/CSV), bukan pilihan extension per kategori.
        return
        [
            ("Dokumen teks", ".txt"),
            ("Dokumen RTF", ".rtf"),
            ("Lembar CSV", ".csv"),
            ("Markdown", ".md"),
            ("Gambar PNG", ".png"),
        ];
    }

    public static bool IsAllowed(string category, string filePath)
    {
        // Semua kategori (bawaan & kustom) mengizinkan unggah sembarang extension.
        return true;
    }
}
