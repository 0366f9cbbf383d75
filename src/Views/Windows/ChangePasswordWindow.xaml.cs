/*
 * Dialog that changes the app login name, the password or both, and always requires the current
 * password first. On success the name is stored, a new hash is stored only when a new password was
 * given, the settings are saved and the session's plain login password is updated.
 */
using System.Windows;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.App.Services;

namespace Torrerio.Arsip.App.Views.Windows;

/// <summary>Mengubah nama pengguna dan/atau kata sandi login aplikasi.</summary>
public partial class ChangePasswordWindow : Window
{
    public ChangePasswordWindow()
    {
        InitializeComponent();
        Title = Loc.ChangePassword_Title;
        UsernameLabel.Text = Loc.ChangePassword_UsernameLabel;
        CurrentLabel.Text = Loc.ChangePassword_Current;
        NewHintBlock.Text = Loc.ChangePassword_NewOptionalHint;
        NewLabel.Text = Loc.ChangePassword_New;
        ConfirmLabel.Text = Loc.ChangePassword_Confirm;
        SaveButton.Content = Loc.ChangePassword_Save;
        CancelButton.Content = Loc.ChangePassword_Cancel;
        UsernameBox.Text = App.Settings.Username;
    }

    void Simpan_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text.Trim();
        var baru = NewBox.Password;
        var konfirmasi = ConfirmBox.Password;
        // A password change needs both boxes filled; one filled and one empty is rejected below as
        // a partial entry.
        var gantiSandi = baru.Length > 0 && konfirmasi.Length > 0;
        // This comparison is exact and case-sensitive while login ignores case, so changing
        // "Admin" to "admin" counts as a change.
        var gantiNama = username != App.Settings.Username;

        // Rules are tried in order and the first failure wins. With both new-password boxes empty,
        // the length and match checks pass, so a rename on its own is allowed.
        string? error = null;
        if (!AppAuth.IsLoginPassword(CurrentBox.Password))
            error = Loc.ChangePassword_ErrCurrent;
        else if (username.Length == 0)
            error = Loc.ChangeUsername_ErrEmpty;
        else if (username.Length > 64)
            error = Loc.ChangeUsername_ErrLength;
        else if ((baru.Length > 0) != (konfirmasi.Length > 0))
            error = Loc.ChangePassword_ErrPasswordPartial;
        else if (gantiSandi && baru.Length < 4)
            error = Loc.ChangePassword_ErrLength;
        else if (baru != konfirmasi)
            error = Loc.ChangePassword_ErrMatch;
        else if (!gantiSandi && !gantiNama)
            error = Loc.ChangeAccount_NoChanges;

        if (error != null)
        {
            MessageBox.Show(this, error, Loc.ChangePassword_Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        App.Settings.Username = username;
        if (gantiSandi)
            App.Settings.PasswordHash = PasswordHasher.HashPassword(baru);
        SettingsService.Save(App.Settings);
        // Without a new password, the current password typed here becomes the session value.
        App.SessionAppLoginPlainPassword = gantiSandi ? baru : CurrentBox.Password;
        MessageBox.Show(this, gantiNama ? Loc.ChangeAccount_Success : Loc.ChangePassword_Success,
            Loc.ChangePassword_Title, MessageBoxButton.OK, MessageBoxImage.Information);
        DialogResult = true;
    }
}
