/*
 * Suggests a vault folder and locates the settings file. The suggestion is TorrerioArsip on D:\
 * when that is a ready fixed drive, otherwise in the user's Documents folder.
 */
using System.IO;

namespace Torrerio.Arsip.App.Services;

public static class VaultPathHelper
{
    /// <summary>
    /// Jika drive tetap D:\ siap, pakai D:\TorrerioArsip; jika tidak, Dokumen Saya\TorrerioArsip.
    /// </summary>
    public static string GetSuggestedVaultPath()
    {
        foreach (var d in DriveInfo.GetDrives())
        {
            if (!d.IsReady || d.DriveType != DriveType.Fixed)
                continue;
            if (d.Name.Equals(@"D:\", StringComparison.OrdinalIgnoreCase))
                return Path.Combine(d.Name.TrimEnd('\\'), "TorrerioArsip");
        }

        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(docs, "TorrerioArsip");
    }

    public static string GetSettingsFilePath()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dir = Path.Combine(local, "Torrerio.Arsip");
        // Only builds the path under local application data; the directory is not created here.
        return Path.Combine(dir, "settings.json");
    }
}
