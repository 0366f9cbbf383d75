/*
 * Drives the folder repository and the custom-category repository against a TestVault. Each folder
 * operation must keep three things in step: the directories under files/<category>, the folder
 * rows and the stored document paths. After each create, rename, move, copy or delete, document
 * calls such as favourites, copy, move and listing run, and they only succeed if the stored paths
 * point at the new locations. One test installs a database trigger so that the delete fails, then
 * checks the files survive. The category tests cover built-in and duplicate names, deleting only
 * when empty, and discovering extra top-level directories.
 */
using Microsoft.Data.Sqlite;
using Torrerio.Arsip.App.Services;

namespace Torrerio.Arsip.App.Tests;

[Collection(VaultCollection.Name)]
public sealed class FolderRepositoryTests
{
    [Fact]
    public void CreateFolderMakesItsDirectory()
    {
        using var v = new TestVault();
        // Surrounding spaces are trimmed, so the directory on disk is "Kuliah".
        var kuliah = v.Folders.CreateFolder(" Kuliah ", null, "Lainnya");
        var sem = v.Folders.CreateFolder("Semester 1", kuliah, "Lainnya");

        Assert.True(Directory.Exists(Path.Combine(v.Root, "files", "Lainnya", "Kuliah", "Semester 1")));
        Assert.Equal(kuliah, v.Folders.ListFolders("Lainnya").Single(f => f.Id == sem).ParentId);
        // A path separator in the name is rejected, as is a whitespace-only name on the next line.
        Assert.Throws<ArgumentException>(() => v.Folders.CreateFolder("a/b", null, "Lainnya"));
        Assert.Throws<ArgumentException>(() => v.Folders.CreateFolder("  ", null, "Lainnya"));
        // A name of dots only stays inside the category folder.
        var dots = v.Folders.CreateFolder("..", null, "Lainnya");
        // A dots-only name is stored on disk under the directory "folder", so it cannot point at
        // the category's parent.
        Assert.Equal(Path.Combine(v.Root, "files", "Lainnya", "folder"), v.Folders.GetFolderFilesDirectory("Lainnya", dots));
    }

    [Fact]
    public void RenamedFolderKeepsItsFilesUsable()
    {
        using var v = new TestVault();
        v.Source("Kuliah/a.txt");
        v.Source("Kuliah/Sem1/c.txt");
        v.Source("Kuliah2/b.txt");
        v.Docs.ImportDirectory(Path.Combine(v.Outside, "Kuliah"), "Lainnya", null);
        v.Docs.ImportDirectory(Path.Combine(v.Outside, "Kuliah2"), "Lainnya", null);
        // Every file in the category, a, b and c, becomes a favourite, so the stored paths of all
        // three are checked after the rename.
        foreach (var f in Directory.GetFiles(Path.Combine(v.Root, "files", "Lainnya"), "*", SearchOption.AllDirectories))
            v.Docs.TryAddFavorite(f);
        var kuliah = v.FolderId("Lainnya", "Kuliah");

        v.Folders.RenameFolder(kuliah, "Lainnya", "Kampus");

        // The whole subtree moves with the renamed directory.
        Assert.True(File.Exists(Path.Combine(v.Root, "files", "Lainnya", "Kampus", "Sem1", "c.txt")));
        // The sibling "Kuliah2" shares the old name as a prefix and must stay as it was.
        Assert.Equal(["a.txt", "b.txt", "c.txt"], v.Favorites());
        // Copying out of Sem1 works only if c.txt's stored path was rewritten under Kampus. The
        // kuliah id still names the renamed folder.
        v.Docs.CopyDocumentToFolder(v.PathIn("Lainnya", v.FolderId("Lainnya", "Sem1"), "c.txt"), "Lainnya", kuliah);
        // Names lists only the folder's own directory, so Sem1's c.txt counts just as the new
        // copy.
        Assert.Equal(["a.txt", "c.txt"], v.Names("Lainnya", kuliah));
        // Renaming onto "kuliah2" clashes with the sibling "Kuliah2" even though the case differs.
        Assert.Throws<InvalidOperationException>(() => v.Folders.RenameFolder(kuliah, "Lainnya", "kuliah2"));
    }

    [Fact]
    public void MovedFolderKeepsItsFilesUsable()
    {
        using var v = new TestVault();
        var arsip = v.Folders.CreateFolder("Arsip", null, "Lainnya");
        var kuliah = v.Folders.CreateFolder("Kuliah", null, "Lainnya");
        var sem = v.Folders.CreateFolder("Sem1", kuliah, "Lainnya");
        v.Docs.ImportFiles([v.Source("a.txt")], "Lainnya", sem);
        v.Docs.TryAddFavorite(v.PathIn("Lainnya", sem, "a.txt"));

        // Moving Kuliah carries Sem1 and its file under Arsip.
        v.Folders.MoveFolder(kuliah, "Lainnya", arsip);

        Assert.True(File.Exists(Path.Combine(v.Root, "files", "Lainnya", "Arsip", "Kuliah", "Sem1", "a.txt")));
        Assert.Equal(["a.txt"], v.Favorites());
        // The file moves from its new nested path to the category top.
        v.Docs.MoveDocumentToFolder(v.PathIn("Lainnya", sem, "a.txt"), "Lainnya", null);
        Assert.Equal(["a.txt"], v.Names("Lainnya", null));
        // A folder cannot move into one of its own descendants.
        Assert.Throws<InvalidOperationException>(() => v.Folders.MoveFolder(arsip, "Lainnya", sem));
        var other = v.Folders.CreateFolder("Kuliah", null, "Lainnya");
        // A second Kuliah cannot move where a Kuliah already exists.
        Assert.Throws<InvalidOperationException>(() => v.Folders.MoveFolder(other, "Lainnya", arsip));
    }

    [Fact]
    public void CopyFolderCopiesTreeAndReportsRenamedFiles()
    {
        using var v = new TestVault();
        var kuliah = v.Folders.CreateFolder("Kuliah", null, "Lainnya");
        var sem = v.Folders.CreateFolder("Sem1", kuliah, "Lainnya");
        v.Docs.ImportFiles([v.Source("a.txt")], "Lainnya", kuliah);
        v.Docs.ImportFiles([v.Source("c.txt")], "Lainnya", sem);
        // A stray file already on disk where the copy goes.
        var stray = Path.Combine(v.Root, "files", "Lainnya", "Kuliah (1)");
        Directory.CreateDirectory(stray);
        File.WriteAllText(Path.Combine(stray, "a.txt"), "lama");

        // The copy's name "Kuliah" clashes, so it becomes "Kuliah (1)" and lands in the stray
        // directory. The result reports two files copied, one renamed, and that file's new name "a
        // (1).txt".
        Assert.Equal((2, 1, "a (1).txt"), v.Folders.CopyFolderTo(kuliah, "Lainnya", null));

        var copy = v.FolderId("Lainnya", "Kuliah (1)");
        var semCopy = v.Folders.ListFolders("Lainnya").Single(f => f.ParentId == copy).Id;
        // The stray a.txt keeps its content and name, and the copied one is renamed beside it.
        Assert.Equal(["a (1).txt", "a.txt"], v.Names("Lainnya", copy));
        Assert.Equal(["c.txt"], v.Names("Lainnya", semCopy));
        // Four documents result, two originals and two copies. The stray file was never
        // registered, so it does not count.
        Assert.Equal(4, v.Docs.CountInCategory("Lainnya"));
        // A folder cannot be copied into its own subfolder.
        Assert.Throws<InvalidOperationException>(() => v.Folders.CopyFolderTo(kuliah, "Lainnya", sem));
    }

    [Fact]
    public void DeleteFolderRemovesTreeWithFiles()
    {
        using var v = new TestVault();
        var kuliah = v.Folders.CreateFolder("Kuliah", null, "Lainnya");
        var sem = v.Folders.CreateFolder("Sem1", kuliah, "Lainnya");
        v.Docs.ImportFiles([v.Source("a.txt")], "Lainnya", sem);
        var dir = v.Folders.GetFolderFilesDirectory("Lainnya", kuliah);

        Assert.True(v.Folders.TryDeleteFolder(kuliah, "Lainnya", out var error));
        Assert.Null(error);
        // The directory, the folder rows and the document rows of the whole subtree are all gone.
        Assert.False(Directory.Exists(dir));
        Assert.Empty(v.Folders.ListFolders("Lainnya"));
        Assert.Equal(0, v.Docs.CountInCategory("Lainnya"));
        // A second delete of the same id fails with a message instead of throwing.
        Assert.False(v.Folders.TryDeleteFolder(kuliah, "Lainnya", out error));
        Assert.Equal("Folder tidak ditemukan.", error);
    }

    [Fact]
    public void FailedFolderDeleteKeepsItsFiles()
    {
        using var v = new TestVault();
        var kuliah = v.Folders.CreateFolder("Kuliah", null, "Lainnya");
        v.Docs.ImportFiles([v.Source("a.txt")], "Lainnya", kuliah);
        using (var conn = new SqliteConnection(AppDatabase.GetConnectionString(v.Root)))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The trigger aborts every delete from folders, forcing the database step of
            // TryDeleteFolder to fail.
            cmd.CommandText = "CREATE TRIGGER tahan BEFORE DELETE ON folders BEGIN SELECT RAISE(ABORT, 'ditahan'); END;";
            cmd.ExecuteNonQuery();
        }

        // The SQLite error message is returned through error rather than thrown.
        Assert.False(v.Folders.TryDeleteFolder(kuliah, "Lainnya", out var error));
        Assert.Contains("ditahan", error);
        // The file on disk and its document row both remain after the failed delete.
        Assert.Equal(["a.txt"], v.Names("Lainnya", kuliah));
        Assert.Equal(1, v.Docs.CountInCategory("Lainnya"));
    }
}

[Collection(VaultCollection.Name)]
public sealed class CustomCategoryTests
{
    [Fact]
    public void AddThenDeleteOnlyWhenEmpty()
    {
        using var v = new TestVault();
        var pajak = v.Cats.Add("Perpajakan");
        // Adding a category also creates its directory under files.
        Assert.True(Directory.Exists(Path.Combine(v.Root, "files", "Perpajakan")));
        Assert.Equal(["Perpajakan"], v.Cats.ListAllWithFolderOnDisk().Select(c => c.DisplayName));
        // A built-in category name throws ArgumentException, while a repeated custom name throws
        // InvalidOperationException.
        Assert.Throws<ArgumentException>(() => v.Cats.Add("PDF"));
        Assert.Throws<InvalidOperationException>(() => v.Cats.Add("Perpajakan"));

        v.Docs.ImportFiles([v.Source("spt.pdf")], pajak, null);
        var folder = v.Folders.CreateFolder("2024", null, pajak);
        // Deletion is refused while the category holds a document, and still refused below while
        // it holds only a folder.
        Assert.Throws<InvalidOperationException>(() => v.Cats.DeleteIfEmpty(pajak));
        v.Docs.Delete(v.PathIn(pajak, null, "spt.pdf"));
        Assert.Throws<InvalidOperationException>(() => v.Cats.DeleteIfEmpty(pajak));
        v.Folders.TryDeleteFolder(folder, pajak, out _);
        v.Cats.DeleteIfEmpty(pajak);
        Assert.Empty(v.Cats.ListAll());
    }

    [Fact]
    public void SyncFromDiskAddsExtraTopFolders()
    {
        using var v = new TestVault();
        Directory.CreateDirectory(Path.Combine(v.Root, "files", "Keuangan"));
        // Word is a built-in category directory, so the sync is expected to leave it out.
        Directory.CreateDirectory(Path.Combine(v.Root, "files", "Word"));

        v.Cats.SyncCustomCategoriesFromDiskExtraFolders();
        // Running the sync twice must not add Keuangan a second time.
        v.Cats.SyncCustomCategoriesFromDiskExtraFolders();

        Assert.Equal(["Keuangan"], v.Cats.ListAll().Select(c => c.DisplayName));
    }
}
