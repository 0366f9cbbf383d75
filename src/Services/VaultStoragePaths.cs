using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Services;

public static class VaultStoragePaths
{
    /// <summary>
    /// Every character not allowed in a file name becomes '_'; a name that is blank or only dots
    /// afterwards becomes "folder", e.g. "a/b" becomes "a_b" and ".." becomes "folder".
    /// </summary>
    public static string SanitizePathSegment(string name)
    {
        var t = name.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
            t = t.Replace(c, '_');
        return string.IsNullOrWhiteSpace(t) || t.Trim('.').Length == 0 ? "folder" : t;
    }

    /// <summary>Segmen direktori fisik untuk satu kategori (kategori kustom memakai nama user).</summary>
    public static string GetCategoryStorageSegment(
        string categoryId,
        DocumentCustomCategoryRepository? customCategories)
    {
        // A custom category without a display name falls back to its sanitized id.
        if (DocumentCategoryKeys.IsCustomCategory(categoryId) && customCategories != null)
        {
            var display = customCategories.TryGetDisplayName(categoryId);
            if (!string.IsNullOrEmpty(display))
                return SanitizePathSegment(display);
        }

        return SanitizePathSegment(categoryId);
    }

    /// <summary>
    /// Bagian path relatif di antara <c>files\&lt;kategori&gt;\</c> dan nama file.
    /// Subfolder dari root kategori, atau string kosong jika di luar subfolder / tidak ada folder induk.
    /// </summary>
    public static string BuildFolderRelativePath(string? folderId, IReadOnlyList<FolderRecord> foldersInCategory)
    {
        if (folderId == null || foldersInCategory.Count == 0)
            return "";

        var parts = new List<string>();
        string? cur = folderId;
        // Walks from the folder up to the root through ParentId; a parent missing from the list
        // stops the walk there and keeps the part already built.
        while (cur != null)
        {
            var f = foldersInCategory.FirstOrDefault(x => x.Id == cur);
            if (f == null)
                break;
            parts.Add(SanitizePathSegment(f.Name));
            cur = f.ParentId;
        }

        // Parts were gathered leaf first, so reversing gives root\…\leaf, e.g. "Proyek\2024".
        parts.Reverse();
        return parts.Count == 0 ? "" : Path.Combine(parts.ToArray());
    }

    /// <summary>Jalur absolut folder disk untuk file kategori + folder virtual.</summary>
    public static string GetFilesDirectoryForFolder(
        string vaultRoot,
        string categorySegment,
        string folderRelativePath)
    {
        var d = Path.Combine(vaultRoot, "files", categorySegment);
        if (!string.IsNullOrEmpty(folderRelativePath))
            d = Path.Combine(d, folderRelativePath);
        return d;
    }

    /// <summary>Jalur relatif tersimpan di DB: <c>files\…</c>.</summary>
    public static string CombineStoredRelativePath(
        string categorySegment,
        string folderRelativePath,
        string fileName)
    {
        if (string.IsNullOrEmpty(folderRelativePath))
            return Path.Combine("files", categorySegment, fileName);
        return Path.Combine("files", categorySegment, folderRelativePath, fileName);
    }

    /// <summary>
    /// Mengembalikan nama leaf yang nyata tersedia (hindari tabrakan dengan yang sudah ada di folder).
    /// </summary>
    public static string MakeUniqueLeafFileName(string destDirectory, string desiredSafeFileName)
    {
        var ext = Path.GetExtension(desiredSafeFileName);
        var core = Path.GetFileNameWithoutExtension(desiredSafeFileName);
        // For a name such as ".env", GetFileNameWithoutExtension is empty, so the whole name
        // becomes the core and no extension is added after the number.
        if (string.IsNullOrEmpty(core))
        {
            core = desiredSafeFileName;
            ext = "";
        }

        var candidate = desiredSafeFileName;
        if (!File.Exists(Path.Combine(destDirectory, candidate)))
            return candidate;

        // Buang akhiran " (n)" pada inti nama jika ada agar penomoran tetap rapi
        var baseName = Regex.Replace(core, @" \(\d+\)$", "");
        if (string.IsNullOrEmpty(baseName))
            baseName = core;

        var n = 1;
        // Counts from 1 until a free name is found; the check is not atomic, so a file created in
        // between can still clash.
        while (true)
        {
            candidate = $"{baseName} ({n}){ext}";
            if (!File.Exists(Path.Combine(destDirectory, candidate)))
                return candidate;
            n++;
        }
    }
}
