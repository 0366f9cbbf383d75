/*
 * Dialog that resets the app login password from a vault recovery certificate. The user picks a
 * .rycert file and the window reads its JSON. The new password is saved only if the certificate's
 * machine ID equals this machine's, the vault has a recovery key configured, the new password has
 * at least four characters and is confirmed, and the recovery key unlocks the vault. Only the
 * login password hash changes; the username stays as it is.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.App.Services;
using Torrerio.Arsip.Vault.Services;

namespace Torrerio.Arsip.App.Views.Windows;

/// <summary>
/// Lupa kata sandi login: sertifikat brankas (.rycert) membuktikan kepemilikan, lalu kata sandi
/// login baru disimpan.
/// </summary>
public partial class LoginRecoveryWindow : Window
{
    string? _certPath;

    public LoginRecoveryWindow()
    {
        InitializeComponent();
        Title = Loc.LoginRecovery_WindowTitle;
        IntroBlock.Text = Loc.LoginRecovery_Intro;
        BrowseLabel.Text = Loc.LoginRecovery_BrowseLabel;
        BrowseButton.Content = Loc.LoginRecovery_BrowseButton;
        CertPathBlock.Text = Loc.LoginRecovery_NoFileYet;
        PanelTitle.Text = Loc.LoginRecovery_PanelTitle;
        NewLabel.Text = Loc.ChangePassword_New;
        ConfirmLabel.Text = Loc.ChangePassword_Confirm;
        SubmitButton.Content = Loc.LoginRecovery_Submit;
        CancelButton.Content = Loc.LoginRecovery_Cancel;
    }

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Sertifikat Torrerio (.rycert)|*.rycert" };
        if (dlg.ShowDialog(this) != true)
            return;
        _certPath = dlg.FileName;
        CertPathBlock.Text = dlg.FileName;
    }

    void Submit_Click(object sender, RoutedEventArgs e)
    {
        string? recoveryKey = null;
        string? machineId = null;
        try
        {
            // With no file chosen the path is empty and the read throws, which the catch turns
            // into an invalid-certificate message, just as for a file that is not JSON.
            using var doc = JsonDocument.Parse(File.ReadAllText(_certPath ?? ""));
            var cert = doc.RootElement;
            // A certificate whose type field is missing or different leaves recoveryKey null.
            if (cert.TryGetProperty("type", out var type) && type.GetString() == "torrerio_vault_cert")
            {
                recoveryKey = cert.TryGetProperty("recoveryKey", out var k) ? k.GetString() : null;
                machineId = cert.TryGetProperty("machineId", out var m) ? m.GetString() : null;
            }
        }
        catch (Exception)
        {
            // Unreadable or not JSON: handled as an invalid certificate below.
        }

        var root = App.Settings.VaultRootPath;
        string? error = null;
        // The vault unlock is tried last, so it runs only after every other check has passed.
        if (string.IsNullOrEmpty(recoveryKey))
            error = Loc.LoginRecovery_ErrInvalidCert;
        else if (machineId != VaultKeyManager.GetMachineId() || !VaultKeyManager.HasRecoveryKeyConfigured(root))
            error = Loc.LoginRecovery_ErrVaultMismatch;
        else if (NewBox.Password.Length < 4)
            error = Loc.ChangePassword_ErrLength;
        else if (NewBox.Password != ConfirmBox.Password)
            error = Loc.ChangePassword_ErrMatch;
        else if (!VaultKeyManager.TryUnlockWithRecoveryKey(root, recoveryKey))
            error = Loc.LoginRecovery_ErrVaultNotUnlocked;

        if (error != null)
        {
            MessageBox.Show(this, error, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The session's plain login password is not updated here, unlike in ChangePasswordWindow.
        App.Settings.PasswordHash = PasswordHasher.HashPassword(NewBox.Password);
        SettingsService.Save(App.Settings);
        MessageBox.Show(this, Loc.LoginRecovery_Success, Loc.Msg_AppName, MessageBoxButton.OK,
            MessageBoxImage.Information);
        DialogResult = true;
    }
}
