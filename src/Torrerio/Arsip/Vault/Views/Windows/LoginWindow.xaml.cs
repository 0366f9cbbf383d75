using System;
using System.IO;
using System.Windows;
using Torrerio.Arsip.App.Services;
using Torrerio.Arsip.Vault.Services;

namespace Torrerio.Arsip.Vault.Views.Windows;

/// <summary>
/// Langkah brankas sebelum jendela utama: buka brankas terproteksi dengan kata sandinya, atau buat
/// kata sandi brankas baru pada awal pemakaian. Jendela tetap terbuka setelah diterima; App yang
/// menutupnya.
/// </summary>
public partial class LoginWindow : Window
{
    readonly bool _allowNewVaultPassword;
    readonly string _vaultRoot;

    public event EventHandler? VaultLoginAccepted;

    /// <summary>Kunci database vault.db; null bila brankas dibuka tanpa kata sandi.</summary>
    public string? DatabasePassword { get; private set; }

    public LoginWindow(bool allowNewVaultPassword, string? vaultRoot = null)
    {
        InitializeComponent();
        _vaultRoot = vaultRoot ?? Torrerio.Arsip.App.App.Settings.VaultRootPath;
        // The lock applied on exit denies deleting and moving the vault's files, so it is lifted before opening.
        if (VaultFolderProtection.IsFolderLocked(_vaultRoot))
            VaultFolderProtection.ApplyProtection(_vaultRoot);
        // A vault.db made without a password stays without one; only a new vault gets a password.
        _allowNewVaultPassword = allowNewVaultPassword && !File.Exists(Path.Combine(_vaultRoot, "vault.db"));
        VaultPathBox.Text = _vaultRoot;

        if (VaultKeyManager.IsVaultProtected(_vaultRoot))
        {
            InfoBlock.Text = "Brankas ini terlindungi kata sandi. Masukkan kata sandi brankas untuk membukanya.";
            BukaButton.Content = "Buka brankas";
        }
        else if (_allowNewVaultPassword)
        {
            InfoBlock.Text = "Brankas belum memiliki kata sandi. Buat kata sandi brankas baru; kata sandi ini mengenkripsi database brankas.";
            BukaButton.Content = "Buat kata sandi";
        }
        else
        {
            InfoBlock.Text = "Brankas ini tidak memakai kata sandi.";
            BukaButton.Content = "Buka brankas";
        }
    }

    void UjiKoneksi_Click(object sender, RoutedEventArgs e)
    {
        var ok = VaultConnectionTester.TryTest(_vaultRoot, out var message);
        MessageBox.Show(this, message, "Uji koneksi", MessageBoxButton.OK,
            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    void Buka_Click(object sender, RoutedEventArgs e)
    {
        var isProtected = VaultKeyManager.IsVaultProtected(_vaultRoot);
        string? typed = null;
        if (isProtected || _allowNewVaultPassword)
        {
            Torrerio.Arsip.App.App.TemporaryPassword = null;
            var input = new VaultPasswordInputWindow { Owner = this };
            if (input.ShowDialog() != true || Torrerio.Arsip.App.App.TemporaryPassword is not { } password)
                return;
            typed = password;

            if (isProtected)
            {
                if (!VaultKeyManager.TryUnlockVault(_vaultRoot, typed))
                {
                    MessageBox.Show(this, "Kata sandi brankas salah.", "Torrerio Arsip", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                VaultKeyManager.InitializeNewVault(_vaultRoot, typed, VaultKeyManager.GetMachineId());
            }
        }

        DatabasePassword = typed == null ? null : VaultKeyManager.ActiveMEKBase64;
        AppDatabase.VaultDatabasePassword = DatabasePassword;
        Torrerio.Arsip.App.App.SessionVaultPlainPassword = typed;
        AppDatabase.Initialize(_vaultRoot);
        VaultLoginAccepted?.Invoke(this, EventArgs.Empty);
    }

    void Keluar_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
