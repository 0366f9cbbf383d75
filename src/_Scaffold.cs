// TEMPORARY placeholders so the build runs while the real windows are written.
using System.Windows;
using System.Windows.Controls;
namespace Torrerio.Arsip.Vault.Views.Windows
{
    public class LoginWindow : Window
    {
        public LoginWindow(bool allowChangeInLoginWindow, string? vaultRoot = null) { }
        public event EventHandler? VaultLoginAccepted;
        public string? DatabasePassword { get; private set; }
        void Raise() => VaultLoginAccepted?.Invoke(this, EventArgs.Empty);
    }
    public class ChangeVaultPasswordWindow : Window { }
    public class VaultExitLockWindow : Window { }
}
namespace Torrerio.Arsip.App.Views.Pages
{
    public class LoginPage : Page { }
    public class VaultCertificatePage : Page { }
}
namespace Torrerio.Arsip.App.Views.Windows
{
    public class ActivationWindow : Window { }
    public class ChangePasswordWindow : Window { }
    public class ArchiveFormatDialog : Window { public Torrerio.Arsip.App.Services.ArchiveFormat SelectedFormat { get; set; } }
}
namespace Torrerio.Arsip.App.Views.HumanCapital
{
    public class TugasPage : Page { }
}
