/*
 * Checks that a vault folder can be used. The path is resolved, a local drive is confirmed ready,
 * the folder is created if needed, and a small test file is written and then deleted. TryTest
 * stops at the first step that fails and returns false with a user message in Indonesian; on
 * success it returns true with a confirmation message. The drive check runs before any write, so
 * an unplugged drive gets its own message instead of a generic IO error.
 */
using System.IO;

namespace Torrerio.Arsip.App.Services;

/// <summary>
/// Uji ringan koneksi ke folder vault (SSD/HDD eksternal): baca/tulis singkat.
/// </summary>
public static class VaultConnectionTester
{
    private const string TestFileName = ".torrerio_connection_test";

    public static bool TryTest(string? vaultRootPath, out string message)
    {
        message = "";
        // Null becomes empty and whitespace is trimmed, so null, empty and blank input all get the
        // not-configured message.
        var path = vaultRootPath?.Trim() ?? "";
        if (string.IsNullOrEmpty(path))
        {
            message = "Lokasi vault belum diatur. Gunakan menu Pengaturan untuk memilih folder penyimpanan.";
            return false;
        }

        string full;
        try
        {
            // GetFullPath resolves a relative path against the current directory and throws on
            // malformed input, which is reported as an invalid path.
            full = Path.GetFullPath(path);
        }
        catch (Exception ex)
        {
            message = "Path tidak valid: " + ex.Message;
            return false;
        }

        if (!TryEnsureDriveReady(full, out message))
            return false;

        try
        {
            // CreateDirectory also creates missing parents and does nothing if the folder exists,
            // so both a new and an existing vault location pass this step.
            Directory.CreateDirectory(full);
            var testPath = Path.Combine(full, TestFileName);
            File.WriteAllText(testPath, "ok");
            File.Delete(testPath);
        }
        catch (UnauthorizedAccessException)
        {
            message =
                "Tidak dapat menulis ke folder vault. Periksa izin akses atau apakah drive hanya-baca.";
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            // DirectoryNotFoundException derives from IOException, so its handler has to come
            // before the IOException one to keep this message.
            message = "Folder tidak ditemukan. Periksa path atau pastikan drive sudah tersambung.";
            return false;
        }
        catch (IOException ex)
        {
            message = "Tidak dapat mengakses folder vault. " + ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            message = "Uji koneksi gagal: " + ex.Message;
            return false;
        }

        message = "Koneksi ke folder vault berhasil.\nBaca dan tulis berjalan normal — Anda dapat melanjutkan masuk.";
        return true;
    }

    /// <summary>Drive lokal harus sudah muncul dan Ready (mis. HDD cadangan terpasang).</summary>
    private static bool TryEnsureDriveReady(string fullPath, out string message)
    {
        message = "";
        try
        {
            // A path with no root is passed on to the write test.
            var root = Path.GetPathRoot(fullPath);
            if (string.IsNullOrEmpty(root))
                return true;
            // Unit jaringan / UNC — IsReady bisa tidak relevan
            if (root.StartsWith(@"\\", StringComparison.Ordinal))
                return true;

            // For a local path such as D:\vault the root is D:\, and IsReady is false when that
            // drive's media is not mounted.
            var di = new DriveInfo(root);
            if (!di.IsReady)
            {
                message = "Drive tidak tersedia atau belum siap.\nPastikan HDD eksternal/USB tersambung dan sudah dipasang di Windows, lalu coba lagi.";
                return false;
            }
        }
        catch
        {
            // lanjut — tes tulis akan memberikan pesan jelas jika perlu
        }

        // Errors from the drive lookup are swallowed above, so this check fails only for a drive
        // that exists but is not ready.
        return true;
    }
}
