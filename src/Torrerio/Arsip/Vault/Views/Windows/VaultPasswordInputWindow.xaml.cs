/*
 * Password prompt that rejects empty or whitespace input with a warning and otherwise stores it in
 * App.TemporaryPassword and closes with DialogResult true.
 */
using System.Windows;

namespace Torrerio.Arsip.Vault.Views.Windows;

public partial class VaultPasswordInputWindow : Window
{
    public VaultPasswordInputWindow()
    {
        InitializeComponent();
    }

    private void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        var password = BoxPassword.Password;
        if (string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show("Kata sandi tidak boleh kosong.", "Validasi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Torrerio.Arsip.App.App.TemporaryPassword = password;
        DialogResult = true;
        Close();
    }
}
