/*
 * Converts document list view modes to and from their settings text. The stored text is the enum
 * member name.
 */
namespace Torrerio.Arsip.App.Models;

public static class DokumenViewModeHelper
{
    public static DokumenViewMode Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return DokumenViewMode.Details;
        // Matching ignores case, so "tiles" gives Tiles. Text that matches no member falls back to
        // Details.
        return Enum.TryParse<DokumenViewMode>(s, ignoreCase: true, out var m) ? m : DokumenViewMode.Details;
    }

    public static string ToSettingsString(DokumenViewMode m) => m.ToString();
}

public enum DokumenViewMode
{
    Details,
    List,
    SmallIcons,
    MediumIcons,
    LargeIcons,
    ExtraLargeIcons,
    Tiles,
    Content
}
