using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Services;

/// <summary>
/// Jalur folder seperti pelacak lokasi: akar, lalu setiap subfolder (bukan Windows Explorer path OS).
/// </summary>
public static class FolderBreadcrumb
{
    /// <summary>
    /// Menyusun jalur tampilan dari folder akar hingga folder yang diberikan.
    /// </summary>
    /// <param name="folderId">Null = tidak dalam folder tertentu.</param>
    /// <param name="categoryRootLabel">
    /// Jika diisi, ikat segmen akar dengan jalur folder (mis. "Pribadi / Kuliah"). Untuk Recent/Sampah tanpa akar per-kategori pass null.
    /// </param>
    public static string Build(string? folderId, List<FolderRecord> all, string? categoryRootLabel = null)
    {
        // With no category label the root segment reads "Akar", and it is only returned when no
        // folder path can be built.
        var root = categoryRootLabel ?? "Akar";

        if (folderId is null)
        {
            return root;
        }

        var byId = all.ToDictionary(f => f.Id, f => f);
        var segments = new List<string>();
        var cur = folderId;
        var guard = 0;

        while (cur is not null && byId.TryGetValue(cur, out var f))
        {
            // Caps the walk at 64 levels so a parent_id cycle in the data cannot loop forever;
            // deeper chains are cut off.
            if (guard++ >= 64)
            {
                break;
            }

            // Walking goes child to parent, so each name is prepended to keep the root first, e.g.
            // ["Kuliah", "Semester 1"].
            segments.Insert(0, f.Name);
            cur = f.ParentId;
        }

        // An id missing from the list yields no segments and falls back to the root label.
        if (segments.Count == 0)
        {
            return root;
        }

        var within = string.Join(" / ", segments);

        if (categoryRootLabel is not null)
        {
            return $"{categoryRootLabel} / {within}";
        }

        return within;
    }
}
