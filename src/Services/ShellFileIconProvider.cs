/*
 * Supplies frozen WPF images of Windows shell icons for files and folders, in small and large
 * sizes, by asking SHGetFileInfo about made-up paths under C:\fake. With the use-file-attributes
 * flag, the shell answers from the name and attribute alone, so the path need not exist. File
 * icons are cached per extension in one dictionary per size. Folder icons and fallback icons are
 * kept in static fields filled on first use. When the shell gives no icon, a generic text-file
 * icon is used, and if that also fails, a blank transparent bitmap.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Torrerio.Arsip.App.Services;

/// <summary>Ikon shell Windows (seperti Explorer) agar tidak perlu font emoji dan bisa di-freeze untuk gambar statis.</summary>
public static class ShellFileIconProvider
{
    /// <summary>
    /// Keys are extensions compared case-insensitively, so "a.PDF" and "b.pdf" share one entry. The
    /// empty string is the key for names without an extension. The stored images are frozen, so a
    /// cached entry can be handed to any thread.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, ImageSource> LargeCache = new(StringComparer.OrdinalIgnoreCase);
    private const uint FileAttributeNormal = 0x80;
    private const uint FileAttributeDirectory = 0x10;
    private const uint ShgfiIcon = 0x100;
    private const uint ShgfiSmallicon = 0x1;
    private const uint ShgfiUsefileattributes = 0x10;

    /// <summary>
    /// These are filled on first call and never reset. They are plain fields, so two threads racing
    /// on first use may each build an image, and the last write is kept.
    /// </summary>
    private static ImageSource? _fallback;
    private static ImageSource? _fallbackLarge;
    private static ImageSource? _folderIcon;
    private static ImageSource? _folderIconLarge;

    public static ImageSource GetSmallFolderIcon()
    {
        if (_folderIcon is not null)
        {
            return _folderIcon;
        }

        var shinfo = new Shfileinfo();
        const uint flags = ShgfiIcon | ShgfiSmallicon | ShgfiUsefileattributes;
        // The return value is ignored. Success is judged only by whether hIcon was filled in.
        _ = SHGetFileInfo(@"C:\fake\folder", FileAttributeDirectory, ref shinfo, (uint)Marshal.SizeOf(shinfo), flags);
        // A failure is not stored in _folderIcon, so the next call asks the shell again.
        if (shinfo.hIcon == IntPtr.Zero)
        {
            return GetFallback();
        }

        try
        {
            var bmp = Imaging.CreateBitmapSourceFromHIcon(
                shinfo.hIcon,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the bitmap read-only, so it can be cached and shared across threads.
            bmp.Freeze();
            _folderIcon = bmp;
            return _folderIcon;
        }
        finally
        {
            // Releases the icon handle from SHGetFileInfo whether or not the conversion above
            // succeeded.
            DestroyIcon(shinfo.hIcon);
        }
    }

    public static ImageSource GetSmallIconForFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return GetFallback();
        }

        // Path.GetExtension includes the dot, for example ".docx" for "Notes.docx". It returns an
        // empty string for a name with no extension.
        var ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(ext))
        {
            ext = "";
        }

        // Only the extension decides a cache hit, so the first name seen for an extension sets the
        // icon that every later name with that extension gets.
        if (Cache.TryGetValue(ext, out var cached))
        {
            return cached;
        }

        var probeFileName = Path.GetFileName(fileName);
        // An empty file name comes from input ending in a directory separator, such as "C:\docs\".
        // That input has no extension either, so it is probed as "C:\fake\file.bin".
        if (string.IsNullOrEmpty(probeFileName))
        {
            probeFileName = "file" + (string.IsNullOrEmpty(ext) ? ".bin" : ext);
        }

        // Path palsu tetap membawa ekstensi; icon umum dikembalikan dengan SHGFI_USEFILEATTRIBUTES.
        var probe = @"C:\fake\" + probeFileName;

        var shinfo = new Shfileinfo();
        const uint flags = ShgfiIcon | ShgfiSmallicon | ShgfiUsefileattributes;
        _ = SHGetFileInfo(probe, FileAttributeNormal, ref shinfo, (uint)Marshal.SizeOf(shinfo), flags);
        if (shinfo.hIcon == IntPtr.Zero)
        {
            var fb = GetFallback();
            // The fallback is cached under the extension, so the shell is not asked about that
            // type again.
            Cache[ext] = fb;
            return fb;
        }

        try
        {
            var bmp = Imaging.CreateBitmapSourceFromHIcon(
                shinfo.hIcon,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            bmp.Freeze();
            Cache[ext] = bmp;
            return bmp;
        }
        finally
        {
            DestroyIcon(shinfo.hIcon);
        }
    }

    public static ImageSource GetLargeFolderIcon()
    {
        if (_folderIconLarge is not null)
        {
            return _folderIconLarge;
        }

        var shinfo = new Shfileinfo();
        // Leaving out the small-icon flag asks the shell for its large icon size, which matches
        // the 32-pixel blank fallback.
        const uint flags = ShgfiIcon | ShgfiUsefileattributes;
        _ = SHGetFileInfo(@"C:\fake\folder", FileAttributeDirectory, ref shinfo, (uint)Marshal.SizeOf(shinfo), flags);
        if (shinfo.hIcon == IntPtr.Zero)
        {
            return GetFallbackLarge();
        }

        try
        {
            var bmp = Imaging.CreateBitmapSourceFromHIcon(
                shinfo.hIcon,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            bmp.Freeze();
            _folderIconLarge = bmp;
            return _folderIconLarge;
        }
        finally
        {
            DestroyIcon(shinfo.hIcon);
        }
    }

    public static ImageSource GetLargeIconForFileName(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return GetFallbackLarge();
        }

        // These steps mirror GetSmallIconForFileName but use LargeCache and the large-icon flags.
        // Keep the two methods in step when changing either one.
        var ext = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(ext))
        {
            ext = "";
        }

        if (LargeCache.TryGetValue(ext, out var cached))
        {
            return cached;
        }

        var probeFileName = Path.GetFileName(fileName);
        if (string.IsNullOrEmpty(probeFileName))
        {
            probeFileName = "file" + (string.IsNullOrEmpty(ext) ? ".bin" : ext);
        }

        var probe = @"C:\fake\" + probeFileName;
        var shinfo = new Shfileinfo();
        const uint flags = ShgfiIcon | ShgfiUsefileattributes;
        _ = SHGetFileInfo(probe, FileAttributeNormal, ref shinfo, (uint)Marshal.SizeOf(shinfo), flags);
        if (shinfo.hIcon == IntPtr.Zero)
        {
            var fbLarge = GetFallbackLarge();
            LargeCache[ext] = fbLarge;
            return fbLarge;
        }

        try
        {
            var bmp = Imaging.CreateBitmapSourceFromHIcon(
                shinfo.hIcon,
                Int32Rect.Empty,
                BitmapSizeOptions.FromEmptyOptions());
            bmp.Freeze();
            LargeCache[ext] = bmp;
            return bmp;
        }
        finally
        {
            DestroyIcon(shinfo.hIcon);
        }
    }

    private static ImageSource GetFallback()
    {
        if (_fallback is not null)
        {
            return _fallback;
        }

        var shinfo = new Shfileinfo();
        const uint flags = ShgfiIcon | ShgfiSmallicon | ShgfiUsefileattributes;
        // This generic text-file probe serves file failures and folder failures alike. Once the
        // blank bitmap has been stored, the probe is not retried.
        _ = SHGetFileInfo(@"C:\fake\file.txt", FileAttributeNormal, ref shinfo, (uint)Marshal.SizeOf(shinfo), flags);
        if (shinfo.hIcon != IntPtr.Zero)
        {
            try
            {
                var bmp = Imaging.CreateBitmapSourceFromHIcon(
                    shinfo.hIcon,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                bmp.Freeze();
                _fallback = bmp;
                return _fallback;
            }
            finally
            {
                DestroyIcon(shinfo.hIcon);
            }
        }

        // Bgra32 uses 4 bytes per pixel, so stride is 4 × 16 = 64 bytes and the buffer is 64 × 16
        // = 1024 bytes. Left at zero, every pixel has alpha 0 and the image is fully transparent.
        const int w = 16, h = 16, stride = 4 * w;
        var px = new byte[stride * h];
        var empty = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride);
        empty.Freeze();
        _fallback = empty;
        return _fallback;
    }

    private static ImageSource GetFallbackLarge()
    {
        if (_fallbackLarge is not null)
        {
            return _fallbackLarge;
        }

        var shinfo = new Shfileinfo();
        const uint flags = ShgfiIcon | ShgfiUsefileattributes;
        _ = SHGetFileInfo(@"C:\fake\file.txt", FileAttributeNormal, ref shinfo, (uint)Marshal.SizeOf(shinfo), flags);
        if (shinfo.hIcon != IntPtr.Zero)
        {
            try
            {
                var bmp = Imaging.CreateBitmapSourceFromHIcon(
                    shinfo.hIcon,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                bmp.Freeze();
                _fallbackLarge = bmp;
                return _fallbackLarge;
            }
            finally
            {
                DestroyIcon(shinfo.hIcon);
            }
        }

        // This is the same blank bitmap at 32 by 32: stride is 128 bytes and the buffer is 4096
        // bytes.
        const int w = 32, h = 32, stride = 4 * w;
        var px = new byte[stride * h];
        var empty = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride);
        empty.Freeze();
        _fallbackLarge = empty;
        return _fallbackLarge;
    }

    /// <summary>
    /// The sequential layout with the Auto charset matches the SHFILEINFO structure the shell fills
    /// in. The fixed-length strings are inline buffers of 260 and 80 characters, so Marshal.SizeOf
    /// gives the byte size passed as cbFileInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct Shfileinfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    /// <summary>
    /// CharSet.Auto selects the Unicode entry point on current Windows. That must agree with the
    /// struct's charset so the string buffers have the size the shell expects.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr SHGetFileInfo(
        string pszPath,
        uint dwFileAttributes,
        ref Shfileinfo psfi,
        uint cbFileInfo,
        uint uFlags);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
