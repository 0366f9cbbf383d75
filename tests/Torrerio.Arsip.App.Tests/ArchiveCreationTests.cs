/*
 * xUnit tests for ArchiveCreation, each run in a fresh temporary directory that Dispose deletes
 * with its contents. They create sources with Write, archive them in both formats, and use
 * ReadBack to compare the archive's file entries with the expected relative paths and texts. The
 * last test covers a name clash and a missing folder.
 */
using System.Formats.Tar;
using System.IO.Compression;
using Torrerio.Arsip.App.Services;

namespace Torrerio.Arsip.App.Tests;

public sealed class ArchiveCreationTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("arsip-arsipkan-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Theory]
    [InlineData(ArchiveFormat.Zip, "laporan.zip")]
    [InlineData(ArchiveFormat.TarGz, "laporan.tar.gz")]
    public void ArchivesOneFile(ArchiveFormat format, string archiveName)
    {
        var source = Write("laporan.pdf", "isi laporan");

        Assert.True(ArchiveCreation.TryCreateArchive(source, false, format, out var path, out var error));

        Assert.Null(error);
        Assert.Equal(Path.Combine(_dir, archiveName), path);
        // The entry keeps the file's extension even though the archive name drops it.
        Assert.Equal(new Dictionary<string, string> { ["laporan.pdf"] = "isi laporan" }, ReadBack(path, format));
    }

    [Theory]
    [InlineData(ArchiveFormat.Zip, "Kuliah.zip")]
    [InlineData(ArchiveFormat.TarGz, "Kuliah.tar.gz")]
    public void ArchivesFolderTree(ArchiveFormat format, string archiveName)
    {
        Write("Kuliah/a.txt", "A");
        Write("Kuliah/Sem1/b.txt", "B");

        Assert.True(ArchiveCreation.TryCreateArchive(Path.Combine(_dir, "Kuliah"), true, format, out var path, out _));

        Assert.Equal(Path.Combine(_dir, archiveName), path);
        // Entry names use forward slashes and start with the folder name, because both formats
        // include the base directory.
        Assert.Equal(
            new Dictionary<string, string> { ["Kuliah/a.txt"] = "A", ["Kuliah/Sem1/b.txt"] = "B" },
            ReadBack(path, format));
    }

    [Fact]
    public void NameClashGetsNewNameAndMissingSourceFails()
    {
        var source = Write("laporan.pdf", "isi");
        // An existing laporan.zip forces a unique name; the next assertions expect the suffix "
        // (1)" and the old file left untouched.
        Write("laporan.zip", "lama");

        Assert.True(ArchiveCreation.TryCreateArchive(source, false, ArchiveFormat.Zip, out var path, out _));
        Assert.Equal("laporan (1).zip", Path.GetFileName(path));
        Assert.Equal("lama", File.ReadAllText(Path.Combine(_dir, "laporan.zip")));

        Assert.False(ArchiveCreation.TryCreateArchive(Path.Combine(_dir, "hilang"), true, ArchiveFormat.Zip, out path, out var error));
        Assert.Null(path);
        Assert.Equal("Folder sumber tidak ditemukan.", error);
    }

    string Write(string relativePath, string text)
    {
        var path = Path.Combine(_dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>File entries of an archive: name to text.</summary>
    static Dictionary<string, string> ReadBack(string archive, ArchiveFormat format)
    {
        var entries = new Dictionary<string, string>();
        if (format == ArchiveFormat.Zip)
        {
            using var zip = ZipFile.OpenRead(archive);
            // Entries with an empty Name are directory entries, whose paths end in a slash, and
            // are skipped so that only files are compared.
            foreach (var e in zip.Entries.Where(e => e.Name.Length > 0))
                entries[e.FullName] = new StreamReader(e.Open()).ReadToEnd();
        }
        else
        {
            using var tar = new TarReader(new GZipStream(File.OpenRead(archive), CompressionMode.Decompress));
            while (tar.GetNextEntry() is { } e)
            {
                // Directory entries in the TAR have no data stream, so only files are kept.
                if (e.DataStream != null)
                    entries[e.Name] = new StreamReader(e.DataStream).ReadToEnd();
            }
        }

        return entries;
    }
}
