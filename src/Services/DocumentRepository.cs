/*
 * Keeps rows in a SQLite documents table in step with files stored under a vault folder on disk.
 * Callers pass either a GUID id or a full path to a file inside the vault, and the resolve helpers
 * turn either form into a row id, by the vault-relative path or by the id column. Explorer
 * listings and searches read names, sizes and dates straight from disk, while the database
 * supplies categories, folder ids and favorites. Category counts, explorer listings and searches
 * leave out custom categories whose folder metadata is gone. Imports, new documents, moves, copies
 * and renames write the file first and the row second, and the disk-sync walk registers files it
 * finds inside one transaction.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

using Microsoft.Data.Sqlite;

using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Services;

/// <summary>
/// CRUD dokumen di brankas SQLite. Path berkas disimpan relatif terhadap folder brankas.
/// Id adalah GUID (huruf kecil, tanpa tanda hubung).
/// </summary>
public sealed class DocumentRepository
{
    /// <summary>
    /// 80 KiB, used as the requested size of the pooled buffer and as the FileStream buffer size
    /// for both copying and wiping. ArrayPool may hand back a larger array, and the loops use
    /// buffer.Length, so a chunk can be bigger than this value.
    /// </summary>
    private const int BulkTransferBufferSizeBytes = 81920;
    /// <summary>
    /// 256 KiB: byte progress is reported once at least this much has moved since the last report,
    /// and again at the end. With 81920-byte chunks, the fourth chunk (327680 bytes in total) is
    /// the first one to report.
    /// </summary>
    private const long ProgressReportMinBytes = 262144;

    /// <summary>
    /// The vault root is kept as given. Methods that compare paths call Path.GetFullPath on it
    /// first, so a relative root still yields correct relative paths.
    /// </summary>
    private readonly string _vaultRoot;
    /// <summary>
    /// Every public method opens its own short-lived connection with this string rather than
    /// sharing one, so nothing here keeps a connection open between calls.
    /// </summary>
    private readonly string _connectionString;
    /// <summary>
    /// Optional. When it is null, no custom category is ever hidden, and display labels fall back
    /// to the raw category id.
    /// </summary>
    private readonly DocumentCustomCategoryRepository? _customCategories;

    public DocumentRepository(string vaultRoot, DocumentCustomCategoryRepository? customCategories = null)
    {
        // The constructor only stores values; no connection is opened until a method runs.
        _vaultRoot = vaultRoot;
        _connectionString = AppDatabase.GetConnectionString(vaultRoot);
        _customCategories = customCategories;
    }

    public string VaultRoot => _vaultRoot;

    /// <summary>Format DB / input: pemisah Windows.</summary>
    private static string NormalizeStoredRelativePath(string rel) =>
        rel.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

    /// <summary>
    /// <paramref name="documentIdOrPath"/> bisa berisi id SQLite/GUID, atau path file di vault —
    /// hanya jika berkas itu ada di dalam brankas.
    /// </summary>
    private bool TryResolveDbIdAndStoredRelForCategory(string documentIdOrPath, string category, out string dbId, out string storedRelativePath)
    {
        // Both outputs are set to empty first, so callers see defined values when the method
        // returns false.
        dbId = "";
        storedRelativePath = "";
        // The vault root is made absolute so that GetRelativePath compares an absolute path with
        // an absolute path.
        var vaultFull = Path.GetFullPath(_vaultRoot);

        // A string that names an existing file is treated as a path; anything else is treated as a
        // row id. The id branch below runs only when no such file exists.
        if (File.Exists(documentIdOrPath))
        {
            var fullPath = Path.GetFullPath(documentIdOrPath);
            // Example: with vault C:\V and file C:\V\files\a\b.pdf, rel becomes "files\a\b.pdf",
            // and that is the form matched against stored_relative_path.
            var rel = NormalizeStoredRelativePath(Path.GetRelativePath(vaultFull, fullPath));
            // A relative path that climbs with ".." means the file lies outside the vault, so it
            // is not resolved.
            if (rel.StartsWith("..", StringComparison.Ordinal))
            {
                return false;
            }

            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // The path lookup is an exact string match, so it only finds rows whose stored
                    // path has the same case and separators as the normalized relative path.
                    cmd.CommandText =
                        "SELECT id FROM documents WHERE stored_relative_path = $rel AND category = $cat LIMIT 1;";
                    cmd.Parameters.AddWithValue("$rel", rel);
                    cmd.Parameters.AddWithValue("$cat", category);
                    // ExecuteScalar yields null when no row matches, so the type pattern fails and
                    // the method returns false.
                    if (cmd.ExecuteScalar() is not string foundId)
                    {
                        return false;
                    }

                    dbId = foundId;
                    storedRelativePath = rel;
                    return true;
                }
            }
        }

        // Id branch: the row must have this id and also belong to the given category.
        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT id, stored_relative_path FROM documents WHERE id = $id AND category = $cat;";
                cmd.Parameters.AddWithValue("$id", documentIdOrPath);
                cmd.Parameters.AddWithValue("$cat", category);
                using var r = cmd.ExecuteReader();
                if (!r.Read())
                {
                    return false;
                }

                dbId = r.GetString(0);
                // The stored path is normalized to Windows separators so that callers can combine
                // it with the vault root directly.
                storedRelativePath = NormalizeStoredRelativePath(r.GetString(1));
                return true;
            }
        }
    }

    /// <summary>Sama seperti <see cref="TryResolveDbIdAndStoredRelForCategory"/>, tanpa filter kategori (favorit, path di vault, atau id).</summary>
    private bool TryResolveDbIdFromPathOrGuid(string documentIdOrPath, out string dbId)
    {
        // Same resolution as the category version, but only the id comes out and any category
        // matches.
        dbId = "";
        var vaultFull = Path.GetFullPath(_vaultRoot);

        if (File.Exists(documentIdOrPath))
        {
            // Example: the file C:\V\files\x.pdf under vault C:\V yields "files\x.pdf", which is
            // matched exactly against stored_relative_path.
            var rel = NormalizeStoredRelativePath(Path.GetRelativePath(vaultFull, Path.GetFullPath(documentIdOrPath)));
            if (rel.StartsWith("..", StringComparison.Ordinal))
            {
                return false;
            }

            using (var conn = new SqliteConnection(_connectionString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText =
                        "SELECT id FROM documents WHERE stored_relative_path = $rel LIMIT 1;";
                    cmd.Parameters.AddWithValue("$rel", rel);
                    if (cmd.ExecuteScalar() is not string foundId)
                    {
                        return false;
                    }

                    dbId = foundId;
                    return true;
                }
            }
        }

        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                // The id form succeeds only if a row with exactly this id exists; the value
                // returned is the id read back from that row.
                cmd.CommandText = "SELECT id FROM documents WHERE id = $id;";
                cmd.Parameters.AddWithValue("$id", documentIdOrPath);
                if (cmd.ExecuteScalar() is not string foundId)
                {
                    return false;
                }

                dbId = foundId;
                return true;
            }
        }
    }

    /// <summary>
    /// Kategori tersimpan tetapi metadata folder kustom hilang — UI tidak boleh menampilkan berkas lama.
    /// </summary>
    private bool IsCustomCategoryHiddenFromUi(string category)
    {
        // Built-in categories, and every category when no custom repository was supplied, are
        // never hidden.
        if (_customCategories == null || !DocumentCategoryKeys.IsCustomCategory(category))
        {
            return false;
        }

        // A custom category is hidden when its folder metadata can't be found; its rows stay in
        // the database and are simply left out of what the UI shows.
        return !_customCategories.IsFolderPresentForCategory(category);
    }

    /// <summary>
    /// Returns "Folder" for folders, the lower-cased extension without its dot for files, and "—"
    /// when there is no extension. Example: "Laporan.PDF" gives "pdf".
    /// </summary>
    private static string FormatTipeFileDisplay(string fileName, bool isFolder)
    {
        if (isFolder)
        {
            return "Folder";
        }

        var ext = Path.GetExtension(fileName);
        if (!string.IsNullOrEmpty(ext))
        {
            return ext.TrimStart('.').ToLowerInvariant();
        }

        return "—";
    }

    /// <summary>
    /// Builds a list item from the file on disk, with name, size and date taken from the file
    /// rather than the row. It returns null when the file is missing, so favorites whose file has
    /// gone are dropped from the list without error.
    /// </summary>
    private DokumenItem? BuildItemFromDisk(string id, string storedRel, string lokasi)
    {
        // The stored relative path is combined with the root as given, which is why stored paths
        // use the local separator.
        var full = Path.Combine(_vaultRoot, storedRel);
        if (!File.Exists(full))
        {
            return null;
        }

        var fi = new FileInfo(full);
        var nm = fi.Name;
        return new DokumenItem
        {
            Id = id,
            Nama = nm,
            TipeFile = FormatTipeFileDisplay(nm, isFolder: false),
            LokasiFolder = lokasi,
            Diperbarui = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            Ukuran = FormatSize(fi.Length),
            UkuranSortBytes = fi.Length,
            DiperbaruiSortUtcTicks = fi.LastWriteTimeUtc.Ticks
        };
    }

    /// <summary>
    /// Collects the ids of custom categories whose folder metadata is missing. The count queries
    /// use this list for their NOT IN filters; it is empty when no custom repository was supplied.
    /// </summary>
    private IReadOnlyList<string> GetHiddenCustomCategoryIds()
    {
        if (_customCategories == null)
        {
            return Array.Empty<string>();
        }

        var hidden = new List<string>();
        foreach (var c in _customCategories.ListAll())
        {
            if (!_customCategories.IsFolderPresentForCategory(c.Id))
            {
                hidden.Add(c.Id);
            }
        }

        return hidden;
    }

    public int CountInCategory(string category)
    {
        // A hidden category reports 0 without running a query.
        if (IsCustomCategoryHiddenFromUi(category))
        {
            return 0;
        }

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM documents WHERE category = $cat;";
        cmd.Parameters.AddWithValue("$cat", category);
        // COUNT(*) comes back as a 64-bit value, and Convert.ToInt32 throws OverflowException if
        // it is above int.MaxValue.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Seluruh berkas di brankas SQLite, tidak termasuk kategori kustom yang folder metadatanya hilang.</summary>
    public int GetTotalDocumentCount()
    {
        var hidden = GetHiddenCustomCategoryIds();
        // With nothing hidden, a plain count avoids building a parameter list.
        if (hidden.Count == 0)
        {
            using var conn0 = new SqliteConnection(_connectionString);
            conn0.Open();
            using var cmd0 = conn0.CreateCommand();
            cmd0.CommandText = "SELECT COUNT(*) FROM documents;";
            return Convert.ToInt32(cmd0.ExecuteScalar());
        }

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Builds "NOT IN ($h0,$h1,...)" with one named parameter for each hidden id, so that ids
        // are bound as values and never spliced into the SQL text. With two hidden ids the text
        // ends "NOT IN ($h0,$h1)".
        var sb = new StringBuilder("SELECT COUNT(*) FROM documents WHERE category NOT IN (");
        for (var i = 0; i < hidden.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            sb.Append("$h").Append(i);
        }

        sb.Append(')');
        cmd.CommandText = sb.ToString();
        // Parameters are added in the same index order as the placeholders, so $hN always carries
        // hidden[N].
        for (var i = 0; i < hidden.Count; i++)
        {
            cmd.Parameters.AddWithValue("$h" + i, hidden[i]);
        }

        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Jumlah baris di tabel folder. Kategori kustom tanpa folder metadata: tidak dihitung.</summary>
    public int GetTotalFolderCount()
    {
        // Same filter as the document count, applied to the folders table's category column.
        var hidden = GetHiddenCustomCategoryIds();
        if (hidden.Count == 0)
        {
            using var conn0 = new SqliteConnection(_connectionString);
            conn0.Open();
            using var cmd0 = conn0.CreateCommand();
            cmd0.CommandText = "SELECT COUNT(*) FROM folders;";
            return Convert.ToInt32(cmd0.ExecuteScalar());
        }

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        var sb = new StringBuilder("SELECT COUNT(*) FROM folders WHERE category NOT IN (");
        for (var i = 0; i < hidden.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            sb.Append("$h").Append(i);
        }

        sb.Append(')');
        cmd.CommandText = sb.ToString();
        for (var i = 0; i < hidden.Count; i++)
        {
            cmd.Parameters.AddWithValue("$h" + i, hidden[i]);
        }

        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>Jumlah jenis kategori yang punya dokumen (kolom <c>documents.category</c>).</summary>
    public int GetDistinctCategoryCountWithDocuments()
    {
        // Hidden ids go into an ordinal set, and the filter is applied in memory over the distinct
        // categories instead of in the SQL.
        var hidden = new HashSet<string>(GetHiddenCustomCategoryIds(), StringComparer.Ordinal);
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT DISTINCT category FROM documents;";
        var n = 0;
        using var rdr = cmd.ExecuteReader();
        // Each distinct category that isn't hidden adds one. Example: categories A, B and C with C
        // hidden give 2.
        while (rdr.Read())
        {
            var cat = rdr.GetString(0);
            if (!hidden.Contains(cat))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>Tiga hitungan beranda dengan satu koneksi SQLite (dokumen, folder, kategori berisi).</summary>
    public (int documents, int folders, int nonEmptyCategories) GetDashboardSummaryCounts()
    {
        // The hidden list is read once and reused for all three queries, which share one open
        // connection.
        var hidden = GetHiddenCustomCategoryIds();
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        int docs;
        using (var cmd = conn.CreateCommand())
        {
            // Each command has its own parameter collection, so every block below builds its own
            // NOT IN list and its own $h parameters.
            if (hidden.Count == 0)
            {
                cmd.CommandText = "SELECT COUNT(*) FROM documents;";
            }
            else
            {
                var sb = new StringBuilder("SELECT COUNT(*) FROM documents WHERE category NOT IN (");
                for (var i = 0; i < hidden.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append("$h").Append(i);
                }

                sb.Append(')');
                cmd.CommandText = sb.ToString();
                for (var i = 0; i < hidden.Count; i++)
                {
                    cmd.Parameters.AddWithValue("$h" + i, hidden[i]);
                }
            }

            docs = Convert.ToInt32(cmd.ExecuteScalar());
        }

        int folders;
        using (var cmd = conn.CreateCommand())
        {
            if (hidden.Count == 0)
            {
                cmd.CommandText = "SELECT COUNT(*) FROM folders;";
            }
            else
            {
                var sb = new StringBuilder("SELECT COUNT(*) FROM folders WHERE category NOT IN (");
                for (var i = 0; i < hidden.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append("$h").Append(i);
                }

                sb.Append(')');
                cmd.CommandText = sb.ToString();
                for (var i = 0; i < hidden.Count; i++)
                {
                    cmd.Parameters.AddWithValue("$h" + i, hidden[i]);
                }
            }

            folders = Convert.ToInt32(cmd.ExecuteScalar());
        }

        int cats;
        using (var cmd = conn.CreateCommand())
        {
            if (hidden.Count == 0)
            {
                // COUNT(DISTINCT category) gives the number of categories that have at least one
                // document, matching GetDistinctCategoryCountWithDocuments but computed in SQL.
                cmd.CommandText = "SELECT COUNT(DISTINCT category) FROM documents;";
            }
            else
            {
                var sb = new StringBuilder(
                    "SELECT COUNT(DISTINCT category) FROM documents WHERE category NOT IN (");
                for (var i = 0; i < hidden.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append("$h").Append(i);
                }

                sb.Append(')');
                cmd.CommandText = sb.ToString();
                for (var i = 0; i < hidden.Count; i++)
                {
                    cmd.Parameters.AddWithValue("$h" + i, hidden[i]);
                }
            }

            cats = Convert.ToInt32(cmd.ExecuteScalar());
        }

        return (docs, folders, cats);
    }

    /// <summary>Isi explorer: subfolder + file yang tersimpan di folder aktif.</summary>
    /// <param name="categoryRootLabel">Awalan breadcrumb (mis. "Semua kategori" atau nama kategori).</param>
    /// <param name="cachedFolders">Daftar folder dalam kategori ini (baris <c>folders</c>); null = muat dari DB.</param>
    public void LoadInto(
        ObservableCollection<DokumenItem> target,
        string category,
        string? folderId,
        string? categoryRootLabel = null,
        List<FolderRecord>? cachedFolders = null)
    {
        // The target is cleared first, so every early return leaves an empty list rather than
        // stale items.
        target.Clear();
        if (IsCustomCategoryHiddenFromUi(category))
        {
            return;
        }

        // A caller-supplied folder list saves a database round trip; without one, the folders come
        // from App.Folders.
        var allFolderRows = cachedFolders ?? App.Folders.ListFolders(category);
        // The breadcrumb is built once and used as the location of every row listed, folders and
        // files alike.
        var breadcrumb = FolderBreadcrumb.Build(folderId, allFolderRows, categoryRootLabel);

        // Only direct children of the open folder are listed: a null folderId matches rows whose
        // ParentId is null, meaning top-level folders. They are sorted by name, ignoring case.
        foreach (var f in allFolderRows.Where(x => x.ParentId == folderId).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Folder rows carry -1 as their size and date sort keys, below any real file length or
            // tick value, so a sort on those keys keeps folders apart from files.
            target.Add(new DokumenItem
            {
                Id = f.Id,
                Nama = f.Name,
                TipeFile = "Folder",
                LokasiFolder = breadcrumb,
                Diperbarui = "—",
                Ukuran = "—",
                UkuranSortBytes = -1,
                DiperbaruiSortUtcTicks = -1,
                IsFolder = true
            });
        }

        // The directory is derived from the category segment and the folder's relative path. Files
        // are read from disk, not from the documents table, so a file with no row still appears,
        // identified by its full path.
        var segCat = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        var segFold = VaultStoragePaths.BuildFolderRelativePath(folderId, allFolderRows);
        var dir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segCat, segFold);
        if (!Directory.Exists(dir))
        {
            return;
        }

        var fileItems = new List<DokumenItem>();
        // GetFiles is not recursive, so only files that sit directly in the open folder are
        // listed.
        foreach (var path in Directory.GetFiles(dir))
        {
            try
            {
                var fi = new FileInfo(path);
                fileItems.Add(
                    new DokumenItem
                    {
                        Id = fi.FullName,
                        Nama = fi.Name,
                        TipeFile = FormatTipeFileDisplay(fi.Name, isFolder: false),
                        LokasiFolder = breadcrumb,
                        Diperbarui = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                        Ukuran = FormatSize(fi.Length),
                        UkuranSortBytes = fi.Length,
                        DiperbaruiSortUtcTicks = fi.LastWriteTimeUtc.Ticks
                    });
            }
            catch
            {
                // Lewati berkas yang tidak bisa dibaca.
            }
        }

        // Files are listed newest first, after all the folders.
        foreach (var it in fileItems.OrderByDescending(x => x.DiperbaruiSortUtcTicks))
        {
            target.Add(it);
        }
    }

    /// <summary>Pencarian dalam satu kategori: berkas yang namanya cocok, termasuk di subfolder.</summary>
    public void LoadSearchInCategory(ObservableCollection<DokumenItem> target, string category, string searchTerm, string? categoryRootLabel = null)
    {
        target.Clear();
        // The term is trimmed; a blank term yields an empty result.
        var term = searchTerm.Trim();
        if (string.IsNullOrEmpty(term))
        {
            return;
        }

        if (IsCustomCategoryHiddenFromUi(category))
        {
            return;
        }

        var segCat = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        // An empty folder segment points at the category's root directory, and the search below
        // walks every subdirectory from there.
        var rootDir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segCat, "");
        if (!Directory.Exists(rootDir))
        {
            return;
        }

        // Matching is a case-insensitive substring test that lower-cases both sides with invariant
        // rules. Example: "lap" matches "Laporan.pdf".
        var lower = term.ToLowerInvariant();

        App.Folders.ListFolders(category);
        var matches = new List<(DokumenItem, long)>();

        foreach (var path in Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories))
        {
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Name.ToLowerInvariant().Contains(lower))
                {
                    continue;
                }

                // Gives the file's directory relative to the category root, or an empty string for
                // files directly in the root.
                var relDir = Path.GetDirectoryName(Path.GetRelativePath(rootDir, path));
                // Example: a file at Arsip\Masuk\a.pdf becomes "Label › Arsip › Masuk": each
                // separator first turns into '›', then every '›' is padded with spaces, which also
                // pads any '›' already present in a folder name.
                var lokasi = !string.IsNullOrEmpty(relDir)
                    ? (categoryRootLabel ?? category) + " › " + relDir.Replace(Path.DirectorySeparatorChar, '›').Replace("›", " › ")
                    : categoryRootLabel ?? category;

                var item = new DokumenItem
                {
                    Id = fi.FullName,
                    Nama = fi.Name,
                    TipeFile = FormatTipeFileDisplay(fi.Name, isFolder: false),
                    LokasiFolder = lokasi,
                    Diperbarui = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                    Ukuran = FormatSize(fi.Length),
                    UkuranSortBytes = fi.Length,
                    DiperbaruiSortUtcTicks = fi.LastWriteTimeUtc.Ticks
                };
                // The tick value is stored beside the item so the results can be ordered newest
                // first.
                matches.Add((item, item.DiperbaruiSortUtcTicks));
            }
            catch
            {
                // Lewati berkas yang tidak bisa dibaca.
            }
        }

        foreach (var x in matches.OrderByDescending(z => z.Item2))
        {
            target.Add(x.Item1);
        }
    }

    /// <summary>
    /// Searches folder names and file names on disk under the root directory of each category
    /// given, filling the two caller lists up to their caps. On cancellation it returns without
    /// throwing and leaves the hits found so far unsorted.
    /// </summary>
    public void SearchVaultForDashboard(
        string searchTerm,
        IReadOnlyList<string> categoryIds,
        List<DashboardSearchResultItem> folderHits,
        List<DashboardSearchResultItem> fileHits,
        int maxFolderHits = 50,
        int maxFileHits = 120,
        CancellationToken cancellationToken = default)
    {
        // Custom categories are labelled with their display name when one exists; every other
        // category is labelled with its raw id.
        string CatLabel(string cat)
        {
            if (DocumentCategoryKeys.IsCustomCategory(cat) && _customCategories != null)
            {
                return _customCategories.TryGetDisplayName(cat) ?? cat;
            }

            return cat;
        }

        // Builds the same "label › a › b" location text as LoadSearchInCategory, relative to the
        // category root.
        string LokasiRelatif(string rootDir, string fullPath, string catLabel)
        {
            var rel = Path.GetDirectoryName(Path.GetRelativePath(rootDir, fullPath));
            if (!string.IsNullOrEmpty(rel))
            {
                return catLabel + " › " + rel.Replace(Path.DirectorySeparatorChar, '›').Replace("›", " › ");
            }

            return catLabel;
        }

        // Both lists are cleared even when the term turns out to be blank.
        folderHits.Clear();
        fileHits.Clear();

        var term = searchTerm.Trim();
        if (string.IsNullOrEmpty(term))
        {
            return;
        }

        var lower = term.ToLowerInvariant();

        // Categories are visited in the order given. The caps count hits across all categories, so
        // the first categories can fill the lists before later ones are searched.
        foreach (var category in categoryIds)
        {
            // Cancellation is checked between categories and inside each enumeration, and it is
            // honoured by returning rather than throwing.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (IsCustomCategoryHiddenFromUi(category))
            {
                continue;
            }

            var segCat = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
            var rootDir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segCat, "");
            if (!Directory.Exists(rootDir))
            {
                continue;
            }

            var catLabel = CatLabel(category);

            // Once the folder cap is reached, later categories skip the folder walk but can still
            // add file hits.
            if (folderHits.Count < maxFolderHits)
            {
                // The outer try covers errors thrown while the enumeration advances, such as an
                // unreadable subtree; such an error ends this category's folder walk but keeps the
                // hits already added.
                try
                {
                    foreach (var subDir in Directory.EnumerateDirectories(rootDir, "*", SearchOption.AllDirectories))
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        // Checking before each item keeps the list at most maxFolderHits long.
                        if (folderHits.Count >= maxFolderHits)
                        {
                            break;
                        }

                        try
                        {
                            var name = new DirectoryInfo(subDir).Name;
                            if (!name.ToLowerInvariant().Contains(lower))
                            {
                                continue;
                            }

                            folderHits.Add(
                                new DashboardSearchResultItem
                                {
                                    Kind = DashboardSearchHitKind.Folder,
                                    Title = name,
                                    Subtitle = LokasiRelatif(rootDir, subDir, catLabel),
                                    CategoryId = category,
                                    FullPath = subDir
                                });
                        }
                        catch
                        {
                            // Lewati folder yang tidak bisa dibaca.
                        }
                    }
                }
                catch
                {
                    // Abaikan kesalahan traversal pada kategori ini.
                }
            }

            // The file pass mirrors the folder pass, with its own cap and its own handling of
            // errors.
            if (fileHits.Count < maxFileHits)
            {
                try
                {
                    foreach (var filePath in Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories))
                    {
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return;
                        }

                        if (fileHits.Count >= maxFileHits)
                        {
                            break;
                        }

                        try
                        {
                            var fi = new FileInfo(filePath);
                            if (!fi.Name.ToLowerInvariant().Contains(lower))
                            {
                                continue;
                            }

                            fileHits.Add(
                                new DashboardSearchResultItem
                                {
                                    Kind = DashboardSearchHitKind.File,
                                    Title = fi.Name,
                                    Subtitle = LokasiRelatif(rootDir, filePath, catLabel),
                                    CategoryId = category,
                                    FullPath = fi.FullName
                                });
                        }
                        catch
                        {
                            // Lewati berkas yang tidak bisa dibaca.
                        }
                    }
                }
                catch
                {
                    // Abaikan kesalahan traversal pada kategori ini.
                }
            }

            // When both caps are full, no further categories are visited.
            if (folderHits.Count >= maxFolderHits && fileHits.Count >= maxFileHits)
            {
                break;
            }
        }

        // Both lists end up ordered by title under current-culture, case-insensitive comparison,
        // not in the order they were found.
        folderHits.Sort(static (a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase));
        fileHits.Sort(static (a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>Favorit: berkas yang ditandai, yang terbaru ditambahkan di atas.</summary>
    public void LoadFavoritesInto(ObservableCollection<DokumenItem> target)
    {
        target.Clear();
        // A fresh FolderRepository is built here instead of using App.Folders.
        var folderRepo = new FolderRepository(_vaultRoot, _customCategories);
        // The folder lists are cached per category so that many favorites in one category load
        // that category's folders only once.
        var folderCache = new Dictionary<string, List<FolderRecord>>(StringComparer.Ordinal);

        List<FolderRecord> GetFolders(string cat)
        {
            if (!folderCache.TryGetValue(cat, out var list))
            {
                list = folderRepo.ListFolders(cat);
                folderCache[cat] = list;
            }

            return list;
        }

        string Label(string cat)
        {
            if (DocumentCategoryKeys.IsCustomCategory(cat) && _customCategories != null)
            {
                return _customCategories.TryGetDisplayName(cat) ?? cat;
            }

            return cat;
        }

        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The inner join drops favorites whose document row no longer exists. added_utc is
            // written in the round-trip "o" format, so sorting the text descending puts the newest
            // favorite first.
            cmd.CommandText =
                @"SELECT d.id, d.stored_relative_path, d.folder_id, d.category
FROM document_favorites f
INNER JOIN documents d ON d.id = f.document_id
ORDER BY f.added_utc DESC;";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetString(0);
                var rel = r.GetString(1);
                // A NULL folder_id means the document sits at the category root, and the
                // breadcrumb then shows only the category label.
                var folderId = r.IsDBNull(2) ? null : r.GetString(2);
                var cat = r.GetString(3);
                var flist = GetFolders(cat);
                var lokasi = FolderBreadcrumb.Build(folderId, flist, Label(cat));
                // Favorites whose file is missing on disk come back as null and are skipped.
                var item = BuildItemFromDisk(id, rel, lokasi);
                if (item != null)
                {
                    target.Add(item);
                }
            }
        }
    }

    /// <summary>Cari nama berkas di subset favorit (semua kategori).</summary>
    public void LoadSearchFavorites(ObservableCollection<DokumenItem> target, string searchTerm)
    {
        target.Clear();
        var term = searchTerm.Trim();
        if (string.IsNullOrEmpty(term))
        {
            return;
        }

        // The folder cache and label helper repeat those of LoadFavoritesInto, with the same
        // per-category caching.
        var folderRepo = new FolderRepository(_vaultRoot, _customCategories);
        var folderCache = new Dictionary<string, List<FolderRecord>>(StringComparer.Ordinal);
        List<FolderRecord> GetFolders(string cat)
        {
            if (!folderCache.TryGetValue(cat, out var list))
            {
                list = folderRepo.ListFolders(cat);
                folderCache[cat] = list;
            }

            return list;
        }

        string Label(string cat)
        {
            if (DocumentCategoryKeys.IsCustomCategory(cat) && _customCategories != null)
            {
                return _customCategories.TryGetDisplayName(cat) ?? cat;
            }

            return cat;
        }

        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The term is matched against the whole stored relative path, not only the file name,
            // so a term that occurs in a folder or category segment also matches.
            cmd.CommandText =
                @"SELECT d.id, d.stored_relative_path, d.folder_id, d.category
FROM document_favorites f
INNER JOIN documents d ON d.id = f.document_id
WHERE lower(d.stored_relative_path) LIKE lower('%' || $q || '%')
ORDER BY f.added_utc DESC;";
            cmd.Parameters.AddWithValue("$q", term);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetString(0);
                var rel = r.GetString(1);
                var folderId = r.IsDBNull(2) ? null : r.GetString(2);
                var cat = r.GetString(3);
                var flist = GetFolders(cat);
                var lokasi = FolderBreadcrumb.Build(folderId, flist, Label(cat));
                var item = BuildItemFromDisk(id, rel, lokasi);
                if (item != null)
                {
                    target.Add(item);
                }
            }
        }
    }

    /// <summary>
    /// Accepts a row id or the full path of a file in the vault. It returns true only when a row
    /// was written; an insert skipped by OR IGNORE because of a constraint, or an id that can't be
    /// resolved, gives false.
    /// </summary>
    public bool TryAddFavorite(string documentId)
    {
        if (!TryResolveDbIdFromPathOrGuid(documentId, out var dbId))
        {
            return false;
        }

        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                @"INSERT OR IGNORE INTO document_favorites (document_id, added_utc)
VALUES ($id, $utc);";
            cmd.Parameters.AddWithValue("$id", dbId);
            // The round-trip "o" format keeps the text ordering of added_utc in time order, which
            // the favorites ORDER BY relies on.
            cmd.Parameters.AddWithValue("$utc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    /// <summary>
    /// Returns true when at least one favorite row was deleted; an id that can't be resolved, or a
    /// document that isn't a favorite, gives false.
    /// </summary>
    public bool RemoveFavorite(string documentId)
    {
        if (!TryResolveDbIdFromPathOrGuid(documentId, out var dbId))
        {
            return false;
        }

        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM document_favorites WHERE document_id = $id;";
            cmd.Parameters.AddWithValue("$id", dbId);
            return cmd.ExecuteNonQuery() > 0;
        }
    }

    public bool IsFavorite(string documentId)
    {
        if (!TryResolveDbIdFromPathOrGuid(documentId, out var dbId))
        {
            return false;
        }

        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM document_favorites WHERE document_id = $id;";
            cmd.Parameters.AddWithValue("$id", dbId);
            // ExecuteScalar yields null when no favorite row exists for this document.
            return cmd.ExecuteScalar() != null;
        }
    }

    /// <summary>
    /// Counts every row in document_favorites without joining documents or checking files, so the
    /// number can differ from what LoadFavoritesInto lists.
    /// </summary>
    public int CountFavorites()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM document_favorites;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    public void ImportFiles(
        IEnumerable<string> sourcePaths,
        string category,
        string? folderId,
        CancellationToken cancellationToken = default)
    {
        // Files are imported one at a time, and cancellation is checked before each one; files
        // imported before a cancel or a failure stay in the vault.
        foreach (var path in sourcePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ImportFile(path, category, folderId, cancellationToken);
        }
    }

    /// <summary>
    /// Mengimpor isi folder di sistem berkas (dengan subfolder), mempertahankan struktur relatif di bawah folder sumber.
    /// Subfolder yang sama tidak di-duplikasi; folder sumber menjadi root segmen pertama di bawah induk tujuan.
    /// </summary>
    /// <returns>Jumlah berkas yang berhasil diimpor, dan berapa berkas yang dilewati oleh filter per kategori.</returns>
    public (int imported, int skipped) ImportDirectory(
        string sourceRootDirectory,
        string category,
        string? vaultBaseFolderId,
        IProgress<ImportDirectoryProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Folder rows for the imported tree are created through this repository as files are
        // reached.
        var folderRepo = new FolderRepository(_vaultRoot, _customCategories);
        // The trailing separator is trimmed so that DirectoryInfo.Name yields the last segment.
        // Example: "C:\Data\Scan\" gives "Scan".
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sourceRootDirectory));
        if (!Directory.Exists(fullRoot))
        {
            throw new DirectoryNotFoundException("Folder tidak ditemukan: " + sourceRootDirectory);
        }

        // The source folder's own name becomes the top folder under vaultBaseFolderId;
        // "ImportedFolder" is used when the name is blank.
        var segmentName = new DirectoryInfo(fullRoot).Name;
        if (string.IsNullOrWhiteSpace(segmentName))
        {
            segmentName = "ImportedFolder";
        }

        // Every path is collected before any copy starts, so the total is known for progress. The
        // braces keep the scan counter local to the scan.
        var allFiles = new List<string>();
        {
            var countingScanned = 0;
            foreach (var path in Directory.EnumerateFiles(fullRoot, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                allFiles.Add(path);
                countingScanned++;
                // During the scan, progress is reported for the first file and then every 200th.
                // Example: 450 files give reports at 1, 200 and 400.
                if (progress != null && (countingScanned == 1 || countingScanned % 200 == 0))
                {
                    progress.Report(new ImportDirectoryProgress
                    {
                        Phase = ImportDirectoryPhase.Scanning,
                        CountingFilesFound = countingScanned,
                        TotalFiles = 0
                    });
                }
            }
        }

        // One report carries the final count before copying starts.
        progress?.Report(new ImportDirectoryProgress
        {
            Phase = ImportDirectoryPhase.Counting,
            CountingFilesFound = allFiles.Count,
            TotalFiles = allFiles.Count
        });

        var imported = 0;
        var skipped = 0;
        var total = allFiles.Count;
        for (var i = 0; i < allFiles.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sourcePath = allFiles[i];
            var relFile = Path.GetRelativePath(fullRoot, sourcePath);
            var fileNumber = i + 1;
            // With 120 files or fewer, every file is reported; otherwise only the first, the last
            // and every 40th. Example: 500 files give 1, 40, 80, …, 480 and 500.
            if (progress != null && (total <= 120 || fileNumber == 1 || fileNumber == total || fileNumber % 40 == 0))
            {
                progress.Report(new ImportDirectoryProgress
                {
                    Phase = ImportDirectoryPhase.Importing,
                    CurrentIndex = fileNumber,
                    TotalFiles = total,
                    CurrentRelativePath = relFile,
                    ImportedSoFar = imported,
                    SkippedSoFar = skipped,
                    CurrentFileBytesRead = 0,
                    CurrentFileBytesTotal = 0
                });
            }

            // Files rejected by the category filter are counted as skipped. Because the folder
            // rows are created further down, a folder that holds only rejected files gets no row.
            if (!DocumentImportFilters.IsAllowed(category, sourcePath))
            {
                skipped++;
                continue;
            }

            var fileDir = Path.GetDirectoryName(sourcePath)!;
            var relativeSubdir = Path.GetRelativePath(fullRoot, fileDir);
            // Called for every file: the top segment first, then each directory segment in turn.
            // Example: Scan\A\B\x.pdf goes through Scan, then A, then B, each created under the
            // one before it or reused if it already exists.
            string? parentFolderId = folderRepo.GetOrCreateSubfolder(category, vaultBaseFolderId, segmentName);

            // GetRelativePath returns "." for a file directly in the source root, and such a file
            // lands in the top folder.
            if (!string.IsNullOrEmpty(relativeSubdir) && relativeSubdir != ".")
            {
                foreach (var seg in relativeSubdir.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
                {
                    parentFolderId = folderRepo.GetOrCreateSubfolder(category, parentFolderId, seg);
                }
            }

            // The size is read once here on a best-effort basis; 0 is used when the read fails.
            // Passing it as a hint saves ImportFile from reading the length again.
            var fileSize = 0L;
            try
            {
                fileSize = new FileInfo(sourcePath).Length;
            }
            catch
            {
                // Tetap lanjutkan dengan ukuran 0.
            }

            // Each file gets a Progress<long> that wraps byte counts into directory-level reports.
            // Progress<T> posts to the context captured when it is created, so a callback can run
            // after the loop has moved on, and it reads imported and skipped as they are at that
            // moment, because the lambda captures the variables.
            IProgress<long>? fileBytesProgress = progress == null
                ? null
                : new Progress<long>(bytesRead =>
                {
                    progress.Report(new ImportDirectoryProgress
                    {
                        Phase = ImportDirectoryPhase.Importing,
                        CurrentIndex = fileNumber,
                        TotalFiles = total,
                        CurrentRelativePath = relFile,
                        ImportedSoFar = imported,
                        SkippedSoFar = skipped,
                        CurrentFileBytesRead = bytesRead,
                        CurrentFileBytesTotal = fileSize,
                    });
                });

            // Any exception from ImportFile stops the whole directory import; imported is counted
            // only after the copy and insert succeed.
            ImportFile(sourcePath, category, parentFolderId, cancellationToken, fileSize, fileBytesProgress);
            imported++;
        }

        return (imported, skipped);
    }

    public void ImportFile(
        string sourcePath,
        string category,
        string? folderId,
        CancellationToken cancellationToken = default,
        long sourceFileSizeHint = -1,
        IProgress<long>? fileBytesReadProgress = null)
    {
        // The source must exist before anything is created in the vault.
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("File tidak ditemukan.", sourcePath);
        }

        // The favorites category can't hold files, so importing into it throws.
        if (DocumentCategoryKeys.IsFavoritesCategory(category))
        {
            throw new InvalidOperationException("Tidak dapat mengimpor ke kategori Favorit.");
        }

        // "N" format: 32 lower-case hex digits with no hyphens, the id form the class uses for
        // every row it creates.
        var id = Guid.NewGuid().ToString("N");
        var originalFileName = Path.GetFileName(sourcePath);
        var folderRepo = new FolderRepository(_vaultRoot, _customCategories);
        // The category's folder list is needed to turn folderId into the relative folder segment.
        var folders = folderRepo.ListFolders(category);
        var segCat = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        var segFold = VaultStoragePaths.BuildFolderRelativePath(folderId, folders);
        var targetDir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segCat, segFold);
        // Creates the whole target directory chain if it doesn't exist yet.
        Directory.CreateDirectory(targetDir);
        // A unique leaf name comes from VaultStoragePaths so that an existing file isn't
        // overwritten; the copy also opens its destination with CreateNew, which throws if the
        // name is already taken.
        var leaf = VaultStoragePaths.MakeUniqueLeafFileName(targetDir, originalFileName);
        var destPath = Path.Combine(targetDir, leaf);
        // A hint of 0 or more is used as given; the default -1 makes the method read the length
        // from disk.
        var bytesHint = sourceFileSizeHint >= 0 ? sourceFileSizeHint : new FileInfo(sourcePath).Length;
        // The file is copied before the row is inserted, so a failed or cancelled copy leaves no
        // row behind.
        CopyFileWithPoolingAndProgress(sourcePath, destPath, cancellationToken, fileBytesReadProgress, bytesHint);

        var storedRelativePath = VaultStoragePaths.CombineStoredRelativePath(segCat, segFold, leaf);
        var createdUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // original_file_name and extension are stored empty and size_bytes as 0; listings take the
        // name, size and date from the file on disk. created_utc and updated_utc share one
        // timestamp.
        cmd.CommandText =
            @"INSERT INTO documents (id, original_file_name, stored_relative_path, category, extension, size_bytes, created_utc, updated_utc, folder_id)
VALUES ($id, '', $rel, $cat, '', 0, $c, $c, $fid);";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$rel", storedRelativePath);
        cmd.Parameters.AddWithValue("$cat", category);
        cmd.Parameters.AddWithValue("$c", createdUtc);
        // A null folderId is stored as SQL NULL, meaning the category root.
        cmd.Parameters.AddWithValue("$fid", folderId ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Berkas kosong baru (sesuai <paramref name="extension"/>) di brankas.
    /// </summary>
    /// <returns>GUID dokumen baru.</returns>
    public string CreateNewEmptyDocument(string category, string? folderId, string extension)
    {
        if (DocumentCategoryKeys.IsFavoritesCategory(category))
        {
            throw new InvalidOperationException("Tidak dapat membuat berkas di mode Favorit.");
        }

        // Accepts "docx" or ".docx"; both become ".docx".
        var suf = extension.StartsWith('.') ? extension : "." + extension;
        // The filter is given a placeholder name ending in the suffix, so the decision rests on
        // the suffix alone.
        if (!DocumentImportFilters.IsAllowed(category, "dummy" + suf))
        {
            throw new InvalidOperationException(
                "Ekstensi «" + suf + "» tidak diizinkan untuk kategori ini.");
        }

        // Every new document starts from this base name; if it is taken in the target folder,
        // MakeUniqueLeafFileName supplies another.
        var leafTemplate = "Dokumen baru" + suf;
        var folderRepo = new FolderRepository(_vaultRoot, _customCategories);
        var folders = folderRepo.ListFolders(category);
        var segCat = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        var segFold = VaultStoragePaths.BuildFolderRelativePath(folderId, folders);
        var targetDir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segCat, segFold);
        Directory.CreateDirectory(targetDir);
        var leaf = VaultStoragePaths.MakeUniqueLeafFileName(targetDir, leafTemplate);
        var destPath = Path.Combine(targetDir, leaf);
        // The initial content comes from NewDocumentTemplateContent for this suffix; the leaf name
        // is unique at this point, so no existing file is overwritten.
        var bytes = NewDocumentTemplateContent.GetBytes(suf);
        File.WriteAllBytes(destPath, bytes);

        var storedRelativePath = VaultStoragePaths.CombineStoredRelativePath(segCat, segFold, leaf);
        var createdUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // The id is generated after the file is written and is returned so the caller can open or
        // select the new row.
        var id = Guid.NewGuid().ToString("N");

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            @"INSERT INTO documents (id, original_file_name, stored_relative_path, category, extension, size_bytes, created_utc, updated_utc, folder_id)
VALUES ($id, '', $rel, $cat, '', 0, $c, $c, $fid);";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$rel", storedRelativePath);
        cmd.Parameters.AddWithValue("$cat", category);
        cmd.Parameters.AddWithValue("$c", createdUtc);
        cmd.Parameters.AddWithValue("$fid", folderId ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
        return id;
    }

    public DocumentFolderOperationResult MoveDocumentToFolder(string documentId, string category, string? newFolderId)
    {
        // The document must resolve inside the given category; the path form works only if the
        // file's relative path is already registered.
        if (!TryResolveDbIdAndStoredRelForCategory(documentId, category, out var dbId, out var oldRelativePath))
        {
            throw new InvalidOperationException("Dokumen tidak ditemukan.");
        }

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        // A null target means the category root; a non-null target must be a folder row in the
        // same category.
        if (newFolderId != null)
        {
            using var checkCmd = conn.CreateCommand();
            checkCmd.CommandText =
                "SELECT COUNT(*) FROM folders WHERE id = $id AND category = $cat;";
            checkCmd.Parameters.AddWithValue("$id", newFolderId);
            checkCmd.Parameters.AddWithValue("$cat", category);
            if (Convert.ToInt64(checkCmd.ExecuteScalar()) == 0)
            {
                throw new InvalidOperationException("Folder tujuan tidak valid.");
            }
        }

        var folderRepo = new FolderRepository(_vaultRoot, _customCategories);
        var folders = folderRepo.ListFolders(category);
        var segCat = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        var segFold = VaultStoragePaths.BuildFolderRelativePath(newFolderId, folders);
        var dir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segCat, segFold);
        Directory.CreateDirectory(dir);
        // A move keeps the file name, so a name clash in the target folder throws instead of
        // choosing a new name.
        var fileName = Path.GetFileName(oldRelativePath);
        var newRel = VaultStoragePaths.CombineStoredRelativePath(segCat, segFold, fileName);

        var oldFull = Path.Combine(_vaultRoot, oldRelativePath);
        var newFull = Path.Combine(_vaultRoot, newRel);
        // When the file is missing on disk, only the row is updated. The case-insensitive
        // comparison turns a move into the same folder into a no-op on disk.
        if (File.Exists(oldFull) && !string.Equals(Path.GetFullPath(oldFull), Path.GetFullPath(newFull), StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(newFull))
            {
                throw new IOException(
                    "Sudah ada berkas dengan nama yang sama di folder tujuan.");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(newFull)!);
            // overwrite false makes File.Move throw if a file appears at the target after the
            // check above.
            File.Move(oldFull, newFull, overwrite: false);
        }

        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"UPDATE documents
SET folder_id = $fid, stored_relative_path = $rel
WHERE id = $id AND category = $cat;";
        cmd.Parameters.AddWithValue("$fid", newFolderId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$rel", newRel);
        cmd.Parameters.AddWithValue("$id", dbId);
        cmd.Parameters.AddWithValue("$cat", category);
        // The row changes after the file has moved, and exactly one row must be affected.
        if (cmd.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("Gagal memperbarui dokumen.");
        }

        // A move never renames, so both names are the original file name.
        return new DocumentFolderOperationResult(false, fileName, fileName);
    }

    public DocumentFolderOperationResult CopyDocumentToFolder(string sourceDocumentId, string category, string? targetFolderId)
    {
        // Only the source's stored path is needed; the copy gets a new row id of its own.
        if (!TryResolveDbIdAndStoredRelForCategory(sourceDocumentId, category, out _, out var storedSrcRel))
        {
            throw new InvalidOperationException("Dokumen tidak ditemukan.");
        }

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        if (targetFolderId != null)
        {
            using var checkCmd = conn.CreateCommand();
            checkCmd.CommandText =
                "SELECT COUNT(*) FROM folders WHERE id = $id AND category = $cat;";
            checkCmd.Parameters.AddWithValue("$id", targetFolderId);
            checkCmd.Parameters.AddWithValue("$cat", category);
            if (Convert.ToInt64(checkCmd.ExecuteScalar()) == 0)
            {
                throw new InvalidOperationException("Folder tujuan tidak valid.");
            }
        }

        var fileName = Path.GetFileName(storedSrcRel);
        var folderRepo = new FolderRepository(_vaultRoot, _customCategories);
        var folders = folderRepo.ListFolders(category);
        var segCat = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        var segFold = VaultStoragePaths.BuildFolderRelativePath(targetFolderId, folders);
        var dir = VaultStoragePaths.GetFilesDirectoryForFolder(_vaultRoot, segCat, segFold);
        Directory.CreateDirectory(dir);
        var newId = Guid.NewGuid().ToString("N");
        // Unlike a move, a copy takes a unique name, so copying into the same folder succeeds
        // under a different name.
        var copyLeaf = VaultStoragePaths.MakeUniqueLeafFileName(dir, fileName);
        var newRel = VaultStoragePaths.CombineStoredRelativePath(segCat, segFold, copyLeaf);
        var oldFull = Path.Combine(_vaultRoot, storedSrcRel);
        var newFull = Path.Combine(_vaultRoot, newRel);
        // A missing source throws after the target directory has been created.
        if (!File.Exists(oldFull))
        {
            throw new FileNotFoundException("Berkas sumber tidak ada di vault.", oldFull);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(newFull)!);
        // File.Copy is used here, with no byte progress and no cancellation during the copy.
        File.Copy(oldFull, newFull, overwrite: false);

        var createdUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            @"INSERT INTO documents (id, original_file_name, stored_relative_path, category, extension, size_bytes, created_utc, updated_utc, folder_id)
VALUES ($id, '', $rel, $cat, '', 0, $c, $c, $fid);";
        cmd.Parameters.AddWithValue("$id", newId);
        cmd.Parameters.AddWithValue("$rel", newRel);
        cmd.Parameters.AddWithValue("$cat", category);
        cmd.Parameters.AddWithValue("$c", createdUtc);
        cmd.Parameters.AddWithValue("$fid", targetFolderId ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
        // Example: if "a.pdf" already exists in the target, copyLeaf differs from it and the
        // result is (true, copyLeaf, "a.pdf"); without a clash it is (false, "a.pdf", "a.pdf").
        return new DocumentFolderOperationResult(!string.Equals(copyLeaf, fileName, StringComparison.Ordinal), copyLeaf, fileName);
    }

    /// <summary>Berkas di folder-folder yang dicantumkan saja (satu kategori).</summary>
    public List<(string FileId, string FolderId)> ListDocumentsInFolderIds(string category, HashSet<string> folderIds)
    {
        var list = new List<(string FileId, string FolderId)>();
        // An empty id set returns an empty list without touching the database.
        if (folderIds.Count == 0)
        {
            return list;
        }

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The set is copied to a list so that each id has a fixed index for its $fN placeholder.
        var folderIdList = folderIds.ToList();
        var sb = new StringBuilder(
            "SELECT id, folder_id FROM documents WHERE category = $cat AND folder_id IN (");
        for (var i = 0; i < folderIdList.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            sb.Append("$f").Append(i);
        }

        sb.Append(')');
        cmd.CommandText = sb.ToString();
        cmd.Parameters.AddWithValue("$cat", category);
        for (var i = 0; i < folderIdList.Count; i++)
        {
            cmd.Parameters.AddWithValue("$f" + i, folderIdList[i]);
        }

        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var fileId = r.GetString(0);
            // Rows whose folder id reads as NULL or empty are not added to the result.
            var fid = r.IsDBNull(1) ? "" : r.GetString(1);
            if (!string.IsNullOrEmpty(fid))
            {
                list.Add((fileId, fid));
            }
        }

        return list;
    }

    public void RenameDocument(string documentId, string category, string newOriginalFileName)
    {
        // The new name is trimmed; an empty result throws.
        newOriginalFileName = newOriginalFileName.Trim();
        if (string.IsNullOrEmpty(newOriginalFileName))
        {
            throw new ArgumentException("Nama berkas tidak boleh kosong.");
        }

        // Any character that is invalid in a file name, path separators included, is rejected, so
        // a rename can't move the file to another folder.
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            if (newOriginalFileName.Contains(invalid))
            {
                throw new ArgumentException($"Nama berkas tidak boleh mengandung karakter: {invalid}");
            }
        }

        var vaultFull = Path.GetFullPath(_vaultRoot);

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        string? storedRel;
        var metaKeyIsPathOnly = false;

        // Path form: the relative path is derived from the given path with no row lookup, and the
        // update further down is keyed on that path instead of an id.
        if (File.Exists(documentId))
        {
            var fileFullPath = Path.GetFullPath(documentId);
            storedRel = NormalizeStoredRelativePath(Path.GetRelativePath(vaultFull, fileFullPath));
            if (storedRel.StartsWith("..", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Berkas di luar brankas.");
            }

            metaKeyIsPathOnly = true;
        }
        else
        {
            using var getCmd = conn.CreateCommand();
            getCmd.CommandText = "SELECT stored_relative_path FROM documents WHERE id = $id AND category = $cat;";
            getCmd.Parameters.AddWithValue("$id", documentId);
            getCmd.Parameters.AddWithValue("$cat", category);
            using var r = getCmd.ExecuteReader();
            if (!r.Read())
            {
                throw new InvalidOperationException("Dokumen tidak ditemukan.");
            }

            storedRel = NormalizeStoredRelativePath(r.GetString(0));
        }

        // The old extension is appended when the new name has none. Example: stored
        // "files\x\Laporan.pdf" renamed to "Ringkas" becomes "Ringkas.pdf", while "Ringkas.docx"
        // keeps .docx.
        var extOld = Path.GetExtension(storedRel);
        var targetName = newOriginalFileName;
        if (string.IsNullOrEmpty(Path.GetExtension(targetName)) && !string.IsNullOrEmpty(extOld))
        {
            targetName += extOld.StartsWith('.') ? extOld : "." + extOld;
        }

        // The path form renames the file exactly as given; the id form combines the stored path
        // with the vault root.
        var fullOldPath = metaKeyIsPathOnly
            ? Path.GetFullPath(documentId)
            : Path.Combine(vaultFull, storedRel);
        var oldFolderAbs = Path.GetDirectoryName(fullOldPath)!;
        // If the file is missing on disk, the stored path stays unchanged, and the update below
        // writes the same value back.
        string? newRelForMeta = storedRel;

        if (File.Exists(fullOldPath))
        {
            var oldName = Path.GetFileName(fullOldPath);
            string finalFull;
            // Names that differ only in case are handled by the first branch: an identical name
            // needs no move, and a change of case goes through a temporary name, so the file is
            // never moved onto a name the file system treats as itself.
            if (string.Equals(oldName, targetName, StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(oldName, targetName, StringComparison.Ordinal))
                {
                    finalFull = fullOldPath;
                }
                else
                {
                    var tempPath = Path.Combine(oldFolderAbs, Guid.NewGuid().ToString("N") + ".tmp_rename");
                    File.Move(fullOldPath, tempPath);
                    finalFull = Path.Combine(oldFolderAbs, targetName);
                    File.Move(tempPath, finalFull);
                }
            }
            else
            {
                // When another file already has the target name, MakeUniqueLeafFileName supplies a
                // different one in the same folder.
                var nameToUse = File.Exists(Path.Combine(oldFolderAbs, targetName))
                    ? VaultStoragePaths.MakeUniqueLeafFileName(oldFolderAbs, targetName)
                    : targetName;
                finalFull = Path.Combine(oldFolderAbs, nameToUse);
                // If the chosen name resolves to the current file, ignoring case, the move is
                // skipped.
                if (!string.Equals(Path.GetFullPath(fullOldPath), Path.GetFullPath(finalFull), StringComparison.OrdinalIgnoreCase))
                {
                    File.Move(fullOldPath, finalFull, overwrite: false);
                }
            }

            // The stored path is recomputed from the final file path, so it reflects any unique
            // name that was chosen.
            newRelForMeta = NormalizeStoredRelativePath(Path.GetRelativePath(vaultFull, finalFull));
        }

        using var cmd = conn.CreateCommand();
        cmd.Parameters.AddWithValue("$rel", newRelForMeta);
        cmd.Parameters.AddWithValue("$cat", category);
        // The path form updates every row in the category with the old path and doesn't check the
        // count; the id form must update exactly one row or it throws.
        if (metaKeyIsPathOnly)
        {
            cmd.CommandText =
                "UPDATE documents SET stored_relative_path = $rel WHERE category = $cat AND stored_relative_path = $oldRel;";
            cmd.Parameters.AddWithValue("$oldRel", storedRel);
            cmd.ExecuteNonQuery();
        }
        else
        {
            cmd.CommandText =
                "UPDATE documents SET stored_relative_path = $rel WHERE id = $id AND category = $cat;";
            cmd.Parameters.AddWithValue("$id", documentId);
            if (cmd.ExecuteNonQuery() != 1)
            {
                throw new InvalidOperationException("Gagal memperbarui metadata.");
            }
        }
    }

    /// <summary>
    /// Hanya mendaftarkan subfolder ke tabel <c>folders</c> dari struktur di sistem berkas. Tidak ada berkas yang dimasukkan.
    /// </summary>
    public void SyncFoldersOnlyFromDisk(string category, IProgress<SyncDiskProgress>? progress = null)
    {
        progress?.Report(new SyncDiskProgress { Phase = SyncDiskPhase.Preparing });
        // A mutable copy of the category's folders: TryResolveSubfolder appends any folders it
        // creates, so later lookups in the walk find them.
        var folderList = new List<FolderRecord>(new FolderRepository(_vaultRoot, _customCategories).ListFolders(category));
        var repo = new FolderRepository(_vaultRoot, _customCategories);
        var segCat = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        // The category root is built here as vault\files\segment, and a missing directory ends the
        // sync with nothing done.
        var catRootDir = Path.Combine(_vaultRoot, "files", segCat);
        if (!Directory.Exists(catRootDir))
        {
            return;
        }

        progress?.Report(new SyncDiskProgress { Phase = SyncDiskPhase.MappingFolders });
        // The walk starts with a null parent, so first-level directories map to top-level folder
        // rows.
        SyncFoldersOnlyWalk(catRootDir, null, folderList, repo, category);
    }

    /// <summary>Menyamakan subfolder dan mendaftarkan berkas dari disk di seluruh folder kategori.</summary>
    public (int registered, int skipped) RegisterOrphanFilesOnDisk(string category, IProgress<SyncDiskProgress>? progress = null)
    {
        var segCat = VaultStoragePaths.GetCategoryStorageSegment(category, _customCategories);
        var rootDirFull = Path.Combine(_vaultRoot, "files", segCat);
        // A category with no directory on disk returns (0, 0).
        if (!Directory.Exists(rootDirFull))
        {
            return (0, 0);
        }

        return RegisterOrphanFilesOnDiskImpl(category, rootDirFull, null, progress);
    }

    /// <summary>Menyamakan subfolder dan mendaftarkan berkas yatim dari folder pada disk yang berpadanan dengan <paramref name="folderId"/> baris ini.</summary>
    public (int registered, int skipped) RegisterOrphanFilesOnDiskUnderFolder(
        string category,
        string folderId,
        IProgress<SyncDiskProgress>? progress = null)
    {
        var repo = new FolderRepository(_vaultRoot, _customCategories);
        // The folder's directory comes from FolderRepository; creating it when missing gives the
        // walk an empty directory to enumerate instead of an error.
        var rootDirFull = repo.GetFolderFilesDirectory(category, folderId);
        if (!Directory.Exists(rootDirFull))
        {
            // Baris folder ada, tetapi direktori fisik belum dibuat (folder baru belum punya berkas, dsb.).
            Directory.CreateDirectory(rootDirFull);
        }

        return RegisterOrphanFilesOnDiskImpl(category, rootDirFull, folderId, progress);
    }

    private (int registered, int skipped) RegisterOrphanFilesOnDiskImpl(
        string category,
        string rootDirFull,
        string? walkFolderId,
        IProgress<SyncDiskProgress>? progress)
    {
        // The phases run in a fixed order: Preparing, MappingFolders, Counting, then Registering.
        progress?.Report(new SyncDiskProgress { Phase = SyncDiskPhase.Preparing });
        var folderList = new List<FolderRecord>(new FolderRepository(_vaultRoot, _customCategories)
            .ListFolders(category));
        var repo = new FolderRepository(_vaultRoot, _customCategories);

        progress?.Report(new SyncDiskProgress { Phase = SyncDiskPhase.MappingFolders });
        // Folder rows are synced through FolderRepository before the transaction opens, so they
        // aren't undone if registration later fails.
        SyncFoldersOnlyWalk(rootDirFull, walkFolderId, folderList, repo, category);

        progress?.Report(new SyncDiskProgress { Phase = SyncDiskPhase.Counting });
        // The total counts every file, including those the filter will skip, so processed can
        // reach it exactly.
        var totalFiles = CountFilesRecursive(rootDirFull);

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        // Every document insert and update runs in this one transaction, so a failure anywhere in
        // the walk rolls back all row changes. Folder rows created during the walk go through
        // FolderRepository, not through commands on this transaction.
        using var tx = conn.BeginTransaction();
        {
            int registered = 0;
            int skipped = 0;
            var processed = 0;
            // MinValue lets the first unforced report pass the time check.
            var lastReportUtc = DateTime.MinValue;
            string? lastPathShown = null;

            void ReportRegistering(bool force = false)
            {
                if (progress == null)
                {
                    return;
                }

                var now = DateTime.UtcNow;
                // Unforced reports are limited to one per 100 ms while files remain. Example: ten
                // files processed within 30 ms give at most one report, but reaching the total
                // always reports.
                if (!force && processed < totalFiles && (now - lastReportUtc).TotalMilliseconds < 100)
                {
                    return;
                }

                lastReportUtc = now;
                progress.Report(new SyncDiskProgress
                {
                    Phase = SyncDiskPhase.Registering,
                    TotalFiles = totalFiles,
                    CurrentIndex = processed,
                    RegisteredSoFar = registered,
                    SkippedSoFar = skipped,
                    CurrentPath = lastPathShown
                });
            }

            try
            {
                // A forced report before the walk shows 0 of the total; the one after the commit
                // shows the final counts.
                ReportRegistering(true);
                RegisterWalk(rootDirFull, walkFolderId, folderList, repo, category, conn, tx, ref registered, ref skipped, ref processed,
                    ref lastPathShown, ReportRegistering);
                tx.Commit();
                ReportRegistering(true);
            }
            catch
            {
                // A failed rollback is ignored so that the original exception is the one rethrown.
                try
                {
                    tx.Rollback();
                }
                catch
                {
                    // Abaikan.
                }

                throw;
            }

            return (registered, skipped);
        }
    }

    private static void SyncFoldersOnlyWalk(
        string dirFull,
        string? parentFolderId,
        List<FolderRecord> folderList,
        FolderRepository folderRepo,
        string category)
    {
        // Depth-first: each directory's row is resolved before its children, and a directory that
        // can't be resolved is skipped with its whole subtree.
        foreach (var subDir in Directory.GetDirectories(dirFull))
        {
            if (!TryResolveSubfolder(subDir, parentFolderId, folderList, folderRepo, category, out var child))
            {
                continue;
            }

            SyncFoldersOnlyWalk(subDir, child.Id, folderList, folderRepo, category);
        }
    }

    /// <summary>Mencari baris folder untuk subdirektori di disk; membuatnya jika belum ada.</summary>
    private static bool TryResolveSubfolder(
        string subDirPath,
        string? parentFolderId,
        List<FolderRecord> folderList,
        FolderRepository folderRepo,
        string category,
        out FolderRecord child)
    {
        // null! satisfies the out parameter on the false paths; callers read child only when true
        // is returned.
        child = null!;
        // For a directory path, GetFileName yields its last segment, which is trimmed before
        // matching or creating.
        var seg = Path.GetFileName(subDirPath)?.Trim();
        if (string.IsNullOrEmpty(seg))
        {
            return false;
        }

        // The match needs the same parent and a name equal after trimming, ignoring case; if there
        // are duplicates, the first one in the list wins.
        var existing = folderList.FirstOrDefault(f => f.ParentId == parentFolderId && FolderNamesMatch(f.Name, seg));
        if (existing != null)
        {
            child = existing;
            return true;
        }

        try
        {
            // Any exception from CreateFolder is swallowed and the directory counts as unresolved.
            var newId = folderRepo.CreateFolder(seg, parentFolderId, category);
            // The new record is added to the shared list so that later siblings and descendants in
            // this walk find it.
            child = new FolderRecord { Id = newId, Name = seg.Trim(), ParentId = parentFolderId };
            folderList.Add(child);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void RegisterWalk(
        string dirFull,
        string? folderId,
        List<FolderRecord> folderList,
        FolderRepository folderRepo,
        string category,
        SqliteConnection conn,
        SqliteTransaction tx,
        ref int registered,
        ref int skipped,
        ref int processed,
        ref string? lastPathShown,
        Action<bool> reportRegistering)
    {
        // Files directly in this directory are handled before the walk goes into its
        // subdirectories.
        foreach (var filePath in Directory.GetFiles(dirFull))
        {
            // Files rejected by the category filter count as skipped and processed, so progress
            // still moves forward.
            if (!DocumentImportFilters.IsAllowed(category, filePath))
            {
                skipped++;
                processed++;
                lastPathShown = Path.GetRelativePath(_vaultRoot, filePath);
                reportRegistering(false);
                continue;
            }

            // The path is taken relative to the vault root and stored in that form.
            var rel = Path.GetRelativePath(_vaultRoot, filePath);
            // A directory part containing ".." points outside the vault, so the file is skipped.
            if ((Path.GetDirectoryName(rel) ?? "").Contains("..", StringComparison.Ordinal))
            {
                skipped++;
                processed++;
                lastPathShown = rel;
                reportRegistering(false);
                continue;
            }

            // The lookup ignores case and separator style, so a row stored with different slashes
            // or casing still counts as this file.
            if (TryGetDocumentByNormalizedPath(conn, tx, rel, out var docId, out var existingFolderId, out var storedCategory))
            {
                // Aplikasi punya metadata di DB; cocokkan kategori + folder dari path agar konsisten.
                // Kategori harus ikut disinkronkan, jika tidak item bisa tidak muncul di kategori tujuan.
                var changed = false;
                // A differing category updates both category and folder; otherwise only a
                // differing folder is updated. Either change counts as registered, while a row
                // that already matches counts as skipped.
                if (!string.Equals(storedCategory, category, StringComparison.Ordinal))
                {
                    UpdateDocumentCategoryAndFolder(conn, tx, docId, category, folderId);
                    changed = true;
                }
                else if (!FolderIdsEqual(existingFolderId, folderId))
                {
                    UpdateDocumentFolderId(conn, tx, docId, folderId);
                    changed = true;
                }

                if (changed)
                {
                    registered++;
                }
                else
                {
                    skipped++;
                }

                processed++;
                lastPathShown = rel;
                reportRegistering(false);
                continue;
            }

            // A file with no matching row gets a new row inside the transaction.
            InsertDocumentRowFromExistingFile(conn, tx, category, folderId, rel);
            registered++;
            processed++;
            lastPathShown = rel;
            reportRegistering(false);
        }

        foreach (var subDir in Directory.GetDirectories(dirFull))
        {
            // When a subdirectory can't be resolved, its files are counted as skipped and
            // processed, and a forced report keeps progress level with the total.
            if (!TryResolveSubfolder(subDir, folderId, folderList, folderRepo, category, out var child))
            {
                var fileCount = CountFilesRecursive(subDir);
                skipped += fileCount;
                processed += fileCount;
                lastPathShown = Path.GetRelativePath(_vaultRoot, subDir);
                reportRegistering(true);
                continue;
            }

            // Recursion shares the same counters by ref, so totals accumulate across the whole
            // tree.
            RegisterWalk(subDir, child.Id, folderList, folderRepo, category, conn, tx, ref registered, ref skipped, ref processed, ref lastPathShown, reportRegistering);
        }
    }

    private static bool FolderNamesMatch(string nameInDb, string segmentFromDisk)
    {
        // A blank segment never matches, whatever the name in the database.
        var trimmedSegment = segmentFromDisk.Trim();
        return trimmedSegment.Length > 0 && string.Equals(nameInDb.Trim(), trimmedSegment, StringComparison.OrdinalIgnoreCase);
    }

    private static int CountFilesRecursive(string directory)
    {
        // An error in a directory stops counting there but keeps the files already counted; errors
        // in deeper directories are caught by their own calls.
        var total = 0;
        try
        {
            total += Directory.GetFiles(directory).Length;
            foreach (var d in Directory.GetDirectories(directory))
            {
                total += CountFilesRecursive(d);
            }
        }
        catch
        {
            // Lewati folder yang tidak bisa dibaca.
        }

        return total;
    }

    private static bool TryGetDocumentByNormalizedPath(
        SqliteConnection conn,
        SqliteTransaction tx,
        string relativePath,
        out string docId,
        out string? existingFolderId,
        out string storedCategory)
    {
        docId = "";
        existingFolderId = null;
        storedCategory = "";
        using var cmd = conn.CreateCommand();
        // Commands on a connection with an active Microsoft.Data.Sqlite transaction must be
        // assigned that transaction, otherwise executing them throws.
        cmd.Transaction = tx;
        // char(92) is the backslash; both sides are turned to '/' and lower-cased, so
        // "Files\A.pdf" matches a stored "files/a.pdf".
        cmd.CommandText = @"SELECT id, folder_id, category FROM documents
WHERE lower(replace(stored_relative_path, char(92), '/')) = lower(replace($rel, char(92), '/'))
LIMIT 1;";
        cmd.Parameters.AddWithValue("$rel", relativePath);
        using var r = cmd.ExecuteReader();
        if (!r.Read())
        {
            return false;
        }

        docId = r.GetString(0);
        existingFolderId = r.IsDBNull(1) ? null : r.GetString(1);
        storedCategory = r.GetString(2);
        return true;
    }

    private static bool FolderIdsEqual(string? a, string? b)
    {
        // Two nulls, meaning both at the category root, count as equal; otherwise the ids are
        // compared ordinally.
        if (a == null && b == null)
        {
            return true;
        }

        if (a == null || b == null)
        {
            return false;
        }

        return string.Equals(a, b, StringComparison.Ordinal);
    }

    private static void UpdateDocumentFolderId(SqliteConnection conn, SqliteTransaction tx, string docId, string? newFolderId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Changes only the folder; the category and stored path stay as they are.
        cmd.CommandText = "UPDATE documents SET folder_id = $fid WHERE id = $id;";
        cmd.Parameters.AddWithValue("$fid", newFolderId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", docId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Menyinkronkan kategori dan folder dokumen jika path di vault menunjuk ke kategori yang berbeda dari yang disimpan di DB.
    /// Tanpa ini, <c>LoadInto</c> memakai kategori lama + path baru dan berkas tidak muncul di daftar.
    /// </summary>
    private static void UpdateDocumentCategoryAndFolder(
        SqliteConnection conn, SqliteTransaction tx, string docId, string category, string? newFolderId)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Category and folder are written together, so the row shows up under the category whose
        // directory holds the file.
        cmd.CommandText = "UPDATE documents SET category = $cat, folder_id = $fid WHERE id = $id;";
        cmd.Parameters.AddWithValue("$cat", category);
        cmd.Parameters.AddWithValue("$fid", newFolderId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$id", docId);
        cmd.ExecuteNonQuery();
    }

    private static void InsertDocumentRowFromExistingFile(
        SqliteConnection conn, SqliteTransaction tx, string category, string? folderId, string relativePath)
    {
        // Fills the same columns as ImportFile, with the name and size left empty and taken from
        // disk when listed.
        var id = Guid.NewGuid().ToString("N");
        var createdUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO documents (id, original_file_name, stored_relative_path, category, extension, size_bytes, created_utc, updated_utc, folder_id)
VALUES ($id, '', $rel, $cat, '', 0, $c, $c, $fid);";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$rel", relativePath);
        cmd.Parameters.AddWithValue("$cat", category);
        cmd.Parameters.AddWithValue("$c", createdUtc);
        cmd.Parameters.AddWithValue("$fid", folderId ?? (object)DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Folder tempat berkas disimpan di brankas (kolom <c>documents.folder_id</c>), atau <see langword="null"/> jika tidak ditemukan atau di luar brankas.
    /// </summary>
    public string? TryGetFolderIdForDocument(string documentId)
    {
        // Returns null when the file is outside the vault, when no row exists, and also when
        // folder_id is NULL, so a document at the category root and an unknown document give the
        // same result.
        var vaultFull = Path.GetFullPath(_vaultRoot);
        string rel;
        object? row;
        bool noFolder;

        if (File.Exists(documentId))
        {
            rel = NormalizeStoredRelativePath(Path.GetRelativePath(vaultFull, Path.GetFullPath(documentId)));
            if (rel.StartsWith("..", StringComparison.Ordinal))
            {
                return null;
            }

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT folder_id FROM documents WHERE stored_relative_path = $rel LIMIT 1;";
            cmd.Parameters.AddWithValue("$rel", rel);
            row = cmd.ExecuteScalar();
            // ExecuteScalar yields null when there is no row and DBNull when the row has no
            // folder.
            noFolder = row == null || row is DBNull;
            return noFolder ? null : (string)row!;
        }

        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT folder_id FROM documents WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", documentId);
            row = cmd.ExecuteScalar();
        }

        noFolder = row == null || row is DBNull;
        return noFolder ? null : (string)row!;
    }

    /// <summary>
    /// Kategori yang disimpan untuk satu dokumen (id atau path berkas di brankas).
    /// </summary>
    public string? TryGetCategoryForDocument(string documentId)
    {
        // Resolves by path or by id like the other lookups; a missing row or an empty category
        // gives null.
        var vaultFull = Path.GetFullPath(_vaultRoot);

        if (File.Exists(documentId))
        {
            var rel = NormalizeStoredRelativePath(Path.GetRelativePath(vaultFull, Path.GetFullPath(documentId)));
            if (rel.StartsWith("..", StringComparison.Ordinal))
            {
                return null;
            }

            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT category FROM documents WHERE stored_relative_path = $rel LIMIT 1;";
            cmd.Parameters.AddWithValue("$rel", rel);
            if (cmd.ExecuteScalar() is not string cat || string.IsNullOrEmpty(cat))
            {
                return null;
            }

            return cat;
        }

        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT category FROM documents WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", documentId);
            if (cmd.ExecuteScalar() is not string c || string.IsNullOrEmpty(c))
            {
                return null;
            }

            return c;
        }
    }

    /// <summary>
    /// Berkas di brankas yang sudah ada (mis. dibuat lewat Explorer) tapi belum punya baris di <c>documents</c>.
    /// </summary>
    /// <returns><see langword="true"/> jika baris baru ditambahkan.</returns>
    public bool TryRegisterNewFileInVaultIfMissing(string absolutePath, string category, string? folderId)
    {
        // The path is made absolute before the existence check and the relative-path calculation.
        absolutePath = Path.GetFullPath(absolutePath);
        if (!File.Exists(absolutePath))
        {
            return false;
        }

        var vaultFull = Path.GetFullPath(_vaultRoot);
        var dbRelative = Path.GetRelativePath(vaultFull, absolutePath);
        // Any relative path containing ".." is rejected, so only files under the vault can be
        // registered.
        if (dbRelative.Contains("..", StringComparison.Ordinal))
        {
            return false;
        }

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        // The lookup and the insert share one transaction, which is committed in both branches.
        using var tx = conn.BeginTransaction();
        // The existing-row check ignores case and separator style, like the disk-sync walk.
        if (TryGetDocumentByNormalizedPath(conn, tx, dbRelative, out _, out _, out _))
        {
            tx.Commit();
            return false;
        }

        InsertDocumentRowFromExistingFile(conn, tx, category, folderId, dbRelative);
        tx.Commit();
        return true;
    }

    public void Delete(string id, CancellationToken cancellationToken = default)
    {
        string? fullPath = null;
        string? dbId = null;
        var vaultFull = Path.GetFullPath(_vaultRoot);

        // Path form: the row id is looked up by exact relative path, and the file path is kept for
        // the wipe below.
        if (File.Exists(id))
        {
            fullPath = Path.GetFullPath(id);
            var rel = NormalizeStoredRelativePath(Path.GetRelativePath(vaultFull, fullPath));
            if (!rel.StartsWith("..", StringComparison.Ordinal))
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT id FROM documents WHERE stored_relative_path = $rel LIMIT 1;";
                cmd.Parameters.AddWithValue("$rel", rel);
                dbId = cmd.ExecuteScalar() as string;
            }
        }
        else
        {
            // Id form: the id is used as given, and the path comes from the row when one exists.
            dbId = id;
            using var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT stored_relative_path FROM documents WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            if (cmd.ExecuteScalar() is string rel && !string.IsNullOrEmpty(rel))
            {
                fullPath = Path.Combine(vaultFull, NormalizeStoredRelativePath(rel));
            }
        }

        using (var conn = new SqliteConnection(_connectionString))
        {
            conn.Open();
            // The favorite row is deleted before the document row; both deletes run only when an
            // id was found.
            if (!string.IsNullOrEmpty(dbId))
            {
                using var favDel = conn.CreateCommand();
                favDel.CommandText = "DELETE FROM document_favorites WHERE document_id = $id;";
                favDel.Parameters.AddWithValue("$id", dbId);
                favDel.ExecuteNonQuery();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM documents WHERE id = $id;";
                cmd.Parameters.AddWithValue("$id", dbId);
                cmd.ExecuteNonQuery();
            }
        }

        // The file is wiped and deleted only after its rows are gone. Any exception is swallowed,
        // cancellation included, so the row deletion stands even if the file stays on disk.
        if (!string.IsNullOrEmpty(fullPath) && File.Exists(fullPath))
        {
            try
            {
                DeleteFileWithPooledChunkOverwrite(fullPath, cancellationToken);
            }
            catch
            {
                // Tetap lanjut; berkas mungkin terkunci oleh proses lain.
            }
        }
    }

    /// <summary>
    /// Penghapusan massal dengan laporan kemajuan per berkas.
    /// </summary>
    public void DeleteMany(
        IReadOnlyList<string> ids,
        IProgress<DeleteBatchProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Progress is reported before each delete, with a 1-based Current, so the UI names the
        // item being removed.
        var total = ids.Count;
        for (var i = 0; i < ids.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = ids[i];
            string? detailForProgress = null;
            // GetStoredFullPath returns path-form ids unchanged and resolves id-form values
            // through their row.
            var resolved = GetStoredFullPath(id);
            if (!string.IsNullOrEmpty(resolved))
            {
                detailForProgress = Path.GetFileName(resolved);
            }
            else
            {
                using var conn = new SqliteConnection(_connectionString);
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT stored_relative_path FROM documents WHERE id = $id;";
                cmd.Parameters.AddWithValue("$id", id);
                if (cmd.ExecuteScalar() is string rel && !string.IsNullOrEmpty(rel))
                {
                    detailForProgress = Path.GetFileName(rel);
                }
            }

            progress?.Report(new DeleteBatchProgress
            {
                Current = i + 1,
                Total = total,
                DetailName = detailForProgress
            });
            // Delete swallows file errors, but a database exception or a cancellation checked at
            // the top of the loop ends the batch with the earlier items already deleted.
            Delete(id, cancellationToken);
        }
    }

    public bool TryOpenWithDefaultApp(string id)
    {
        // Returns false when the id resolves to no path or the file is missing on disk.
        var fullPath = GetStoredFullPath(id);
        if (fullPath == null || !File.Exists(fullPath))
        {
            return false;
        }

        // UseShellExecute lets the operating system open the file with its associated application;
        // exceptions from Process.Start are not caught here.
        Process.Start(new ProcessStartInfo
        {
            FileName = fullPath,
            UseShellExecute = true
        });
        return true;
    }

    public string? GetStoredFullPath(string id)
    {
        // An id that names an existing file is returned as it is, without normalization and
        // without checking that it lies in the vault.
        if (File.Exists(id))
        {
            return id;
        }

        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT stored_relative_path FROM documents WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        if (cmd.ExecuteScalar() is not string rel || string.IsNullOrWhiteSpace(rel))
        {
            return null;
        }

        // The stored path is combined with the vault root as stored; null comes back when the row
        // is missing or its path is blank.
        return Path.Combine(_vaultRoot, rel);
    }

    private static void CopyFileWithPoolingAndProgress(
        string sourcePath,
        string destPath,
        CancellationToken cancellationToken,
        IProgress<long>? bytesReadProgress,
        long fileLength)
    {
        // A cancel before the copy starts throws before either file is opened.
        cancellationToken.ThrowIfCancellationRequested();
        var buffer = ArrayPool<byte>.Shared.Rent(BulkTransferBufferSizeBytes);
        var created = false;
        try
        {
            // The source is opened with FileShare.Read and a sequential-scan hint, so other
            // readers can keep the file open during the copy.
            using var src = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                BulkTransferBufferSizeBytes,
                FileOptions.SequentialScan);
            // CreateNew throws if the destination already exists, so an existing file is never
            // overwritten.
            using var dst = new FileStream(
                destPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                BulkTransferBufferSizeBytes,
                FileOptions.SequentialScan);
            // created turns true only after the destination is opened, so a failure to open it
            // never deletes a file this method didn't create. The using declarations close both
            // streams when the try block exits, before the catch deletes the file.
            created = true;

            long bytesRead = 0;
            var reportedToProgress = 0L;
            int read;
            // Read returns 0 at the end of the file; each chunk is written before the next read.
            while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Cancellation is checked after each read; the catch below then removes the
                // partial copy.
                cancellationToken.ThrowIfCancellationRequested();
                dst.Write(buffer, 0, read);
                bytesRead += read;
                if (bytesReadProgress is { } prog)
                {
                    // Reports when 256 KiB or more has moved since the last report, or when the
                    // hinted length is reached. With a hint of 0, every chunk reports.
                    if (bytesRead - reportedToProgress >= ProgressReportMinBytes || bytesRead >= fileLength)
                    {
                        prog.Report(bytesRead);
                        reportedToProgress = bytesRead;
                    }
                }
            }

            // One final report always carries the full byte count, even if it repeats the last
            // one.
            bytesReadProgress?.Report(bytesRead);
        }
        catch when (created)
        {
            // A copy cut short by a cancel or a read error leaves no truncated file in the vault.
            File.Delete(destPath);
            throw;
        }
        finally
        {
            // The buffer goes back to the pool on every path, success or failure.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private static void DeleteFileWithPooledChunkOverwrite(
        string fullPath,
        CancellationToken cancellationToken,
        IProgress<(long BytesWiped, long FileLength)>? chunkProgress = null)
    {
        // A file that is already gone is a no-op.
        if (!File.Exists(fullPath))
        {
            return;
        }

        var fi = new FileInfo(fullPath);
        var length = fi.Length;
        // An empty file has nothing to overwrite, so it is deleted directly.
        if (length == 0)
        {
            File.Delete(fullPath);
            return;
        }

        var buffer = ArrayPool<byte>.Shared.Rent(BulkTransferBufferSizeBytes);
        try
        {
            // Pooled arrays can hold data from earlier use, so the buffer is zeroed before being
            // written over the file.
            Array.Clear(buffer, 0, buffer.Length);
            // FileShare.None makes the open fail if another process has the file open. The file is
            // opened without truncation, so the writes start at offset 0 and cover its existing
            // length.
            using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Write, FileShare.None);
            long rem = length;
            long reportedWipe = 0;
            while (rem > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Chunks are capped by the bytes remaining. Example: a 200000-byte file with an
                // 81920-byte buffer is written as 81920, 81920 and 36160 bytes.
                var n = (int)Math.Min(buffer.Length, rem);
                fs.Write(buffer, 0, n);
                rem -= n;
                if (chunkProgress != null)
                {
                    var wiped = length - rem;
                    if (wiped - reportedWipe >= ProgressReportMinBytes || wiped >= length)
                    {
                        chunkProgress.Report((wiped, length));
                        reportedWipe = wiped;
                    }
                }
            }

            // Flush(true) asks the operating system to write the zeros through to storage before
            // the file is removed.
            fs.Flush(true);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        // The file is deleted only after a complete overwrite; a cancel or error partway through
        // leaves it partly zeroed and still present.
        File.Delete(fullPath);
    }

    private static string FormatSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        var order = 0;
        // Divides by 1024 until the value is below 1024 or the TB unit is reached. Example: 1536
        // gives "1.5 KB", 1048576 gives "1 MB", and 500 stays "500 B".
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }

        // The interpolation uses the current culture, so the decimal separator follows the user's
        // locale, for example "1,5 KB".
        return $"{len:0.##} {sizes[order]}";
    }
}
