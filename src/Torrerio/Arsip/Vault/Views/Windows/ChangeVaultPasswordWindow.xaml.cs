/*
 * Dialog that replaces the password protecting the vault key. It checks in turn that a vault path
 * is set, that the vault is password-protected, that the current password verifies, and that the
 * new password is non-blank and confirmed. Only when all checks pass does it call
 * VaultKeyManager.ChangeUserPassword, and only when that call succeeds does it update the
 * session's plain vault password and set DialogResult to true.
 */
using System;
using System.Windows;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.Vault.Services;

namespace Torrerio.Arsip.Vault.Views.Windows;

/// <summary>Mengganti kata sandi enkripsi brankas (vault.key), bukan login aplikasi.</summary>
public partial class ChangeVaultPasswordWindow : Window
{
    public ChangeVaultPasswordWindow()
    {
        InitializeComponent();
        Title = Loc.VaultChangePassword_Title;
        IntroBlock.Text = Loc.VaultChangePassword_Intro;
        CurrentLabel.Text = Loc.VaultChangePassword_Current;
        NewLabel.Text = Loc.VaultChangePassword_New;
        ConfirmLabel.Text = Loc.VaultChangePassword_Confirm;
        SaveButton.Content = Loc.VaultChangePassword_Save;
        CancelButton.Content = Loc.VaultChangePassword_Cancel;
    }

    void Simpan_Click(object sender, RoutedEventArgs e)
    {
        var root = Torrerio.Arsip.App.App.Settings.VaultRootPath;
        string? error = null;
        // The checks run in order and stop at the first failure, so only one warning is shown;
        // each later check can assume root is a non-blank path.
        if (string.IsNullOrWhiteSpace(root))
            error = Loc.VaultChangePassword_ErrNoVault;
        else if (!VaultKeyManager.IsVaultProtected(root))
            error = Loc.VaultChangePassword_ErrNotProtected;
        else if (!VaultKeyManager.VerifyCurrentVaultPassword(root, CurrentBox.Password))
            error = Loc.VaultChangePassword_ErrWrongCurrent;
        // The vault password window refuses a blank password, so a blank one could never open the vault.
        else if (string.IsNullOrWhiteSpace(NewBox.Password))
            error = "Kata sandi tidak boleh kosong.";
        else if (NewBox.Password != ConfirmBox.Password)
            error = Loc.ChangePassword_ErrMatch;

        if (error != null)
        {
            MessageBox.Show(this, error, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            VaultKeyManager.ChangeUserPassword(root, NewBox.Password);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Loc.VaultChangePassword_ErrSave + "\n" + ex.Message, Loc.Msg_AppName,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // This is set only after the save succeeded; a failed save returns above and leaves the
        // session value unchanged.
        Torrerio.Arsip.App.App.SessionVaultPlainPassword = NewBox.Password;
        MessageBox.Show(this, Loc.VaultChangePassword_Success, Loc.Msg_AppName, MessageBoxButton.OK,
            MessageBoxImage.Information);
        DialogResult = true;
    }
}
