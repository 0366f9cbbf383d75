/*
 * Packs one file or one folder into a new ZIP or gzip-compressed TAR archive in the source's own
 * directory, and reports failure as an error text instead of throwing. The archive name is the
 * source name plus the format's extension, passed through VaultStoragePaths.MakeUniqueLeafFileName
 * so that a clash yields a new name, as the tests check. GetFormatLabel gives the captions that
 * the format picker shows.
 */
using System.Diagnostics.CodeAnalysis;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;

namespace Torrerio.Arsip.App.Services;

public enum ArchiveFormat
{
    Zip,
    TarGz
}

/// <summary>Membuat arsip ZIP / TAR.GZ dari satu berkas atau folder, ditulis di samping sumbernya.</summary>
public static class ArchiveCreation
{
    public static string GetFormatLabel(ArchiveFormat format) =>
        format == ArchiveFormat.Zip ? "ZIP (.zip)" : "TAR.GZ (.tar.gz)";

    public static bool TryCreateArchive(
        string sourcePath,
        bool isFolder,
        ArchiveFormat format,
        [NotNullWhen(true)] out string? archivePath,
        out string? error)
    {
        archivePath = null;
        error = null;
        // Trailing separators are trimmed so that GetFileName and GetDirectoryName see the item
        // itself: "C:\Data\Kuliah\" becomes "C:\Data\Kuliah", named Kuliah inside C:\Data.
        string source = Path.GetFullPath(sourcePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (isFolder ? !Directory.Exists(source) : !File.Exists(source))
        {
            error = isFolder ? "Folder sumber tidak ditemukan." : "Berkas sumber tidak ditemukan.";
            return false;
        }

        // A file's archive is named without its extension (laporan.pdf → laporan.zip).
        string name = Path.GetFileName(source);
        // A file name that is only an extension, such as ".env", keeps its full name, because
        // stripping the extension would leave an empty archive name.
        if (!isFolder && Path.GetFileNameWithoutExtension(name).Length > 0)
            name = Path.GetFileNameWithoutExtension(name);
        string dir = Path.GetDirectoryName(source)!;
        string leaf = VaultStoragePaths.MakeUniqueLeafFileName(
            dir, name + (format == ArchiveFormat.Zip ? ".zip" : ".tar.gz"));
        string dest = Path.Combine(dir, leaf);

        try
        {
            if (format == ArchiveFormat.Zip)
            {
                if (isFolder)
                {
                    // includeBaseDirectory puts the folder name at the start of every entry path
                    // (Kuliah/a.txt), matching the TAR branch below.
                    ZipFile.CreateFromDirectory(source, dest, CompressionLevel.Optimal, includeBaseDirectory: true);
                }
                else
                {
                    using var zip = ZipFile.Open(dest, ZipArchiveMode.Create);
                    zip.CreateEntryFromFile(source, Path.GetFileName(source), CompressionLevel.Optimal);
                }
            }
            else
            {
                // The using declarations dispose in reverse order, so the gzip stream writes its
                // trailer before the file stream closes.
                using var fs = File.Create(dest);
                using var gz = new GZipStream(fs, CompressionLevel.Optimal);
                if (isFolder)
                {
                    TarFile.CreateFromDirectory(source, gz, includeBaseDirectory: true);
                }
                else
                {
                    using var tar = new TarWriter(gz);
                    tar.WriteEntry(source, Path.GetFileName(source));
                }
            }
        }
        catch (Exception ex)
        {
            // A partly written archive is removed, and a failed delete is ignored so that the
            // original exception's message is the one reported.
            try { File.Delete(dest); } catch { }
            error = ex.Message;
            return false;
        }

        archivePath = dest;
        return true;
    }
}
