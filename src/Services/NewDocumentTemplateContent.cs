/*
 * Supplies the starting bytes for a new file by extension: a minimal RTF document, a one-pixel
 * PNG, or an empty array for any other type.
 */
using System.Text;

namespace Torrerio.Arsip.App.Services;

/// <summary>Minimal valid documents for &quot;new file&quot; actions.</summary>
public static class NewDocumentTemplateContent
{
    /// <summary>A 1×1 transparent PNG (minimal valid image).</summary>
    private static readonly byte[] MinPng1x1 =
    {
        0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0x00, 0x00, 0x00, 0x0D, 0x49, 0x48, 0x44, 0x52, 0x00, 0x00,
        0x00, 0x01, 0x00, 0x00, 0x00, 0x01, 0x08, 0x06, 0x00, 0x00, 0x00, 0x1F, 0x15, 0xC4, 0x89, 0x00, 0x00, 0x00,
        0x0A, 0x49, 0x44, 0x41, 0x54, 0x78, 0x9C, 0x63, 0x00, 0x01, 0x00, 0x00, 0x05, 0x00, 0x01, 0x0D, 0x0A, 0x2D,
        0xB4, 0x00, 0x00, 0x00, 0x00, 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82
    };

    /// <summary>
    /// An RTF document with a one-font table and a single empty paragraph, stored as UTF-8 bytes.
    /// </summary>
    private static readonly byte[] RtfUtf8 =
        Encoding.UTF8.GetBytes("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0 Calibri;}}\\f0\\fs24\\par}");

    /// <param name="extension">With or without dot, e.g. <c>.rtf</c>.</param>
    public static byte[] GetBytes(string extension)
    {
        // Adds the dot when missing, so "rtf" and ".rtf" are treated alike.
        var e = extension.StartsWith('.') ? extension : "." + extension;
        // Matching ignores case, so "PNG" gives the image too; the static arrays themselves are
        // returned, shared by every call.
        return e.ToLowerInvariant() switch
        {
            ".rtf" => RtfUtf8,
            ".png" => MinPng1x1,
            _ => Array.Empty<byte>()
        };
    }
}
