using System.Windows;

namespace Torrerio.Arsip.Vault.Views.Windows;

/// <summary>Layar singkat "mengunci brankas…" saat aplikasi keluar.</summary>
public partial class VaultExitLockWindow : Window
{
    public VaultExitLockWindow()
    {
        InitializeComponent();
    }
}
