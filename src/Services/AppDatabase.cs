/*
 * Opens or creates the vault's single SQLite file, vault.db, and brings its schema up to date.
 * GetConnectionString builds the connection string used here and by the repositories. It adds the
 * SQLCipher password from VaultDatabasePassword, so that property must be set before Initialize
 * runs. If opening fails with error code 26, Initialize asks the user to delete the file, pick
 * another location or quit. Once the tables exist, it closes its connection and has
 * DocumentCustomCategoryRepository register categories from folders found on disk.
 */
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Ookii.Dialogs.Wpf;
using Torrerio.Arsip.App.Views.Windows;
using Torrerio.Arsip.App;

namespace Torrerio.Arsip.App.Services;

/// <summary>Satu database SQLite untuk semua dokumen (kolom kategori + opsional folder_id).</summary>
public static class AppDatabase
{
    /// <summary>
    /// Password SQLCipher untuk <c>vault.db</c>; jika kosong, koneksi dibuka tanpa password.
    /// </summary>
    public static string? VaultDatabasePassword { get; set; }

    /// <summary>
    /// The string is built fresh on every call, so each caller gets whatever password is set at
    /// that moment. Example: a root of " Arsip " is trimmed and resolved to the full path of Arsip
    /// under the current directory, plus vault.db. A blank root resolves to the current directory
    /// itself.
    /// </summary>
    public static string GetConnectionString(string vaultRoot)
    {
        var path = Path.Combine(Path.GetFullPath(string.IsNullOrWhiteSpace(vaultRoot) ? "." : vaultRoot.Trim()), "vault.db");
        // Pooling keeps the physical handle open after Dispose, which is why the recovery branches
        // below clear the pools before touching the file.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = true,
        };
        // An empty string is treated like null, so the file is opened with no password at all.
        if (!string.IsNullOrEmpty(VaultDatabasePassword))
        {
            builder.Password = VaultDatabasePassword;
        }
        return builder.ToString();
    }

    /// <summary>
    /// Unlike GetConnectionString, this method does not turn a blank root into the current
    /// directory, and Directory.CreateDirectory rejects an empty path.
    /// </summary>
    public static void Initialize(string vaultRoot)
    {
        Directory.CreateDirectory(vaultRoot);
        Directory.CreateDirectory(Path.Combine(vaultRoot, "files"));

        VaultFolderDefaults.EnsureDefaultCategoryFolders(vaultRoot);

        using (var conn = new SqliteConnection(GetConnectionString(vaultRoot)))
        {
            try
            {
                // Only error code 26 is handled below, and the dialog presents it as a clash
                // between this file and the current vault key. Any other open failure propagates
                // to the caller.
                conn.Open();
                using (var pragma = conn.CreateCommand())
                {
                    // SQLite enables foreign keys per connection, so this affects only this
                    // connection. Other connections must turn it on themselves for the folder
                    // parent link and the favorites cascade to be enforced.
                    pragma.CommandText = "PRAGMA foreign_keys = ON;";
                    pragma.ExecuteNonQuery();
                }
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == 26)
            {
                // Every branch of this dialog returns, so schema creation below never runs on a
                // connection that failed to open.
                var dlg = new TaskDialog
                {
                    WindowTitle = "Konflik Keamanan",
                    MainInstruction = "Database Sistem Terdeteksi Tidak Valid",
                    Content = $"Aplikasi mendeteksi adanya file sistem (vault.db) yang tertinggal dari sesi pengujian lama dan bentrok dengan Kunci Keamanan Brankas saat ini di lokasi:\n\"{vaultRoot}\"",
                    MainIcon = TaskDialogIcon.Warning
                };

                var btnDelete = new TaskDialogButton("Hapus & Bersihkan (Disarankan)")
                {
                    CommandLinkNote = "Hapus file sistem lama dan bangun Brankas secara paksa pada lokasi ini."
                };
                var btnChange = new TaskDialogButton("Ganti Lokasi Default")
                {
                    CommandLinkNote = "Biarkan lokasi ini dan pilih folder lain yang 100% kosong."
                };
                var btnClose = new TaskDialogButton(ButtonType.Cancel) { Text = "Tutup Aplikasi" };

                dlg.Buttons.Add(btnDelete);
                dlg.Buttons.Add(btnChange);
                dlg.Buttons.Add(btnClose);

                var result = dlg.ShowDialog();

                if (result == btnDelete)
                {
                    // 1. Tutup koneksi yang sedang terkunci dengan kunci berbeda
                    conn.Close();
                    // Closing alone only returns the handle to the pool. Clearing all pools in the
                    // process and running pending finalizers releases the file so the deletes
                    // below can succeed.
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();

                    // 2. Hapus file lama secara paksa beserta file sampah (-shm, -wal)
                    var legacyDb = Path.Combine(vaultRoot, "vault.db");
                    // Each delete is best effort with errors swallowed. If vault.db survives, the
                    // recursive Initialize hits the same error and shows this dialog again.
                    try { File.Delete(legacyDb); } catch { }
                    try { File.Delete(legacyDb + "-shm"); } catch { }
                    try { File.Delete(legacyDb + "-wal"); } catch { }

                    // 3. Coba buka (membuat ulang database baru dengan password yang tepat)
                    Initialize(vaultRoot);
                    // Returns so this outer call does not continue with its closed connection.
                    return;
                }
                else if (result == btnChange)
                {
                    // 1. Tutup koneksi sebelum membuka folder lain
                    conn.Close();
                    Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();

                    // 2. Minta pengguna memilih lokasi lain secara manual
                    var setup = new VaultSetupWindow(vaultRoot);
                    // Only an explicit true continues; false or null shuts the application down.
                    if (setup.ShowDialog() == true)
                    {
                        // 3. Re-init lapisan data pada lokasi baru
                        App.ReinitializeDataLayer(setup.SelectedPath!.Trim());
                        // Nothing more is done with the old root here; the chosen path, trimmed,
                        // goes to App.ReinitializeDataLayer.
                        return;
                    }
                    else
                    {
                        System.Windows.Application.Current.Shutdown();
                        return;
                    }
                }
                else
                {
                    // Reached for the cancel button or a dialog dismissed without a choice.
                    // Shutdown does not end this method, hence the explicit return.
                    System.Windows.Application.Current.Shutdown();
                    return;
                }
            }

            // Every statement uses IF NOT EXISTS, so running this on an existing vault only adds
            // what is missing and leaves data untouched.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS documents (
                  id TEXT PRIMARY KEY NOT NULL,
                  original_file_name TEXT NOT NULL,
                  stored_relative_path TEXT NOT NULL,
                  category TEXT NOT NULL,
                  extension TEXT NOT NULL,
                  size_bytes INTEGER NOT NULL,
                  created_utc TEXT NOT NULL,
                  updated_utc TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_documents_category ON documents(category);

                CREATE TABLE IF NOT EXISTS tugas (
                  id TEXT PRIMARY KEY NOT NULL,
                  judul TEXT NOT NULL,
                  deskripsi TEXT,
                  jenis TEXT NOT NULL,
                  waktu_utc TEXT,
                  progres INTEGER NOT NULL DEFAULT 0,
                  created_utc TEXT NOT NULL,
                  updated_utc TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_tugas_jenis ON tugas(jenis);

                CREATE TABLE IF NOT EXISTS folders (
                  id TEXT PRIMARY KEY NOT NULL,
                  name TEXT NOT NULL,
                  parent_id TEXT,
                  category TEXT NOT NULL,
                  created_utc TEXT NOT NULL,
                  FOREIGN KEY (parent_id) REFERENCES folders(id)
                );
                CREATE INDEX IF NOT EXISTS idx_folders_cat_parent ON folders(category, parent_id);

                CREATE TABLE IF NOT EXISTS document_custom_categories (
                  id TEXT PRIMARY KEY NOT NULL,
                  display_name TEXT NOT NULL UNIQUE,
                  created_utc TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS document_favorites (
                  document_id TEXT PRIMARY KEY NOT NULL,
                  added_utc TEXT NOT NULL,
                  FOREIGN KEY (document_id) REFERENCES documents(id) ON DELETE CASCADE
                );
                """;
            cmd.ExecuteNonQuery();
            // folder_id is not in the CREATE statement, so both new and older documents tables
            // receive it through this step.
            EnsureColumn(conn, "documents", "folder_id", "TEXT");
            // Closed before the repository runs, because its methods open their own connections.
            conn.Close();

            // Runs only after the schema step because it needs document_custom_categories. The
            // disk scan runs first, and the Perpajakan check adds a row only if the scan did not
            // already produce one.
            var repo = new DocumentCustomCategoryRepository(vaultRoot);
            repo.SyncCustomCategoriesFromDiskExtraFolders();
            repo.EnsurePerpajakanDiskFolderHasCustomCategoryRow();
        }
    }

    /// <summary>
    /// Adds the column only when table_info does not list it, so the migration can run on every
    /// start.
    /// </summary>
    static void EnsureColumn(SqliteConnection conn, string table, string column, string sqliteType)
    {
        if (ColumnExists(conn, table, column)) return;
        using var alter = conn.CreateCommand();
        alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {sqliteType};";
        alter.ExecuteNonQuery();
    }

    static bool ColumnExists(SqliteConnection conn, string table, string column)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + table + ");";
        using var read = cmd.ExecuteReader();
        while (read.Read())
        {
            if (string.Equals(read.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }
}
