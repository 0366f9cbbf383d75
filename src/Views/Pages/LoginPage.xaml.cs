/*
 * Login form page. Enter in the password box and the sign-in button both run Masuk, which checks
 * the name and password through AppAuth. On success it stores the plain password for the session
 * and navigates to the dashboard; on failure it shows the error, clears the password and refocuses
 * the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.App.Services;
using Torrerio.Arsip.App.Views.Windows;

namespace Torrerio.Arsip.App.Views.Pages;

/// <summary>Login aplikasi di dalam jendela utama; berhasil → Dashboard.</summary>
public partial class LoginPage : Page
{
    public LoginPage()
    {
        InitializeComponent();
        UsernameLabel.Text = Loc.ChangePassword_UsernameLabel;
        RecoveryLinkRun.Text = Loc.LoginRecovery_LinkOnLoginPage;
        Loaded += (_, _) => UsernameBox.Focus();
    }

    void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            Masuk();
    }

    void Masuk_Click(object sender, RoutedEventArgs e) => Masuk();

    void Masuk()
    {
        if (!AppAuth.TryLogin(UsernameBox.Text, PasswordBox.Password))
        {
            ErrorBlock.Text = Loc.Login_ErrInvalid;
            ErrorBlock.Visibility = Visibility.Visible;
            PasswordBox.Clear();
            PasswordBox.Focus();
            return;
        }

        // The password is read here while the box still holds it, since this success branch does
        // not clear the box the way the failure branch does.
        App.SessionAppLoginPlainPassword = PasswordBox.Password;
        NavigationService?.Navigate(new DashboardPage());
    }

    void Pemulihan_Click(object sender, RoutedEventArgs e)
    {
        new LoginRecoveryWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }
}
