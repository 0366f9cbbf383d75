using System.Collections.ObjectModel;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Torrerio.Arsip.App.Models;
using Torrerio.Arsip.App.Services;

namespace Torrerio.Arsip.App.Tests;

/// <summary>
/// Tests that set AppDatabase.VaultDatabasePassword or VaultKeyManager's state run one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class VaultCollection
{
    public const string Name = "Vault";
}

/// <summary>
/// A fresh encrypted vault in a temp folder, built as AppDatabase.Initialize builds one (Initialize
/// itself mentions WPF dialogs, so it cannot run here).
/// </summary>
public sealed class TestVault : IDisposable
{
    static readonly Lazy<string> Schema = new(ReadSchemaFromAppAssembly);

    readonly string _tmp = Directory.CreateTempSubdirectory("arsip-").FullName;

    public TestVault()
    {
        Root = Path.Combine(_tmp, "vault");
        Outside = Path.Combine(_tmp, "luar");
        Directory.CreateDirectory(Outside);
        AppDatabase.VaultDatabasePassword = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        VaultFolderDefaults.EnsureDefaultCategoryFolders(Root);
        using (var conn = new SqliteConnection(AppDatabase.GetConnectionString(Root)))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = Schema.Value;
            cmd.ExecuteNonQuery();
            typeof(AppDatabase).GetMethod("EnsureColumn", BindingFlags.NonPublic | BindingFlags.Static)!
                .Invoke(null, [conn, "documents", "folder_id", "TEXT"]);
        }

        Cats = new DocumentCustomCategoryRepository(Root);
        Docs = new DocumentRepository(Root, Cats);
        Folders = new FolderRepository(Root, Cats);
        Tugas = new TugasRepository(Root);
    }

    public string Root { get; }

    /// <summary>A folder outside the vault for files to import.</summary>
    public string Outside { get; }

    public DocumentCustomCategoryRepository Cats { get; }
    public DocumentRepository Docs { get; }
    public FolderRepository Folders { get; }
    public TugasRepository Tugas { get; }

    /// <summary>Writes a file under <see cref="Outside"/>, e.g. "Kuliah/a.txt", and returns its path.</summary>
    public string Source(string relativePath, string text = "isi")
    {
        var path = Path.Combine(Outside, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The path of a file in a vault folder. The list page lists files from disk and uses this full
    /// path as the item id (DocumentRepository.LoadInto, which mentions App and cannot run here).
    /// </summary>
    public string PathIn(string category, string? folderId, string fileName) =>
        Path.Combine(Folders.GetFolderFilesDirectory(category, folderId!), fileName);

    public string[] Names(string category, string? folderId) =>
        Directory.GetFiles(Folders.GetFolderFilesDirectory(category, folderId!))
            .Select(p => Path.GetFileName(p)).Order(StringComparer.Ordinal).ToArray();

    public string FolderId(string category, string name) =>
        Folders.ListFolders(category).Single(f => f.Name == name).Id;

    public string[] Favorites()
    {
        var rows = new ObservableCollection<DokumenItem>();
        Docs.LoadFavoritesInto(rows);
        return rows.Select(d => d.Nama).Order(StringComparer.Ordinal).ToArray();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_tmp, true);
    }

    /// <summary>The schema statement held by AppDatabase.Initialize, read from the assembly's user strings.</summary>
    static string ReadSchemaFromAppAssembly()
    {
        using var pe = new PEReader(File.OpenRead(typeof(AppDatabase).Assembly.Location));
        var md = pe.GetMetadataReader();
        for (var h = MetadataTokens.UserStringHandle(1); !h.IsNil; h = md.GetNextHandle(h))
        {
            var s = md.GetUserString(h);
            if (s.Contains("CREATE TABLE IF NOT EXISTS documents", StringComparison.Ordinal))
                return s;
        }

        throw new InvalidOperationException("Schema statement not found in the app assembly.");
    }
}
