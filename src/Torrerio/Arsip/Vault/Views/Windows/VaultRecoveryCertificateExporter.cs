/*
 * Creates a new recovery key for the unlocked vault and writes it into a user-chosen .rycert JSON
 * file. It then rewraps the master key under that recovery key and writes a text file of session
 * passwords beside the certificate. On failure it returns false with errorMessage set. Declining
 * the replace prompt or cancelling the dialog returns false with errorMessage left null.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Torrerio.Arsip.App;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.App.Services;
using Torrerio.Arsip.Vault.Services;

namespace Torrerio.Arsip.Vault.Views.Windows;

/// <summary>
/// Ekspor sertifikat kunci pemulihan .rycert beserta berkas daftar kata sandi.
/// </summary>
public static class VaultRecoveryCertificateExporter
{
    public static bool TryExportRecoveryCertificate(Window owner, out string? errorMessage)
    {
        errorMessage = null;

        string root = Torrerio.Arsip.App.App.Settings.VaultRootPath;
        if (string.IsNullOrWhiteSpace(root) || !VaultKeyManager.IsVaultProtected(root))
        {
            errorMessage = Loc.VaultCertificate_ErrNoVault;
            return false;
        }

        // Rewrapping needs the plain master key, so a locked vault stops here.
        if (VaultKeyManager.ActiveMEK == null)
        {
            errorMessage = Loc.VaultCertificate_ErrNotUnlocked;
            return false;
        }

        // No is the default button; any answer other than Yes keeps the existing recovery key in
        // force.
        if (VaultKeyManager.HasRecoveryKeyConfigured(root) &&
            MessageBox.Show(Loc.VaultCertificate_ConfirmReplace, Loc.Msg_AppName, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return false;
        }

        var saveFileDialog = new SaveFileDialog
        {
            Filter = "Sertifikat Torrerio (.rycert)|*.rycert",
            FileName = "Sertifikat_Pemulihan_Vault.rycert",
            Title = Loc.VaultCertificate_SaveDialogTitle
        };

        if (saveFileDialog.ShowDialog(owner) != true)
        {
            return false;
        }

        try
        {
            // Two hyphen-free GUIDs concatenated give a 64-character hex key.
            string freshKey = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");

            var cert = new
            {
                type = "torrerio_vault_cert",
                recoveryKey = freshKey,
                machineId = VaultKeyManager.GetMachineId(),
                exportedAt = DateTime.UtcNow.ToString("o")
            };
            File.WriteAllText(saveFileDialog.FileName, JsonSerializer.Serialize(cert));
            // The new key replaces the old one only once its certificate is saved, so a failed
            // write leaves the old certificate valid.
            VaultKeyManager.SaveRecoveryKeyMapping(root, freshKey);

            // Session passwords that are missing are replaced by a localized placeholder.
            string vaultPw = Torrerio.Arsip.App.App.SessionVaultPlainPassword ?? Loc.VaultCertificate_TxtPlaceholder;
            string uname = AppAuth.EffectiveUsername;
            string appPw = Torrerio.Arsip.App.App.SessionAppLoginPlainPassword ?? Loc.VaultCertificate_TxtPlaceholder;

            string txtContent =
                Loc.VaultCertificate_TxtFileHeader + vaultPw +
                Loc.VaultCertificate_TxtFileLoginUsernameLabel + uname +
                Loc.VaultCertificate_TxtFileMid + appPw +
                Loc.VaultCertificate_TxtFileFooter;

            // For example, D:\Backup\Vault.rycert gives D:\Backup\Vault_kata_sandi.txt.
            string txtPath = Path.Combine(Path.GetDirectoryName(saveFileDialog.FileName)!, Path.GetFileNameWithoutExtension(saveFileDialog.FileName) + "_kata_sandi.txt");
            // UTF8Encoding(true) writes a byte order mark at the start.
            File.WriteAllText(txtPath, txtContent, new UTF8Encoding(true));

            return true;
        }
        catch (Exception ex)
        {
            // If the text-file write fails, the new recovery key has already been saved by this
            // point.
            errorMessage = Loc.VaultCertificate_ErrExport + ex.Message;
            return false;
        }
    }
}
