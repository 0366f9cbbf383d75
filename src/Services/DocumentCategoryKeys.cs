namespace Torrerio.Arsip.App.Services;

/// <summary>Kunci kategori dokumen: jenis bawaan atau kategori kustom (satu level).</summary>
public static class DocumentCategoryKeys
{
    /// <summary>
    /// A custom key is this prefix plus a 32-character hex GUID, for example custom_ followed by 32
    /// digits, 39 characters in all.
    /// </summary>
    const string Prefix = "custom_";
    /// <summary>Tampilan khusus: semua dokumen yang ditandai bintang (tidak mengubah kolom <c>category</c> di database).</summary>
    public const string FavoritesCategoryId = "__Favorites__";

    /// <summary>
    /// Both prefix and exact length must match, so a built-in name that merely starts with custom_
    /// is not treated as custom.
    /// </summary>
    public static bool IsCustomCategory(string category) =>
        category.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) && category.Length == Prefix.Length + 32;

    public static bool IsFavoritesCategory(string category) =>
        string.Equals(category, FavoritesCategoryId, StringComparison.Ordinal);

    public static string BuatIdBaru() => Prefix + Guid.NewGuid().ToString("N");
}
