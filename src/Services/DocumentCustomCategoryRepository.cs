/*
 * Manages user-defined document categories: rows in document_custom_categories, each paired with a
 * folder under files/ in the vault. Every method opens and disposes its own connection from a
 * connection string fixed at construction. Within this class, Add is the only method that inserts
 * rows; the two sync methods call it for folders found on disk. The listing and counting methods
 * filter rows by whether their folder still exists. DeleteIfEmpty removes only the row, after
 * checking that no document or folder record still uses the category.
 */
using System.IO;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Services;

public sealed class DocumentCustomCategoryRepository
{
    /// <summary>
    /// Built-in type names that custom categories may not use. The set uses the default
    /// case-sensitive comparer, so Add refuses "PDF" while "pdf" passes this check.
    /// </summary>
    static readonly HashSet<string> NamaTerpesan = new()
    {
        "Excel", "PDF", "Word", "Gambar", "Audio", "Video", "Lainnya",
    };

    readonly string _vaultRoot;
    /// <summary>
    /// Captured once, so a password set on AppDatabase after construction needs a new repository
    /// instance.
    /// </summary>
    readonly string _connectionString;

    public DocumentCustomCategoryRepository(string vaultRoot)
    {
        _vaultRoot = vaultRoot;
        _connectionString = AppDatabase.GetConnectionString(vaultRoot);
    }

    /// <summary>
    /// <c>false</c> untuk kategori kustom yang terdaftar namun tanpa folder di <c>files/</c>;
    /// kategori bukan kustom selalu <c>true</c>.
    /// </summary>
    public bool IsFolderPresentForCategory(string categoryId)
    {
        // Non-custom keys, including the favorites view and malformed ids, return true with no
        // disk access.
        if (!DocumentCategoryKeys.IsCustomCategory(categoryId))
            return true;
        // Resolves the folder from the id through the same call Add uses when creating it.
        var seg = VaultStoragePaths.GetCategoryStorageSegment(categoryId, this);
        return Directory.Exists(Path.Combine(_vaultRoot, "files", seg));
    }

    public IReadOnlyList<CustomCategoryRecord> ListAllWithFolderOnDisk()
    {
        var all = ListAll();
        if (all.Count == 0) return all;
        var buf = new List<CustomCategoryRecord>(all.Count);
        foreach (var c in all)
        {
            if (IsFolderPresentForCategory(c.Id))
                buf.Add(c);
        }
        return buf;
    }

    /// <summary>
    /// Unlike CountRegistered, this counts only rows whose folder exists. With three rows and one
    /// folder removed by hand, it returns 2 while CountRegistered returns 3.
    /// </summary>
    public int CountRegisteredWithFolderOnDisk()
    {
        var n = 0;
        foreach (var c in ListAll())
        {
            if (IsFolderPresentForCategory(c.Id))
                n++;
        }

        return n;
    }

    /// <summary>Tambah baris <c>document_custom_categories</c> untuk setiap folder di <c>files/</c> yang namanya bukan bawaan sistem dan belum punya nama cocok.</summary>
    public void SyncCustomCategoriesFromDiskExtraFolders()
    {
        var files = Path.Combine(_vaultRoot, "files");
        if (!Directory.Exists(files)) return;
        var builtin = VaultFolderDefaults.BuiltInDocumentFolderNames;
        // Keyed by sanitized display name, case-insensitively, so each folder is compared after
        // the same transformation is applied to its own name.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in ListAll())
            existing.Add(VaultStoragePaths.SanitizePathSegment(e.DisplayName));
        foreach (var dir in Directory.GetDirectories(files))
        {
            var name = Path.GetFileName(dir);
            if (string.IsNullOrWhiteSpace(name)) continue;
            var seg = VaultStoragePaths.SanitizePathSegment(name);
            // A folder whose sanitized name is a built-in folder name is never registered as a
            // custom category.
            if (builtin.Contains(seg)) continue;
            if (existing.Contains(seg)) continue;
            try
            {
                // Add throws for blank, over-long, reserved, custom_-prefixed or duplicate names.
                // The catch below skips such folders so one bad name does not stop the scan.
                Add(name.Trim());
                // Recording the name stops a later directory that sanitizes to the same segment
                // from being added twice in this pass.
                existing.Add(VaultStoragePaths.SanitizePathSegment(name.Trim()));
            }
            catch
            {
                /* e.g. reserved name; skip */
            }
        }
    }

    /// <summary>
    /// Returns early when files/Perpajakan is absent or a row with that sanitized name already
    /// exists; otherwise it registers the folder, ignoring failures.
    /// </summary>
    public void EnsurePerpajakanDiskFolderHasCustomCategoryRow()
    {
        var p = Path.Combine(_vaultRoot, "files", "Perpajakan");
        if (!Directory.Exists(p)) return;
        foreach (var c in ListAll())
        {
            if (string.Equals(VaultStoragePaths.SanitizePathSegment(c.DisplayName), "Perpajakan",
                    StringComparison.OrdinalIgnoreCase))
                return;
        }

        try
        {
            Add("Perpajakan");
        }
        catch
        {
            /* reserved */
        }
    }

    public IReadOnlyList<CustomCategoryRecord> ListAll()
    {
        var list = new List<CustomCategoryRecord>();
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            // NOCASE ordering puts "arsip" before "Bank" instead of listing all capitals first. An
            // empty table gives an empty list.
            cmd.CommandText = """
                SELECT id, display_name
                FROM document_custom_categories
                ORDER BY display_name COLLATE NOCASE;
                """;
            using var read = cmd.ExecuteReader();
            while (read.Read())
                list.Add(new CustomCategoryRecord { Id = read.GetString(0), DisplayName = read.GetString(1) });
        }

        return list;
    }

    public int CountRegistered()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM document_custom_categories;";
        // COUNT(*) comes back as a 64-bit integer, which Convert narrows to int.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Hanya untuk kunci yang dimulai <c>custom_</c>; selain itu <c>null</c>.</summary>
    public string? TryGetDisplayName(string categoryId)
    {
        if (!DocumentCategoryKeys.IsCustomCategory(categoryId))
            return null;
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT display_name FROM document_custom_categories WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", categoryId);
        // A well-formed id with no row makes ExecuteScalar return null, which also yields null.
        return cmd.ExecuteScalar() is string s ? s : null;
    }

    public string Add(string displayName)
    {
        var name = displayName.Trim();
        if (name.Length == 0)
            throw new ArgumentException("Nama kategori tidak boleh kosong.");
        // The limit is checked after trimming, so surrounding spaces do not count toward the 120
        // characters.
        if (name.Length > 120)
            throw new ArgumentException("Nama kategori terlalu panjang (maks. 120 karakter).");
        if (NamaTerpesan.Contains(name))
            throw new ArgumentException("Nama ini dipakai untuk jenis dokumen bawaan. Pilih nama lain.");
        if (name.StartsWith("custom_", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Nama tidak boleh diawali \"custom_\".");

        // The id is custom_ plus 32 hex digits, exactly the shape IsCustomCategory accepts.
        var id = DocumentCategoryKeys.BuatIdBaru();
        var nowStr = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = """
                    INSERT INTO document_custom_categories (id, display_name, created_utc)
                    VALUES ($id, $name, $c);
                    """;
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$name", name);
                cmd.Parameters.AddWithValue("$c", nowStr);
                try
                {
                    // display_name is UNIQUE under SQLite's default binary collation, so names
                    // that differ only in case are both accepted.
                    cmd.ExecuteNonQuery();
                }
                catch (SqliteException ex) when (ex.Message.Contains("UNIQUE", StringComparison.OrdinalIgnoreCase))
                {
                    // A uniqueness violation is recognized by its message text and rethrown with a
                    // user-facing message. Other SQLite errors propagate unchanged.
                    throw new InvalidOperationException("Sudah ada kategori dengan nama yang sama.");
                }
            }

            // The row is already stored when the folder is created. If CreateDirectory throws, the
            // row remains without a folder, and IsFolderPresentForCategory reports false for it.
            var seg = VaultStoragePaths.GetCategoryStorageSegment(id, this);
            Directory.CreateDirectory(Path.Combine(_vaultRoot, "files", seg));
            return id;
        }
    }

    public void DeleteIfEmpty(string id)
    {
        if (!DocumentCategoryKeys.IsCustomCategory(id))
            throw new ArgumentException("Bukan kategori kustom.");

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using (var cmd = conn.CreateCommand())
        {
            // Both checks run on the one open connection, and the first nonzero count throws
            // before anything is deleted.
            cmd.CommandText = "SELECT COUNT(*) FROM documents WHERE category = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                throw new InvalidOperationException(
                    "Kategori masih berisi dokumen. Pindahkan atau hapus dokumen terlebih dahulu.");
        }

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM folders WHERE category = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                throw new InvalidOperationException(
                    "Kategori masih berisi folder. Hapus folder terlebih dahulu.");
        }

        using (var cmd = conn.CreateCommand())
        {
            // Only the row is removed; the category's folder under files/ is left on disk.
            cmd.CommandText = "DELETE FROM document_custom_categories WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            // Zero affected rows means the id was well formed but not registered.
            if (cmd.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("Kategori tidak ditemukan.");
        }
    }
}
