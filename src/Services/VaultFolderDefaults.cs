/*
 * Defines the built-in category folder names and creates them under the vault's files directory.
 * EnsureDefaultCategoryFolders creates files and each of the six default names. The built-in set
 * adds Word to those six and compares without case, so "pdf" counts as the built-in PDF. Word is
 * in the set but is not created here.
 */
using System.IO;
using System.Linq;

namespace Torrerio.Arsip.App.Services;

public static class VaultFolderDefaults
{
    public static readonly string[] DefaultCategoryFolderNames =
    {
        "Audio",
        "Excel",
        "Gambar",
        "Lainnya",
        "PDF",
        "Video",
    };

    /// <summary>
    /// Built when the type initializes; initializers run in textual order, so
    /// DefaultCategoryFolderNames is already filled when this set is built.
    /// </summary>
    public static HashSet<string> BuiltInDocumentFolderNames { get; } = CreateBuiltInDocumentFolderNames();

    private static HashSet<string> CreateBuiltInDocumentFolderNames()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in DefaultCategoryFolderNames)
            set.Add(n);
        set.Add("Word");
        return set;
    }

    /// <summary>
    /// Memastikan folder <c>files</c> dan subfolder kategori bawaan ada (idempotent).
    /// </summary>
    public static void EnsureDefaultCategoryFolders(string vaultRoot)
    {
        var filesDir = Path.Combine(vaultRoot, "files");
        Directory.CreateDirectory(filesDir);
        foreach (var name in DefaultCategoryFolderNames)
        {
            var p = Path.Combine(filesDir, name);
            if (!Directory.Exists(p))
                Directory.CreateDirectory(p);
        }
    }

    /// <summary>
    /// True for a missing path and for an empty folder. Any stops at the first entry, so a large
    /// folder is not listed in full.
    /// </summary>
    public static bool IsDirectoryEmptyOrMissing(string path)
    {
        if (!Directory.Exists(path))
            return true;
        return !Directory.EnumerateFileSystemEntries(path).Any();
    }
}
