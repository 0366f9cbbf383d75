/*
 * Acts as the main shell: a frame hosts the pages, and menu entries are shown or hidden depending
 * on whether LoginPage is displayed and whether the vault is protected. Loaded localizes the
 * menus, sets the title and navigates to LoginPage. A change of vault root sends every page except
 * LoginPage back to the dashboard. Closing asks for confirmation, shows an overlay while the vault
 * folder is locked down, and sets App.VaultLockdownAlreadyApplied so that App.OnExit does not
 * apply it a second time. Only then does it shut the app down.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.App.Views.HumanCapital;
using Torrerio.Arsip.App.Views.Pages;
using Torrerio.Arsip.App.Views.Windows;
using Torrerio.Arsip.Vault.Services;
using Torrerio.Arsip.Vault.Views.Windows;

namespace Torrerio.Arsip.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set just before the confirmed shutdown, so the Closing event raised again by that shutdown
    /// passes through.
    /// </summary>
    private bool _allowClose;

    public MainWindow()
    {
        InitializeComponent();
        RootFrame.Navigated += RootFrame_Navigated;
        Loaded += OnMainWindowLoaded;
        // Open pages hold data of the previous vault; the login page stays in place.
        App.VaultRootChanged += (_, _) =>
        {
            if (RootFrame.Content is not LoginPage)
                RootFrame.Navigate(new DashboardPage());
        };
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowClose)
        {
            return;
        }

        // The close is cancelled first, so declining the question simply keeps the window open.
        e.Cancel = true;
        if (MessageBox.Show("Yakin keluar aplikasi?", "Torrerio Arsip Vault", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        VaultExitLockWindow? lockOverlay = null;
        var locked = false;
        try
        {
            lockOverlay = new VaultExitLockWindow
            {
                Owner = this
            };
            lockOverlay.Show();
            // Invoking an empty action at Loaded priority lets the overlay render before the
            // blocking lockdown call.
            lockOverlay.Dispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.Loaded);

            if (!string.IsNullOrEmpty(App.Settings.VaultRootPath))
            {
                VaultFolderProtection.ApplyProtection(App.Settings.VaultRootPath, lockdown: true);
                locked = true;
            }

            // Not reached if ApplyProtection throws, so in that case App.OnExit tries the lockdown
            // again.
            App.VaultLockdownAlreadyApplied = true;
        }
        catch (Exception)
        {
            // Pintu keluar tetap harus jalan
        }
        finally
        {
            lockOverlay?.Close();
        }

        // The notice appears only when protection was actually applied, and not for an empty vault
        // root.
        if (locked)
        {
            MessageBox.Show(Loc.ExitLock_NotificationDetail, Loc.ExitLock_NotificationTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        _allowClose = true;
        Application.Current.Shutdown();
    }

    private void RootFrame_Navigated(object? sender, NavigationEventArgs e)
    {
        // On LoginPage the account entry and the file entries other than the root are hidden. Away
        // from it, the title and the vault menu entries are refreshed.
        var onLogin = e.Content is LoginPage;
        MenuAccountRoot.Visibility = onLogin ? Visibility.Collapsed : Visibility.Visible;
        MenuFileRoot.Visibility = Visibility.Visible;
        MenuFileDokumen.Visibility = onLogin ? Visibility.Collapsed : Visibility.Visible;
        MenuFileTugas.Visibility = onLogin ? Visibility.Collapsed : Visibility.Visible;
        MenuFileSep.Visibility = onLogin ? Visibility.Collapsed : Visibility.Visible;
        if (onLogin)
        {
            MenuVaultCertificate.Visibility = Visibility.Collapsed;
        }

        if (!onLogin)
        {
            ApplyTrialChrome();
            ApplyVaultPasswordMenuVisibility();
        }
    }

    /// <summary>
    /// Menu kata sandi vault hanya muncul jika ada folder vault yang sudah punya file password (terlindungi).
    /// Jika vault belum dibuat password, menu disembunyikan.
    /// </summary>
    private void ApplyVaultPasswordMenuVisibility()
    {
        var vaultRoot = Torrerio.Arsip.App.App.Settings.VaultRootPath;
        // For a blank root both entries are hidden without calling IsVaultProtected.
        var isProtected = !string.IsNullOrWhiteSpace(vaultRoot) && VaultKeyManager.IsVaultProtected(vaultRoot);
        MenuChangeVaultPassword.Visibility = isProtected ? Visibility.Visible : Visibility.Collapsed;
        MenuVaultCertificate.Visibility = isProtected ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnMainWindowLoaded(object sender, RoutedEventArgs e)
    {
        ApplyLocalization();
        ApplyTrialChrome();
        RootFrame.Navigate(new LoginPage());
    }

    private void ApplyTrialChrome()
    {
        Title = Torrerio.Arsip.App.App.Settings.IsActivated
            ? "Torrerio Arsip"
            : Loc.MainWindow_TitleTrial;
    }

    private void ApplyLocalization()
    {
        MenuFileRoot.Header = Loc.Menu_FileRoot;
        MenuFileDokumen.Header = Loc.Menu_FileDocuments;
        MenuFileTugas.Header = Loc.Menu_FileTasks;
        MenuFileExit.Header = Loc.Menu_FileExit;
        MenuSettingsRoot.Header = Loc.Menu_SettingsRoot;
        MenuAppSettings.Header = Loc.Menu_AppSettings;
        MenuAccountRoot.Header = Loc.Menu_Account;
        MenuActivation.Header = Loc.Menu_Activation;
        MenuChangePassword.Header = Loc.Menu_ChangePassword;
        MenuChangeVaultPassword.Header = Loc.Menu_ChangeVaultPassword;
        MenuVaultCertificate.Header = Loc.Menu_VaultCertificate;
        MenuHelpRoot.Header = Loc.Menu_HelpRoot;
        MenuAbout.Header = Loc.Menu_About;
    }

    private void FileMenuDokumen_Click(object sender, RoutedEventArgs e)
    {
        RootFrame.Navigate(new DokumenDashboardPage());
    }

    private void FileMenuTugas_Click(object sender, RoutedEventArgs e)
    {
        RootFrame.Navigate(new TugasPage());
    }

    private void FileMenuExit_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }

    private void MenuActivation_Click(object sender, RoutedEventArgs e)
    {
        var window = new ActivationWindow { Owner = this };
        window.ShowDialog();
        // Re-reads the activation state to refresh the title.
        ApplyTrialChrome();
    }

    private void UbahPassword_Click(object sender, RoutedEventArgs e)
    {
        var window = new ChangePasswordWindow { Owner = this };
        window.ShowDialog();
    }

    private void MenuAbout_Click(object sender, RoutedEventArgs e)
    {
        var window = new AboutWindow { Owner = this };
        window.ShowDialog();
    }

    private void AppSettings_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow { Owner = this };
        // A null or false result returns without refreshing anything.
        if (!(window.ShowDialog() ?? false))
        {
            return;
        }

        ApplyLocalization();
        ApplyTrialChrome();
        // On the login page the certificate entry stays hidden, as RootFrame_Navigated left it.
        if (RootFrame.Content is not LoginPage)
            ApplyVaultPasswordMenuVisibility();

        if (window.PerformedFactoryReset)
        {
            // Kembali ke layar login setelah reset ke kondisi awal.
            RootFrame.Navigate(new LoginPage());
        }
    }

    private void MenuVaultCertificate_Click(object sender, RoutedEventArgs e)
    {
        RootFrame.Navigate(new VaultCertificatePage());
    }

    private void MenuChangeVaultPassword_Click(object sender, RoutedEventArgs e)
    {
        var window = new ChangeVaultPasswordWindow { Owner = this };
        window.ShowDialog();
    }
}
