using System;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Windows;
using System.Collections.Generic;

namespace Torrerio.Arsip.Vault.Services;

/// <summary>
/// Sets or removes a deny-delete ACL on the vault root. Locking also gives the folder a custom icon
/// and tooltip through desktop.ini.
/// </summary>
public static class VaultFolderProtection
{
    private const uint ShcneUpdatedir = 0x00001000;
    /// <summary>
    /// With the PATHW flag, dwItem1 must point to a UTF-16 path string. That is why the path is
    /// marshalled with StringToHGlobalUni.
    /// </summary>
    private const uint ShcnfPathW = 0x00000005;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    /// <summary>
    /// A blank or missing root is a silent no-op. Errors are shown in a warning box and not thrown,
    /// so callers cannot tell whether protection changed. Unlocking only restores the ACL:
    /// desktop.ini, the icon and the folder's ReadOnly attribute stay in place.
    /// </summary>
    public static void ApplyProtection(string vaultRoot, bool lockdown = false)
    {
        if (string.IsNullOrWhiteSpace(vaultRoot) || !Directory.Exists(vaultRoot))
            return;

        try
        {
            var vaultDir = new DirectoryInfo(vaultRoot);
            
            if (lockdown)
            {
                // Panggil pemasangan custom System Folder style terlebih dahulu
                ApplyCustomSystemFolderAttributes(vaultDir, vaultRoot);
                
                // Terapkan kunci ACL pada root folder brankas
                LockdownRootFolder(vaultDir);
                
                // Paksa Windows Explorer merender ulang ikon & judul folder ini sekarang
                ShellNotifyFolderChanged(vaultRoot);
            }
            else
            {
                UnlockRootFolder(vaultDir);
            }
        }
        catch (Exception ex)
        {
            // The method returns normally after the message, even if the ACL was not written.
            MessageBox.Show($"Gagal memperbarui proteksi brankas pada:\n{vaultRoot}\n\nKesalahan: {ex.Message}", "Gagal Proteksi", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Mencegah penghapusan folder brankas melalui Explorer/CMD dengan memasang ACL Deny Windows untuk Everyone.
    /// Menolak DeleteSubdirectoriesAndFiles dan Delete, diwariskan ke subfolder dan file di dalamnya; isi tetap dapat dibaca.
    /// </summary>
    private static void LockdownRootFolder(DirectoryInfo vaultDir)
    {
        // The rule names Everyone, so it also applies to the account running this app.
        var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

        // Ambil ACL asli, nonaktifkan pewarisan dari parent, dan bersihkan aturan Deny lama
        var directorySecurity = vaultDir.GetAccessControl();
        directorySecurity.SetAccessRuleProtection(isProtected: true, preserveInheritance: true);
        // This drops every explicit Everyone deny rule on the folder, so after locking the rule
        // added below is the only one.
        ClearDenyRules(directorySecurity, everyone);

        // Terapkan akses kontrol Deny secara eksplisit
        var denyRule = new FileSystemAccessRule(
            everyone,
            FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.Delete,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Deny);
            
        directorySecurity.AddAccessRule(denyRule);
        // The whole ACL is written in one call. Without permission to change it, this throws and
        // ApplyProtection shows the warning.
        vaultDir.SetAccessControl(directorySecurity);
    }

    /// <summary>
    /// The Everyone deny rules are removed before inheritance from the parent is switched back on.
    /// </summary>
    private static void UnlockRootFolder(DirectoryInfo vaultDir)
    {
        var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        var directorySecurity = vaultDir.GetAccessControl();
        
        ClearDenyRules(directorySecurity, everyone);
        directorySecurity.SetAccessRuleProtection(isProtected: false, preserveInheritance: true);
            
        vaultDir.SetAccessControl(directorySecurity);
    }

    /// <summary>
    /// Memeriksa apakah root folder brankas dikunci (memiliki setidaknya 1 ACL Deny pada Delete untuk Everyone).
    /// </summary>
    public static bool IsFolderLocked(string vaultRoot)
    {
        if (string.IsNullOrWhiteSpace(vaultRoot) || !Directory.Exists(vaultRoot))
            return false;

        try
        {
            var vaultDir = new DirectoryInfo(vaultRoot);
            var directorySecurity = vaultDir.GetAccessControl();
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);

            var rules = directorySecurity.GetAccessRules(true, false, typeof(SecurityIdentifier));
            foreach (FileSystemAccessRule rule in rules)
            {
                if (rule.IdentityReference.Value == everyone.Value &&
                    rule.AccessControlType == AccessControlType.Deny &&
                    (rule.FileSystemRights & FileSystemRights.Delete) == FileSystemRights.Delete)
                {
                    return true;
                }
            }
        }
        catch
        {
            // Abaikan kesalahan akses ACL
        }

        return false;
    }

    /// <summary>
    /// Only Deny rules for the given SID are touched; Allow rules and other identities stay.
    /// Inherited rules are included in the scan. A rule that fails to remove is skipped so the
    /// others still go.
    /// </summary>
    private static void ClearDenyRules(FileSystemSecurity security, SecurityIdentifier identity)
    {
        var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));
        var removedRules = new List<FileSystemAccessRule>();

        foreach (FileSystemAccessRule rule in rules)
        {
            if (rule.AccessControlType == AccessControlType.Deny &&
                rule.IdentityReference is SecurityIdentifier sid &&
                sid.Equals(identity))
            {
                removedRules.Add(rule);
            }
        }

        foreach (var rule in removedRules)
        {
            try
            {
                security.RemoveAccessRuleSpecific(rule);
            }
            catch
            {
                // Abaikan kesalahan hapus rule spesifik
            }
        }
    }

    /// <summary>
    /// Memberi tahu Windows Shell Explorer untuk segera merender ulang judul dan ikon folder brankas.
    /// </summary>
    private static void ShellNotifyFolderChanged(string folderPath)
    {
        try
        {
            // The path is made absolute and a trailing backslash is removed. For example,
            // "C:\Vault\" becomes "C:\Vault".
            IntPtr pStr = Marshal.StringToHGlobalUni(Path.GetFullPath(folderPath).TrimEnd('\\'));
            SHChangeNotify(ShcneUpdatedir, ShcnfPathW, pStr, IntPtr.Zero);
            Marshal.FreeHGlobal(pStr);
        }
        catch
        {
            // Abaikan kesalahan notifikasi shell
        }
    }

    /// <summary>
    /// Memasang desktop.ini dengan IconResource ke ikon brankas khusus (.torrerio/vault_brankas.ico),
    /// atau ke file eksekusi aplikasi bila ikon tersebut tidak tersedia.
    /// </summary>
    private static void ApplyCustomSystemFolderAttributes(DirectoryInfo vaultDir, string vaultRoot)
    {
        // 0. Atur atribut ReadOnly agar folder dikenali sebagai System Folder oleh Windows Explorer
        if ((vaultDir.Attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
        {
            vaultDir.Attributes |= FileAttributes.ReadOnly;
        }

        // 1. Pasikan file ikon khusus vault_brankas.ico sudah ter-deploy di .torrerio/
        bool hasVaultIcon = TryEnsureVaultBrankasIcoFile(vaultRoot);

        // 2. Pasang konfigurasi desktop.ini sebagai System Folder Configuration
        string desktopIniPath = Path.Combine(vaultRoot, "desktop.ini");
        if (File.Exists(desktopIniPath))
        {
            // A desktop.ini left Hidden and System by an earlier lockdown would make WriteAllText
            // fail, so its attributes are reset first.
            File.SetAttributes(desktopIniPath, FileAttributes.Normal);
        }

        // Mengaitkan ikon brankas kustom jika tersedia, atau fallback ke ekstraksi ikon EXE
        string iconResource = hasVaultIcon 
            ? ".torrerio\\vault_brankas.ico,0" 
            : GetExecutablePathForFolderIcon() + ",0";

        // IconResource is relative to the vault folder. ",0" selects the first icon in the file.
        string iniContent = "[.ShellClassInfo]\nConfirmFileOp=1\nInfoTip=Brankas Torrerio Arsip — folder terintegrasi aplikasi. Jangan hapus atau ubah manual.\nIconResource=" + iconResource + "\n";
                               
        File.WriteAllText(desktopIniPath, iniContent);
        
        // 3. Terapkan atribut wajib Hidden + System pada desktop.ini agar ikon & judul terbaca dan file tersembunyi
        File.SetAttributes(desktopIniPath, FileAttributes.Hidden | FileAttributes.System);
    }

    /// <summary>
    /// Memastikan file ikon khusus brankas .ico berada di dalam folder .torrerio/.
    /// Disalin dari logo.ico aplikasi (Logo/logo.ico).
    /// </summary>
    private static bool TryEnsureVaultBrankasIcoFile(string vaultRoot)
    {
        string torrerioDir = Path.Combine(vaultRoot, ".torrerio");
        string targetIco = Path.Combine(torrerioDir, "vault_brankas.ico");

        // Daftar lokasi sumber ikon resmi berlogo
        var sources = new List<string>();
        
        // a. Direktori dasar aplikasi
        string rootBase = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        sources.Add(Path.Combine(rootBase, "Logo", "logo.ico"));

        // b. Lokasi process utama app
        string? procPath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(procPath))
        {
            string? procDir = Path.GetDirectoryName(procPath);
            if (!string.IsNullOrEmpty(procDir))
                sources.Add(Path.Combine(procDir, "Logo", "logo.ico"));
        }

        // c. Lokasi rakitan assembly
        string assemblyPath = typeof(VaultFolderProtection).Assembly.Location;
        if (!string.IsNullOrEmpty(assemblyPath))
        {
            string? assemblyDir = Path.GetDirectoryName(assemblyPath);
            if (!string.IsNullOrEmpty(assemblyDir))
                sources.Add(Path.Combine(assemblyDir, "Logo", "logo.ico"));
        }

        // Matches are case-insensitive, so a folder reached through two of the sources is tried
        // only once.
        foreach (var sourceIco in sources.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (File.Exists(sourceIco))
            {
                try
                {
                    if (!Directory.Exists(torrerioDir))
                    {
                        var di = Directory.CreateDirectory(torrerioDir);
                        // Hidden and System are reapplied each time, including when the folder
                        // already exists.
                        di.Attributes |= FileAttributes.Hidden | FileAttributes.System;
                    }
                    else
                    {
                        var di = new DirectoryInfo(torrerioDir);
                        di.Attributes |= FileAttributes.Hidden | FileAttributes.System;
                    }

                    // A hidden/system copy from an earlier lockdown would make the overwrite fail.
                    if (File.Exists(targetIco))
                        File.SetAttributes(targetIco, FileAttributes.Normal);
                    File.Copy(sourceIco, targetIco, overwrite: true);
                    var fi = new FileInfo(targetIco);
                    fi.Attributes |= FileAttributes.Hidden | FileAttributes.System;
                    
                    return true;
                }
                catch (Exception)
                {
                    // Lewati error copy jika file lama sedang di-lock
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Mengambil path file eksekusi aplikasi sebagai sumber ikon folder brankas bila ikon khusus tidak tersedia.
    /// </summary>
    private static string GetExecutablePathForFolderIcon()
    {
        string? processPath = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(processPath) && File.Exists(processPath) && processPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            return Path.GetFullPath(processPath);
        }

        string assemblyPath = typeof(VaultFolderProtection).Assembly.Location;
        if (!string.IsNullOrEmpty(assemblyPath) && File.Exists(assemblyPath))
        {
            return Path.GetFullPath(assemblyPath);
        }

        string? currentProcessPath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
        if (!string.IsNullOrEmpty(currentProcessPath) && File.Exists(currentProcessPath))
        {
            return Path.GetFullPath(currentProcessPath);
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "imageres.dll");
    }
}
