/*
 * Keeps each category's folder tree as rows in the SQLite folders table, linked by parent_id, and
 * mirrors it as directories under the vault. Most methods load the category's folders through
 * ListFolders and walk that flat list in memory to find ancestors, depth or descendants, then
 * build directory paths with VaultStoragePaths. Create, rename and move write the row first and
 * then create or move the directory, rewriting stored document paths only when a directory move
 * succeeds. Deletion removes document and folder rows in one transaction before touching disk, and
 * copying recreates the tree top-down through CreateFolder and DocumentRepository.
 */
using Microsoft.Data.Sqlite;
using Torrerio.Arsip.App.Models;
using System.Data.Common;
using System.Globalization;
using System.IO;

namespace Torrerio.Arsip.App.Services;

public sealed class FolderRepository
{
    /// <summary>
    /// Vault root on disk; joined with a category's storage segment and a folder's relative path to
    /// give its directory, and with a document's stored relative path to give its file.
    /// </summary>
    private readonly string _vaultRoot;
    /// <summary>
    /// Built once from the vault root; every method opens and disposes its own connection with it.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// May be null; then the custom-category presence checks are skipped and null is passed on to
    /// VaultStoragePaths and DocumentRepository.
    /// </summary>
    private readonly DocumentCustomCategoryRepository? _customCategories;

    public FolderRepository(string vaultRoot, DocumentCustomCategoryRepository? customCategories = null)
    {
        _vaultRoot = vaultRoot;
        _connectionString = AppDatabase.GetConnectionString(vaultRoot);
        _customCategories = customCategories;
    }

    /// <summary>
    /// Returns the category's folders as a flat list sorted by name ignoring case; callers rebuild
    /// the hierarchy from ParentId. A custom category whose folder the custom-category repository
    /// reports absent gives an empty list without opening the database.
    /// </summary>
    public List<FolderRecord> ListFolders(string category)
    {
        if (_customCategories is not null &&
            DocumentCategoryKeys.IsCustomCategory(category) &&
            !_customCategories.IsFolderPresentForCategory(category))
        {
            return [];
        }

        var list = new List<FolderRecord>();
        using (var c = new SqliteConnection(_connectionString))
        {
            c.Open();
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = """
                    SELECT id, name, parent_id
                    FROM folders
                    WHERE category = $cat
                    ORDER BY name COLLATE NOCASE;
                    """;
                cmd.Parameters.AddWithValue("$cat", category);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // A NULL parent_id marks a top-level folder and becomes a null ParentId, the
                    // same value callers pass for "top level".
                    list.Add(new FolderRecord
                    {
                        Id = r.GetString(0),
                        Name = r.GetString(1),
                        ParentId = r.IsDBNull(2) ? null : r.GetString(2)
                    });
                }

                return list;
            }
        }
    }

    /// <summary>
    /// Subfolder <paramref name="parentId"/> dengan nama sama (tanpa membedakan huruf besar/kecil) di kategori yang sama;
    /// dibuat bila belum ada.
    /// </summary>
    public string GetOrCreateSubfolder(string category, string? parentId, string folderName)
    {
        // Trimming first means " Kuliah " finds an existing "kuliah" under the same parent instead
        // of making a second folder.
        var trimmed = folderName.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            throw new ArgumentException("Nama folder tidak boleh kosong.");
        }

        // The name becomes a directory name on disk, so any character invalid in a file name is
        // refused with an ArgumentException.
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            if (trimmed.Contains(invalid))
            {
                throw new ArgumentException($"Nama folder tidak boleh mengandung karakter: {invalid}");
            }
        }

        // A match needs the same parent (null for top level) and a name equal ignoring case; with
        // several matches the first in name order is returned.
        var existing = ListFolders(category).FirstOrDefault(f =>
            f.ParentId == parentId && string.Equals(f.Name, trimmed, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            return existing.Id;
        }

        return CreateFolder(trimmed, parentId, category);
    }

    /// <summary>Jumlah folder di kategori ini (untuk badge nav).</summary>
    public int CountInCategory(string category)
    {
        // Same custom-category check as ListFolders, so the badge count agrees with the listed
        // folders.
        if (_customCategories is not null &&
            DocumentCategoryKeys.IsCustomCategory(category) &&
            !_customCategories.IsFolderPresentForCategory(category))
        {
            return 0;
        }

        using var c = new SqliteConnection(_connectionString);
        c.Open();
        using var cmd = c.CreateCommand();
        // Counts folders at every depth in the category, not only top-level ones.
        cmd.CommandText = "SELECT COUNT(*) FROM folders WHERE category = $cat;";
        cmd.Parameters.AddWithValue("$cat", category);
        // SQLite returns COUNT(*) as a 64-bit integer, narrowed here to int.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Inserts a new row and creates its directory, returning the new id. It does not look for a
    /// same-named sibling; CopyFolderTo picks a unique name before calling it.
    /// </summary>
    public string CreateFolder(string name, string? parentId, string category)
    {
        var n = name.Trim();
        if (string.IsNullOrEmpty(n))
        {
            throw new ArgumentException("Nama folder tidak boleh kosong.");
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            if (n.Contains(invalid))
            {
                throw new ArgumentException($"Nama folder tidak boleh mengandung karakter: {invalid}");
            }
        }

        // The "N" format gives 32 hex digits without hyphens, used as the folder id and as part of
        // no path on its own.
        var id = Guid.NewGuid().ToString("N");
        // Stored as round-trip ISO 8601 text in UTC, formatted the same whatever the current
        // culture.
        var created = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        using (var c = new SqliteConnection(_connectionString))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = """
                INSERT INTO folders (id, name, parent_id, category, created_utc)
                VALUES ($id, $name, $parent, $cat, $c);
                """;
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$name", n);
            // A null parent is stored as SQL NULL so the IS NULL queries in RenameFolder treat it
            // as top level.
            cmd.Parameters.AddWithValue("$parent", parentId is null ? DBNull.Value : parentId);
            cmd.Parameters.AddWithValue("$cat", category);
            cmd.Parameters.AddWithValue("$c", created);
            cmd.ExecuteNonQuery();
            // Must follow the insert, because the directory path is built from a freshly loaded
            // folder list that has to contain the new row.
            EnsureFolderDirectoryExists(category, id);
            return id;
        }
    }

    /// <summary>
    /// Reloads the category's folders, builds the folder's path from its ancestors and creates the
    /// directory with any missing parents; an existing directory is left as it is.
    /// </summary>
    private void EnsureFolderDirectoryExists(string category, string folderId)
    {
        var all = ListFolders(category);
        var segment = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        var rel = VaultStoragePaths.BuildFolderRelativePath(folderId, all);
        var dir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segment, rel);
        Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Returns the path only and creates nothing. A null folderId gives an empty relative path,
    /// meaning the category's own files directory.
    /// </summary>
    public string GetFolderFilesDirectory(string category, string folderId)
    {
        var all = ListFolders(category);
        var segment = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        var rel = folderId == null ? "" : VaultStoragePaths.BuildFolderRelativePath(folderId, all);
        return VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segment, rel);
    }

    /// <summary>
    /// Mengganti nama folder; nama turunan mengikuti otomatis karena disimpan sebagai <c>parent_id</c>.
    /// Direktori fisik dipindahkan hanya bila jalur lama ada dan berbeda dari jalur baru.
    /// </summary>
    public void RenameFolder(string folderId, string category, string newName)
    {
        // All name checks run before the database is opened, so a bad name leaves both the row and
        // the directory untouched.
        var trimmed = newName.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            throw new ArgumentException("Nama folder tidak boleh kosong.");
        }

        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            if (trimmed.Contains(invalid))
            {
                throw new ArgumentException($"Nama folder tidak boleh mengandung karakter: {invalid}");
            }
        }

        using var c = new SqliteConnection(_connectionString);
        c.Open();

        string? parentId;
        string oldName;
        // The category filter means an id that belongs to another category is reported as not
        // found.
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = """
                SELECT parent_id, name
                FROM folders WHERE id = $id AND category = $cat;
                """;
            cmd.Parameters.AddWithValue("$id", folderId);
            cmd.Parameters.AddWithValue("$cat", category);
            using var r = cmd.ExecuteReader();
            if (!r.Read())
            {
                throw new InvalidOperationException("Folder tidak ditemukan.");
            }

            parentId = r.IsDBNull(0) ? null : r.GetString(0);
            oldName = r.GetString(1);
        }

        // Only the very same name returns early; a change of case only, such as "kuliah" to
        // "Kuliah", is stored.
        if (string.Equals(trimmed, oldName, StringComparison.Ordinal))
        {
            return;
        }

        using (var dup = c.CreateCommand())
        {
            // Siblings are compared ignoring case and the folder itself is excluded; a top-level
            // folder needs IS NULL because parent_id = NULL never matches in SQL.
            if (parentId is null)
            {
                dup.CommandText = """
                    SELECT COUNT(*) FROM folders
                    WHERE category = $cat AND id != $id
                      AND LOWER(name) = LOWER($name)
                      AND parent_id IS NULL;
                    """;
                dup.Parameters.AddWithValue("$cat", category);
                dup.Parameters.AddWithValue("$id", folderId);
                dup.Parameters.AddWithValue("$name", trimmed);
            }
            else
            {
                dup.CommandText = """
                    SELECT COUNT(*) FROM folders
                    WHERE category = $cat AND id != $id
                      AND LOWER(name) = LOWER($name)
                      AND parent_id = $pid;
                    """;
                dup.Parameters.AddWithValue("$cat", category);
                dup.Parameters.AddWithValue("$id", folderId);
                dup.Parameters.AddWithValue("$name", trimmed);
                dup.Parameters.AddWithValue("$pid", parentId);
            }

            // Any sibling already using the name, such as "KULIAH" beside "kuliah", stops the
            // rename before anything is written.
            if (Convert.ToInt64(dup.ExecuteScalar()) > 0)
            {
                throw new InvalidOperationException("Sudah ada folder dengan nama yang sama di lokasi yang sama.");
            }
        }

        // Taken before the update so the old relative path can still be rebuilt from the old name
        // afterwards.
        var oldAll = ListFolders(category);
        using (var upd = c.CreateCommand())
        {
            upd.CommandText = "UPDATE folders SET name = $name WHERE id = $id AND category = $cat;";
            upd.Parameters.AddWithValue("$name", trimmed);
            upd.Parameters.AddWithValue("$id", folderId);
            upd.Parameters.AddWithValue("$cat", category);
            // Exactly one row must change; zero would mean the folder disappeared between the read
            // and the update.
            if (upd.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("Gagal memperbarui nama folder.");
            }
        }

        // Reloaded after the update; descendants' paths change with it because each path is built
        // through this folder's name.
        var newAll = ListFolders(category);
        var segment = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        var oldRel = VaultStoragePaths.BuildFolderRelativePath(folderId, oldAll);
        var newRel = VaultStoragePaths.BuildFolderRelativePath(folderId, newAll);
        var oldDir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segment, oldRel);
        var newDir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segment, newRel);
        // The directory moves only if it exists and its path differs ignoring case, so a case-only
        // rename such as "kuliah" to "Kuliah" updates the row but keeps the directory's old
        // spelling.
        if (Directory.Exists(oldDir) && !string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase))
        {
            // Directory.Move needs the destination's parent to exist and the destination itself
            // not to exist, so only the parent is created.
            var parent = Path.GetDirectoryName(newDir);
            if (!string.IsNullOrEmpty(parent))
            {
                Directory.CreateDirectory(parent);
            }

            try
            {
                Directory.Move(oldDir, newDir);
                // Stored paths are rewritten only after the move succeeded, so document rows are
                // never pointed at a place the files did not reach.
                UpdateStoredPathsUnder(c, category, segment, oldRel, newRel);
            }
            catch (IOException)
            {
                // Nama baru tetap tersimpan di metadata; kegagalan memindahkan direktori tidak menghentikan pengguna.
            }
        }
    }

    /// <summary>
    /// After a folder's directory moved, points the stored paths of the files under it at the new
    /// place. Paths are compared with case folded and both separators alike, as the document
    /// repository's normalized path lookup does.
    /// </summary>
    private static void UpdateStoredPathsUnder(SqliteConnection c, string category, string segment, string oldRel, string newRel)
    {
        // Swaps the old prefix for the new one and keeps the rest: substr from length($old) + 1 is
        // the part after the prefix. With old "files\seg\A\" and new "files\seg\B\",
        // "files\seg\A\x.pdf" becomes "files\seg\B\x.pdf".
        using var upd = c.CreateCommand();
        upd.CommandText = """
            UPDATE documents
            SET stored_relative_path = $new || substr(stored_relative_path, length($old) + 1)
            WHERE category = $cat
              AND lower(replace(substr(stored_relative_path, 1, length($old)), char(92), '/')) = lower(replace($old, char(92), '/'));
            """;
        // The trailing separator stops folder "A" from also matching paths under a sibling "A2".
        upd.Parameters.AddWithValue("$old", Path.Combine("files", segment, oldRel) + Path.DirectorySeparatorChar);
        upd.Parameters.AddWithValue("$new", Path.Combine("files", segment, newRel) + Path.DirectorySeparatorChar);
        upd.Parameters.AddWithValue("$cat", category);
        upd.ExecuteNonQuery();
    }

    /// <summary>
    /// Menghapus folder beserta semua dokumen (dan direktori fisiknya) di dalamnya.
    /// </summary>
    public bool TryDeleteFolder(string folderId, string category, out string? error)
    {
        // A missing folder or a database error returns false with a message instead of throwing;
        // failures while deleting files after the commit are ignored and still return true.
        error = null;
        var all = ListFolders(category);
        if (!all.Any(f => f.Id == folderId))
        {
            error = "Folder tidak ditemukan.";
            return false;
        }

        // Deepest first, so each child row goes before its parent: for A/B/C the order is C, B,
        // then A.
        var ordered = CollectFolderAndDescendantIds(category, folderId).OrderByDescending(id => FolderDepthFromRecords(id, all))
            .ToList();
        var segment = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        // Uses the in-memory list, which still holds the rows that the transaction is about to
        // delete.
        var folderRel = VaultStoragePaths.BuildFolderRelativePath(folderId, all);
        var folderDir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segment, folderRel);

        var filesToDelete = new List<string>();
        using (var c = new SqliteConnection(_connectionString))
        {
            c.Open();
            using var tx = c.BeginTransaction();
            try
            {
                if (ordered.Count > 0)
                {
                    // One parameter per folder id builds the IN list, so a subtree of three
                    // folders gives IN ($f0,$f1,$f2).
                    var sql = new System.Text.StringBuilder(
                        "SELECT id, stored_relative_path FROM documents WHERE category = $cat AND folder_id IN (");
                    for (var i = 0; i < ordered.Count; i++)
                    {
                        if (i > 0)
                        {
                            sql.Append(',');
                        }

                        sql.Append("$f").Append(i);
                    }
                    sql.Append(')');

                    using (var cmd = c.CreateCommand())
                    {
                        cmd.Transaction = tx;
                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.AddWithValue("$cat", category);
                        for (var i = 0; i < ordered.Count; i++)
                        {
                            cmd.Parameters.AddWithValue("$f" + i, ordered[i]);
                        }

                        using var r = cmd.ExecuteReader();
                        var toDel = new List<(string Id, string? Rel)>();
                        while (r.Read())
                        {
                            // A NULL stored path means the document has no file on disk to remove.
                            toDel.Add((r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1)));
                        }

                        // Files are deleted from disk only after the commit, so a rollback keeps
                        // both the rows and their files.
                        foreach (var (id, rel) in toDel)
                        {
                            using (var del = c.CreateCommand())
                            {
                                del.Transaction = tx;
                                del.CommandText = "DELETE FROM documents WHERE id = $id;";
                                del.Parameters.AddWithValue("$id", id);
                                del.ExecuteNonQuery();
                            }

                            if (!string.IsNullOrEmpty(rel))
                            {
                                // Stored paths are relative to the vault root; the full paths are
                                // only collected here and deleted after the commit.
                                filesToDelete.Add(Path.Combine(_vaultRoot, rel));
                            }
                        }
                    }
                }

                // Folder rows are deleted in the deepest-first order computed above, inside the
                // same transaction as their documents.
                foreach (var fid in ordered)
                {
                    using var del = c.CreateCommand();
                    del.Transaction = tx;
                    del.CommandText = "DELETE FROM folders WHERE id = $id AND category = $cat;";
                    del.Parameters.AddWithValue("$id", fid);
                    del.Parameters.AddWithValue("$cat", category);
                    del.ExecuteNonQuery();
                }

                tx.Commit();
            }
            catch (Exception ex)
            {
                // A failing rollback is swallowed so the message of the original exception is the
                // one reported in error.
                try
                {
                    tx.Rollback();
                }
                catch
                {
                }

                error = ex.Message;
                return false;
            }

            // Each file is deleted on its own, ignoring failures, so one locked file does not stop
            // the others.
            foreach (var full in filesToDelete)
            {
                try
                {
                    if (File.Exists(full))
                    {
                        File.Delete(full);
                    }
                }
                catch
                {
                }
            }

            // Runs last and removes the top folder's directory recursively, including the emptied
            // subdirectories and any files not recorded in documents.
            if (Directory.Exists(folderDir))
            {
                try
                {
                    Directory.Delete(folderDir, true);
                }
                catch
                {
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Counts links up the ParentId chain: a top-level folder gives 1, its child 2. An id missing
    /// from the list still counts 1, and a parent missing from the list ends the walk.
    /// </summary>
    private static int FolderDepthFromRecords(string folderId, List<FolderRecord> all)
    {
        var d = 0;
        var cur = folderId;
        while (cur is not null)
        {
            d++;
            var p = all.FirstOrDefault(f => f.Id == cur);
            cur = p?.ParentId;
        }

        return d;
    }

    /// <summary>ID folder root + semua folder di bawahnya dalam satu kategori.</summary>
    public HashSet<string> CollectFolderAndDescendantIds(string category, string folderId)
    {
        // Starts with folderId even if it is not in the list, then recursively adds children found
        // by ParentId; the recursion goes as deep as the tree and the set drops repeats.
        var all = ListFolders(category);
        var set = new HashSet<string> { folderId };
        void AddChildren(string? pid)
        {
            foreach (var ch in all.Where(f => f.ParentId == pid))
            {
                set.Add(ch.Id);
                AddChildren(ch.Id);
            }
        }

        AddChildren(folderId);
        return set;
    }

    public void MoveFolder(string folderId, string category, string? newParentId)
    {
        // Checks run before any write: folder exists, target differs from itself, target exists,
        // target is not inside the folder, and no sibling name clash.
        var all = ListFolders(category);
        var folder = all.FirstOrDefault(f => f.Id == folderId)
                     ?? throw new InvalidOperationException("Folder tidak ditemukan.");
        if (newParentId == folderId)
        {
            throw new InvalidOperationException("Tidak dapat memindahkan folder ke dirinya sendiri.");
        }

        if (newParentId is not null && all.All(f => f.Id != newParentId))
        {
            throw new InvalidOperationException("Folder tujuan tidak ditemukan.");
        }

        // Walks up from the new parent; reaching the folder itself means the target lies inside
        // its own subtree, e.g. moving A under A/B/C climbs C, B and meets A.
        var cur = newParentId;
        while (cur is not null)
        {
            if (cur == folderId)
            {
                throw new InvalidOperationException("Tidak dapat memindahkan folder ke dalam subfoldernya sendiri.");
            }

            var p = all.FirstOrDefault(f => f.Id == cur);
            cur = p?.ParentId;
        }

        // Already under that parent, so nothing changes and the name check below is skipped.
        if (folder.ParentId == newParentId)
        {
            return;
        }

        // Unlike CopyFolderTo, a move does not rename on a clash; it refuses and leaves everything
        // as it was.
        if (all.Any(f => f.Id != folderId && f.ParentId == newParentId
                           && string.Equals(f.Name, folder.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                "Sudah ada folder dengan nama yang sama di lokasi tujuan. Ubah nama salah satu folder terlebih dahulu.");
        }

        using (var c = new SqliteConnection(_connectionString))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE folders SET parent_id = $pid WHERE id = $id AND category = $cat;";
            cmd.Parameters.AddWithValue("$pid", newParentId is null ? DBNull.Value : newParentId);
            cmd.Parameters.AddWithValue("$id", folderId);
            cmd.Parameters.AddWithValue("$cat", category);
            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("Gagal memindahkan folder.");
            }

            // The list loaded before the update still holds the old parent and is what the old
            // path is built from.
            var oldAll = all;
            var newAll = ListFolders(category);
            var segment = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
            var oldRel = VaultStoragePaths.BuildFolderRelativePath(folderId, oldAll);
            var newRel = VaultStoragePaths.BuildFolderRelativePath(folderId, newAll);
            var oldDir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segment, oldRel);
            var newDir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segment, newRel);
            if (Directory.Exists(oldDir) && !string.Equals(oldDir, newDir, StringComparison.OrdinalIgnoreCase))
            {
                // The destination's parent must exist for Directory.Move; the destination itself
                // is left for the move to create.
                Directory.CreateDirectory(Path.GetDirectoryName(newDir)!);
                try
                {
                    Directory.Move(oldDir, newDir);
                    // Same order as in RenameFolder: document paths follow only a directory move
                    // that succeeded.
                    UpdateStoredPathsUnder(c, category, segment, oldRel, newRel);
                }
                catch (IOException)
                {
                    // Direktori fisik lama dipertahankan bila pemindahan gagal.
                }
            }
        }
    }

    /// <summary>
    /// Duplicate whole folder tree including all documents. Name clashes at one level get suffixes.
    /// </summary>
    public (int documentsCopied, int documentsFileRenamed, string? firstRenamedFileName) CopyFolderTo(
        string sourceFolderId,
        string category,
        string? targetParentId)
    {
        // Checks source and target exist, then that the target is neither the source nor one of
        // its descendants, before creating anything.
        var allFolders = ListFolders(category);
        if (allFolders.FirstOrDefault(f => f.Id == sourceFolderId) is null)
        {
            throw new InvalidOperationException("Folder tidak ditemukan.");
        }

        if (targetParentId is not null && allFolders.All(f => f.Id != targetParentId))
        {
            throw new InvalidOperationException("Folder tujuan tidak valid.");
        }

        if (targetParentId == sourceFolderId)
        {
            throw new InvalidOperationException("Tidak dapat menyalin folder ke dirinya sendiri.");
        }

        // The subtree contains the source itself, so this check covers copying into any of its
        // descendants.
        var subtreeIds = CollectFolderAndDescendantIds(category, sourceFolderId);
        if (targetParentId is not null && subtreeIds.Contains(targetParentId))
        {
            throw new InvalidOperationException("Tidak dapat menyalin folder ke dalam subfolder miliknya sendiri.");
        }

        // Shallowest first, so each parent's copy exists and its new id is in folderIdMap before
        // any of its children is created.
        var ordered = subtreeIds.OrderBy(id => FolderDepthFromRecords(id, allFolders)).ToList();
        var folderIdMap = new Dictionary<string, string>();
        // Shares the vault root and custom-category repository so copied documents land in the
        // same storage layout.
        var docRepo = new DocumentRepository(_vaultRoot, _customCategories);

        foreach (var oldId in ordered)
        {
            var old = allFolders.First(f => f.Id == oldId);
            string? parentInDest;
            if (oldId == sourceFolderId)
            {
                parentInDest = targetParentId;
            }
            else
            {
                // Every folder below the source has its parent inside the subtree at a smaller
                // depth, so that parent was already copied and mapped.
                parentInDest = folderIdMap[old.ParentId!];
            }

            // Picks a free name among the destination's siblings; copying "Kuliah" beside "Kuliah"
            // and "Kuliah (1)" yields "Kuliah (2)".
            var cloneName = EnsureUniqueFolderNameAmongSiblings(old.Name, parentInDest, allFolders);
            var newId = CreateFolder(cloneName, parentInDest, category);
            folderIdMap[oldId] = newId;
            // Reloaded so later name checks see the folders just created; the creation order was
            // fixed above and does not change.
            allFolders = ListFolders(category);
        }

        // Lists documents by the source subtree's ids only, so the newly created folders and their
        // copies are not picked up again.
        var toDup = docRepo.ListDocumentsInFolderIds(category, subtreeIds);
        var docs = 0;
        var renamedFiles = 0;
        string? firstRenamedFileName = null;
        foreach (var (docId, oldFolderId) in toDup)
        {
            // A document whose folder has no copy is skipped and not counted.
            if (!folderIdMap.TryGetValue(oldFolderId, out var newFolderId))
            {
                continue;
            }

            // Copies one document into the mapped folder; the result says whether its file name
            // had to change to avoid a clash.
            var r = docRepo.CopyDocumentToFolder(docId, category, newFolderId);
            docs++;
            if (r.WasRenamedDueToConflict)
            {
                renamedFiles++;
                // Keeps only the first renamed file name.
                firstRenamedFileName ??= r.FinalFileName;
            }
        }

        // Returns how many documents were copied, how many got a new file name, and the first such
        // name or null if none.
        return (docs, renamedFiles, firstRenamedFileName);
    }

    /// <summary>
    /// Tries the name as given, then appends " (1)", " (2)" and so on, comparing ignoring case
    /// against folders with the same parent, and returns the first free one.
    /// </summary>
    private static string EnsureUniqueFolderNameAmongSiblings(
        string desiredName,
        string? parentId,
        List<FolderRecord> all)
    {
        var n = 0;
        while (true)
        {
            var trial = n == 0 ? desiredName : $"{desiredName} ({n})";
            if (all.Any(f =>
                    f.ParentId == parentId
                    && string.Equals(f.Name, trial, StringComparison.OrdinalIgnoreCase)))
            {
                n++;
                continue;
            }

            return trial;
        }
    }
}
