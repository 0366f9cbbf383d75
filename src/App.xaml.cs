/*
 * Starts the app and swaps the active vault. On startup it loads the settings, shows the setup
 * window if no vault is configured yet, and then holds the vault login window open in a nested
 * dispatcher loop until the login is accepted or the window is closed. After a successful login it
 * passes the database password on, creates the repositories over the vault root, sets the language
 * and shows the main window. ReinitializeDataLayer repeats the login and repository steps for
 * another root and then raises VaultRootChanged. OnExit clears the session passwords and locks
 * down the vault folder unless the main window already did so.
 */
using System;
using System.IO;
using System.Windows;
using Torrerio.Arsip.App.Models;
using Torrerio.Arsip.App.Services;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.App.Views.Windows;
using Torrerio.Arsip.Vault.Services;
using Torrerio.Arsip.Vault.Views.Windows;

namespace Torrerio.Arsip.App;

public partial class App : Application
{
    /// <summary>
    /// These stay null until OnStartup or ReinitializeDataLayer assigns them after an accepted
    /// login, so nothing may read them before that point.
    /// </summary>
    public static AppSettings Settings { get; private set; } = null!;
    public static DocumentRepository Documents { get; private set; } = null!;
    public static FolderRepository Folders { get; private set; } = null!;
    public static TugasRepository Tugas { get; private set; } = null!;
    public static DocumentCustomCategoryRepository CustomCategories { get; private set; } = null!;
    /// <summary>
    /// Every accepted login sets this back to null.
    /// </summary>
    public static string? TemporaryPassword { get; set; }

    public static string? SessionVaultPlainPassword { get; set; }

    public static string? SessionAppLoginPlainPassword { get; set; }

    /// <summary>Diset saat jendela utama ditutup agar proteksi vault tidak diterapkan lagi di <see cref="OnExit"/>.</summary>
    public static bool VaultLockdownAlreadyApplied { get; set; }

    /// <summary>
    /// Raised with a null sender, and only after the new repositories are in place, so handlers
    /// already see the new vault.
    /// </summary>
    public static event EventHandler? VaultRootChanged;

    /// <summary>
    /// Returns false when the login window closes without acceptance, and then leaves the settings
    /// and repositories unchanged. On success it saves the new root first and then creates
    /// CustomCategories before Documents and Folders, because both take it as an argument.
    /// </summary>
    public static bool ReinitializeDataLayer(string vaultRoot)
    {
        Directory.CreateDirectory(vaultRoot);
        // As at startup, a new vault without a password may get one in the login window.
        var loginWindow = new LoginWindow(allowNewVaultPassword: !VaultKeyManager.IsVaultProtected(vaultRoot), vaultRoot);
        if (!WaitForVaultLoginAccepted(loginWindow))
        {
            return false;
        }

        TemporaryPassword = null;
        // The password is set before the repositories are created.
        AppDatabase.VaultDatabasePassword = loginWindow.DatabasePassword;

        Settings.VaultRootPath = vaultRoot;
        SettingsService.Save(Settings);
        CustomCategories = new DocumentCustomCategoryRepository(vaultRoot);
        Documents = new DocumentRepository(vaultRoot, CustomCategories);
        Folders = new FolderRepository(vaultRoot, CustomCategories);
        Tugas = new TugasRepository(vaultRoot);
        // This path closes the window itself; the failure path returns only after the window has
        // already closed.
        loginWindow.Close();
        VaultRootChanged?.Invoke(null, EventArgs.Empty);
        return true;
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Marking the exception handled keeps the app running after the message. A failing message
        // box is swallowed so this handler cannot throw itself.
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                MessageBox.Show(
                    "Aplikasi mengalami kesalahan. Detail:\n\n" + args.Exception.Message +
                    "\n\nJika ini berulang, cek lokasi vault dan izin akses ke folder vault.",
                    "Torrerio Arsip",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // ignore
            }

            args.Handled = true;
        };

        base.OnStartup(e);
        // Keeps the app alive while the setup and login windows open and close before any main
        // window exists. The mode switches to OnLastWindowClose once the main window is set.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var settings = SettingsService.LoadOrCreate();
        if (!settings.VaultConfigured)
        {
            var setupWindow = new VaultSetupWindow(settings.VaultRootPath);
            // A null or false dialog result ends the app, which happens before Settings is
            // assigned.
            if (setupWindow.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            settings.VaultRootPath = setupWindow.SelectedPath.Trim();
            settings.VaultConfigured = true;
            SettingsService.Save(settings);
        }

        Settings = settings;
        Directory.CreateDirectory(settings.VaultRootPath);

        // A new password can be chosen only for a vault that is not yet protected.
        var allowNewVaultPassword = !VaultKeyManager.IsVaultProtected(settings.VaultRootPath);

        var vaultLoginWindow = new LoginWindow(allowNewVaultPassword);
        if (!WaitForVaultLoginAccepted(vaultLoginWindow))
        {
            Shutdown();
            return;
        }

        TemporaryPassword = null;
        AppDatabase.VaultDatabasePassword = vaultLoginWindow.DatabasePassword;

        var vaultRoot = settings.VaultRootPath;
        CustomCategories = new DocumentCustomCategoryRepository(vaultRoot);
        Documents = new DocumentRepository(vaultRoot, CustomCategories);
        Folders = new FolderRepository(vaultRoot, CustomCategories);
        Tugas = new TugasRepository(vaultRoot);

        // The language is set before MainWindow is built, so its Loaded localization picks it up.
        Torrerio.Arsip.App.Localization.Loc.SetLanguageFromSettings(settings);

        var main = new MainWindow();

        // The startup login window stays open until the main frame first shows LoginPage. The
        // handler then unsubscribes, so later navigations to LoginPage do not close it again.
        void OnMainNavigated(object? sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            if (e.Content is not Torrerio.Arsip.App.Views.Pages.LoginPage)
            {
                return;
            }

            main.RootFrame.Navigated -= OnMainNavigated;
            vaultLoginWindow.Close();
        }

        main.RootFrame.Navigated += OnMainNavigated;
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        main.Show();
    }

    /// <summary>
    /// Menampilkan login jendela modal-palsu sampai user berhasil login atau milih keluar.
    /// </summary>
    private static bool WaitForVaultLoginAccepted(LoginWindow loginWindow)
    {
        var accepted = false;
        // PushFrame runs a nested message loop, so the login window stays interactive while this
        // method blocks. Either handler ends the loop by setting Continue to false.
        var frame = new System.Windows.Threading.DispatcherFrame();

        void OnLoginAccepted(object? s, EventArgs e)
        {
            accepted = true;
            loginWindow.VaultLoginAccepted -= OnLoginAccepted;
            loginWindow.Closed -= OnLoginClosed;
            frame.Continue = false;
        }

        void OnLoginClosed(object? s, EventArgs e)
        {
            // If Closed arrives after acceptance, this check keeps the result true.
            if (accepted)
            {
                return;
            }

            loginWindow.VaultLoginAccepted -= OnLoginAccepted;
            loginWindow.Closed -= OnLoginClosed;
            frame.Continue = false;
        }

        loginWindow.VaultLoginAccepted += OnLoginAccepted;
        loginWindow.Closed += OnLoginClosed;
        loginWindow.Show();
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        return accepted;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SessionVaultPlainPassword = null;
        SessionAppLoginPlainPassword = null;
        base.OnExit(e);

        // Skipped when MainWindow_Closing already applied the lockdown. Settings is still null if
        // startup shut down before assigning it, for example after a cancelled setup.
        if (!VaultLockdownAlreadyApplied && Settings is { } s && !string.IsNullOrEmpty(s.VaultRootPath))
        {
            try
            {
                VaultFolderProtection.ApplyProtection(s.VaultRootPath, lockdown: true);
            }
            catch (Exception)
            {
                // One retry is made, and a second failure is ignored so that exit continues.
                try
                {
                    VaultFolderProtection.ApplyProtection(s.VaultRootPath, lockdown: true);
                }
                catch
                {
                    // ignored
                }
            }
        }

        // The flag is reset so that a later exit in the same process starts from false.
        VaultLockdownAlreadyApplied = false;
    }
}
