/*
 * Exercises the document repository against a fresh encrypted vault per test: each test builds a
 * TestVault, writes source files outside the vault, and pushes them in through import, move, copy,
 * rename, delete, favourite, sync and search calls. It then checks both sides. File names are read
 * straight from the folder directories on disk, while folder ids, counts and favourites come back
 * from the repositories. A mismatch between the two shows that a stored path or row was not kept
 * in step with the file system.
 */
using System.Collections.ObjectModel;
using Microsoft.Data.Sqlite;
using Torrerio.Arsip.App.Models;
using Torrerio.Arsip.App.Services;

namespace Torrerio.Arsip.App.Tests;

/// <summary>
/// Joining the Vault collection keeps these tests from running alongside the others that set the
/// static AppDatabase.VaultDatabasePassword, which every TestVault constructor overwrites.
/// </summary>
[Collection(VaultCollection.Name)]
public sealed class DocumentRepositoryTests
{
    [Fact]
    public void ImportFilesAndFolderTreeThenListFolder()
    {
        using var v = new TestVault();
        // A null parent makes a top-level folder in the PDF category. The returned id is what
        // later import and listing calls take.
        var kuliah = v.Folders.CreateFolder("Kuliah", null, "PDF");
        v.Docs.ImportFiles([v.Source("a.pdf")], "PDF", kuliah);
        // Importing the same source into the same folder again never overwrites. The second copy
        // gets " (1)" before the extension. Names sorts ordinally, so "a (1).pdf" precedes "a.pdf"
        // because a space sorts before a dot.
        v.Docs.ImportFiles([v.Source("a.pdf")], "PDF", kuliah);
        Assert.Equal(["a (1).pdf", "a.pdf"], v.Names("PDF", kuliah));

        v.Source("Skripsi/bab1.pdf");
        v.Source("Skripsi/Lampiran/data.pdf");
        var tree = Path.Combine(v.Outside, "Skripsi");
        // Both files in the tree are imported, including the one in the nested Lampiran directory.
        Assert.Equal((2, 0), v.Docs.ImportDirectory(tree, "PDF", kuliah));
        // Each source directory becomes a folder named after it, the tree root as well as its
        // subdirectory.
        var skripsi = v.FolderId("PDF", "Skripsi");
        var lampiran = v.FolderId("PDF", "Lampiran");
        // The tree root hangs under the chosen target folder, so the source nesting is kept below
        // kuliah.
        Assert.Equal(kuliah, v.Folders.ListFolders("PDF").Single(f => f.Id == skripsi).ParentId);
        // The stored full path maps back to the deepest folder it was imported into.
        Assert.Equal(lampiran, v.Docs.TryGetFolderIdForDocument(v.PathIn("PDF", lampiran, "data.pdf")));
        Assert.Equal(["bab1.pdf"], v.Names("PDF", skripsi));

        // Importing the same tree again reuses its folders.
        v.Docs.ImportDirectory(tree, "PDF", kuliah);
        // The count stays at three (Kuliah, Skripsi, Lampiran) because folders are matched by
        // name. The files still get " (1)" copies, giving six documents: two a.pdf plus two per
        // tree import.
        Assert.Equal(3, v.Folders.CountInCategory("PDF"));
        Assert.Equal(["bab1 (1).pdf", "bab1.pdf"], v.Names("PDF", skripsi));
        Assert.Equal(6, v.Docs.CountInCategory("PDF"));

        // The favourites pseudo-category is refused as an import target.
        Assert.Throws<InvalidOperationException>(() =>
            v.Docs.ImportFiles([v.Source("b.pdf")], DocumentCategoryKeys.FavoritesCategoryId, null));
    }

    [Fact]
    public void CancelledImportLeavesNoPartFile()
    {
        using var v = new TestVault();
        // The file is large enough for the copy to report read progress before it finishes.
        var big = v.Source("besar.bin", new string('x', 1_000_000));
        using var cts = new CancellationTokenSource();

        // The first progress report cancels the token, so the copy stops part way and the call
        // throws. SyncProgress makes that report run at once on the calling thread.
        Assert.Throws<OperationCanceledException>(() => v.Docs.ImportFile(
            big, "Lainnya", null, cts.Token, fileBytesReadProgress: new SyncProgress<long>(_ => cts.Cancel())));
        // Names lists every file in the category's top directory, so an empty result shows no
        // partial file was left behind.
        Assert.Empty(v.Names("Lainnya", null));
    }

    [Fact]
    public void MoveFileToFolder()
    {
        using var v = new TestVault();
        var arsip = v.Folders.CreateFolder("Arsip", null, "Lainnya");
        v.Docs.ImportFiles([v.Source("a.txt")], "Lainnya", null);
        var a = v.PathIn("Lainnya", null, "a.txt");

        // The target folder is empty, so the move needs no rename.
        Assert.False(v.Docs.MoveDocumentToFolder(a, "Lainnya", arsip).WasRenamedDueToConflict);
        var moved = v.PathIn("Lainnya", arsip, "a.txt");
        Assert.True(File.Exists(moved));
        Assert.False(File.Exists(a));
        Assert.Equal(arsip, v.Docs.TryGetFolderIdForDocument(moved));

        // A move never overwrites: a clash throws and the file stays where it was.
        v.Docs.ImportFiles([v.Source("a.txt")], "Lainnya", null);
        // A second a.txt now sits at the top level, and moving it onto the a.txt already in arsip
        // throws instead of renaming or replacing it.
        Assert.Throws<IOException>(() => v.Docs.MoveDocumentToFolder(a, "Lainnya", arsip));
        Assert.True(File.Exists(a));
        // An unknown folder id is rejected with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => v.Docs.MoveDocumentToFolder(a, "Lainnya", "tidak-ada"));
    }

    [Fact]
    public void CopyIntoSameFolderReportsNewName()
    {
        using var v = new TestVault();
        var arsip = v.Folders.CreateFolder("Arsip", null, "Lainnya");
        v.Docs.ImportFiles([v.Source("a.txt", "halo")], "Lainnya", null);
        var a = v.PathIn("Lainnya", null, "a.txt");

        // Assert.Equal compares the result by value. A copy into its own folder clashes with
        // itself, so it is flagged as renamed to "a (1).txt", next to the source name "a.txt".
        Assert.Equal(new DocumentFolderOperationResult(true, "a (1).txt", "a.txt"),
            v.Docs.CopyDocumentToFolder(a, "Lainnya", null));
        // The copy carries the source content, not just the name.
        Assert.Equal("halo", File.ReadAllText(v.PathIn("Lainnya", null, "a (1).txt")));
        // Nothing clashes in arsip, so the name is kept and no rename is reported.
        Assert.Equal(new DocumentFolderOperationResult(false, "a.txt", "a.txt"),
            v.Docs.CopyDocumentToFolder(a, "Lainnya", arsip));
        Assert.Equal(arsip, v.Docs.TryGetFolderIdForDocument(v.PathIn("Lainnya", arsip, "a.txt")));
        // Three documents result: the original, the same-folder copy and the copy in arsip.
        Assert.Equal(3, v.Docs.CountInCategory("Lainnya"));
    }

    [Fact]
    public void RenameFileKeepsExtensionAndAvoidsClash()
    {
        using var v = new TestVault();
        v.Docs.ImportFiles([v.Source("a.txt"), v.Source("b.txt")], "Lainnya", null);
        // A new name given without an extension keeps ".txt". A name that already ends in ".txt"
        // does not get a second one. Because b is renamed second, it is the one that clashes and
        // becomes "laporan (1).txt".
        v.Docs.RenameDocument(v.PathIn("Lainnya", null, "a.txt"), "Lainnya", "laporan");
        v.Docs.RenameDocument(v.PathIn("Lainnya", null, "b.txt"), "Lainnya", "laporan.txt");

        Assert.Equal(["laporan (1).txt", "laporan.txt"], v.Names("Lainnya", null));
        // The category record follows each file through the rename.
        foreach (var name in v.Names("Lainnya", null))
            Assert.Equal("Lainnya", v.Docs.TryGetCategoryForDocument(v.PathIn("Lainnya", null, name)));
        // A whitespace-only name throws ArgumentException.
        Assert.Throws<ArgumentException>(() =>
            v.Docs.RenameDocument(v.PathIn("Lainnya", null, "laporan.txt"), "Lainnya", " "));
    }

    [Fact]
    public void DeleteByPathAndByFavouriteId()
    {
        using var v = new TestVault();
        v.Docs.ImportFiles([v.Source("a.txt"), v.Source("b.txt")], "Lainnya", null);
        var a = v.PathIn("Lainnya", null, "a.txt");
        var b = v.PathIn("Lainnya", null, "b.txt");
        v.Docs.TryAddFavorite(a);
        v.Docs.TryAddFavorite(b);

        v.Docs.Delete(a);
        Assert.False(File.Exists(a));
        var favourites = new ObservableCollection<DokumenItem>();
        v.Docs.LoadFavoritesInto(favourites);
        // The favourites view hands on the database id, not the path.
        v.Docs.Delete(Assert.Single(favourites).Id);
        Assert.False(File.Exists(b));
        Assert.Equal(0, v.Docs.CountInCategory("Lainnya"));
        // Both the document rows and the favourite rows are gone.
        Assert.Equal(0, v.Docs.CountFavorites());
    }

    [Fact]
    public void DeleteManyReportsEachFileAndStopsWhenCancelled()
    {
        using var v = new TestVault();
        v.Docs.ImportFiles([v.Source("a.txt"), v.Source("b.txt"), v.Source("c.txt")], "Lainnya", null);
        var reports = new List<DeleteBatchProgress>();
        // Only two of the three files are in the batch, so c.txt must survive.
        v.Docs.DeleteMany(
            [v.PathIn("Lainnya", null, "a.txt"), v.PathIn("Lainnya", null, "b.txt")],
            new SyncProgress<DeleteBatchProgress>(reports.Add));
        // Each report carries a 1-based position, the batch size and the file name, in batch
        // order.
        Assert.Equal(["1/2 a.txt", "2/2 b.txt"], reports.Select(p => $"{p.Current}/{p.Total} {p.DetailName}"));
        Assert.Equal(["c.txt"], v.Names("Lainnya", null));

        // A token that is already cancelled throws before anything is deleted, so c.txt remains.
        Assert.Throws<OperationCanceledException>(() =>
            v.Docs.DeleteMany([v.PathIn("Lainnya", null, "c.txt")], null, new CancellationToken(true)));
        Assert.True(File.Exists(v.PathIn("Lainnya", null, "c.txt")));
    }

    /// <summary>
    /// Report calls the callback directly on the calling thread, so every report has run before the
    /// repository call returns and the test can read the list straight away. Progress&lt;T&gt;
    /// would post through a captured context instead.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    [Fact]
    public void FavouritesAddListRemove()
    {
        using var v = new TestVault();
        v.Docs.ImportFiles([v.Source("a.txt")], "Lainnya", null);
        var a = v.PathIn("Lainnya", null, "a.txt");

        Assert.True(v.Docs.TryAddFavorite(a));
        // Adding the same file twice returns false the second time.
        Assert.False(v.Docs.TryAddFavorite(a));
        // A file outside the vault cannot be a favourite.
        Assert.False(v.Docs.TryAddFavorite(v.Source("luar.txt")));
        Assert.Equal(["a.txt"], v.Favorites());
        // RemoveFavorite returns true when a favourite existed.
        Assert.True(v.Docs.RemoveFavorite(a));
        Assert.Empty(v.Favorites());
    }

    [Fact]
    public void SyncRegistersFilesPutOnDisk()
    {
        using var v = new TestVault();
        var pdf = Path.Combine(v.Root, "files", "PDF");
        Directory.CreateDirectory(Path.Combine(pdf, "Scan"));
        // These files are written straight to disk, bypassing the repository, so the database has
        // no rows for them yet.
        File.WriteAllText(Path.Combine(pdf, "y.pdf"), "");
        File.WriteAllText(Path.Combine(pdf, "Scan", "x.pdf"), "");

        // The first sync registers both files. The second registers none and reports the two as
        // already known. The Scan subdirectory becomes a folder holding x.pdf.
        Assert.Equal((2, 0), v.Docs.RegisterOrphanFilesOnDisk("PDF"));
        Assert.Equal(v.FolderId("PDF", "Scan"), v.Docs.TryGetFolderIdForDocument(Path.Combine(pdf, "Scan", "x.pdf")));
        Assert.Equal((0, 2), v.Docs.RegisterOrphanFilesOnDisk("PDF"));
        // The repeated sync reuses the Scan folder rather than adding a second one.
        Assert.Equal(1, v.Folders.CountInCategory("PDF"));
    }

    [Fact]
    public void NewEmptyDocumentGetsUniqueName()
    {
        using var v = new TestVault();
        // CreateNewEmptyDocument returns a value that GetStoredFullPath resolves to the file's
        // full path on disk.
        var first = v.Docs.GetStoredFullPath(v.Docs.CreateNewEmptyDocument("Lainnya", null, ".rtf"))!;
        var second = v.Docs.GetStoredFullPath(v.Docs.CreateNewEmptyDocument("Lainnya", null, ".rtf"))!;

        // The fixed default name gets " (1)" once it is taken.
        Assert.Equal("Dokumen baru.rtf", Path.GetFileName(first));
        Assert.Equal("Dokumen baru (1).rtf", Path.GetFileName(second));
        // An .rtf file is written with an RTF header, so it opens as a real document rather than
        // an empty file.
        Assert.StartsWith("{\\rtf1", File.ReadAllText(first));
        Assert.Throws<InvalidOperationException>(() =>
            v.Docs.CreateNewEmptyDocument(DocumentCategoryKeys.FavoritesCategoryId, null, ".txt"));
    }

    [Fact]
    public void VaultSearchFindsFoldersAndFilesAcrossCategories()
    {
        using var v = new TestVault();
        // Add returns the category id, which the other repositories take as the category key.
        var pajak = v.Cats.Add("Perpajakan");
        v.Source("Kuliah/Semester1/tugas kuliah.pdf");
        v.Docs.ImportDirectory(Path.Combine(v.Outside, "Kuliah"), "PDF", null);
        v.Docs.ImportFiles([v.Source("kuliah pajak.txt")], pajak, null);
        // The categories as the dashboard page lists them.
        var categories = new List<string> { "Excel", "PDF", "Word", "Gambar", "Audio", "Video", "Lainnya" };
        categories.AddRange(v.Cats.ListAllWithFolderOnDisk().Select(c => c.Id));
        List<DashboardSearchResultItem> folders = [], files = [];

        // The term is upper case while the stored names are not, so a match here shows the search
        // ignores case.
        v.Docs.SearchVaultForDashboard("KULIAH", categories, folders, files);

        // Only Kuliah matches among the folders, because Semester1 does not contain the term.
        Assert.Equal(["Kuliah"], folders.Select(f => f.Title));
        // Files are found in both a built-in and a custom category. The subtitle is the category,
        // shown by its display name, then the folder path joined with " › ". A top-level file
        // shows the category alone.
        Assert.Equal(
            [("kuliah pajak.txt", "Perpajakan"), ("tugas kuliah.pdf", "PDF › Kuliah › Semester1")],
            files.Select(f => (f.Title, f.Subtitle)));
    }

    [Fact]
    public void DashboardCountsLeaveOutCustomCategoryWithoutFolder()
    {
        using var v = new TestVault();
        var pajak = v.Cats.Add("Perpajakan");
        var kuliah = v.Folders.CreateFolder("Kuliah", null, "PDF");
        v.Folders.CreateFolder("2024", null, pajak);
        v.Docs.ImportFiles([v.Source("a.pdf"), v.Source("b.pdf")], "PDF", kuliah);
        v.Docs.ImportFiles([v.Source("spt.pdf")], pajak, null);

        // The three values are taken with the Perpajakan directory present, when its document and
        // folder count.
        Assert.Equal((3, 2, 2), v.Docs.GetDashboardSummaryCounts());
        Assert.Equal(1, v.Cats.CountRegisteredWithFolderOnDisk());
        // Only the directory on disk is removed. The database rows stay, yet every count drops by
        // one, so the counts skip categories whose directory is missing.
        Directory.Delete(Path.Combine(v.Root, "files", "Perpajakan"), true);
        Assert.Equal((2, 1, 1), v.Docs.GetDashboardSummaryCounts());
        Assert.Equal(0, v.Cats.CountRegisteredWithFolderOnDisk());
    }

    [Fact]
    public void VaultDbIsEncryptedAndRefusesWrongKey()
    {
        using var v = new TestVault();
        v.Docs.ImportFiles([v.Source("a.txt")], "Lainnya", null);
        var head = new byte[16];
        // FileShare.ReadWrite lets the raw read open the file while pooled connections from the
        // import may still hold it.
        using (var fs = File.Open(Path.Combine(v.Root, "vault.db"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            fs.ReadExactly(head);
        // A plain SQLite file starts with these 16 header bytes, so any other start shows the file
        // is encrypted.
        Assert.NotEqual("SQLite format 3\0"u8.ToArray(), head);

        // This changes the shared static password, which is why the class is in the serial
        // collection.
        AppDatabase.VaultDatabasePassword = "kunci-salah";
        using var conn = new SqliteConnection(AppDatabase.GetConnectionString(v.Root));
        // 26 is SQLite's SQLITE_NOTADB code, raised when the key cannot decrypt the file.
        Assert.Equal(26, Assert.Throws<SqliteException>(conn.Open).SqliteErrorCode);
    }
}
