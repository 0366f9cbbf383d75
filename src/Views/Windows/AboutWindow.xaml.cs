/*
 * Shows the app name, the version and the body text, and opens the link in the system's default
 * handler.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using Torrerio.Arsip.App.Localization;

namespace Torrerio.Arsip.App.Views.Windows;

/// <summary>
/// Jendela informasi aplikasi: nama TorrerioArsip, versi, dan tautan ke Beranda CalteTo.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => ApplyLocalization();
    }

    private void ApplyLocalization()
    {
        Title = Loc.About_WindowTitle;
        TitleBlock.Text = Loc.Msg_AppName;
        VersionBlock.Text = string.Format(Loc.About_VersionLine, GetDisplayAssemblyVersion());
        BodyBlock.Text = Loc.About_Body;
        OkBtn.Content = Loc.About_Ok;
    }

    private void CalteToLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the OS open the URI. Setting Handled stops the frame from
        // navigating to it as well.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Mengambil versi tampilan dari InformationalVersion assembly (tanpa bagian setelah '+'),
    /// dengan fallback ke versi assembly.
    /// </summary>
    private static string GetDisplayAssemblyVersion()
    {
        // Example: "1.4.0+abc123" becomes "1.4.0". Without an informational version it falls back
        // to Major.Minor.Build, or a dash if no version is present.
        var asm = Assembly.GetExecutingAssembly();
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+', StringComparison.Ordinal);
            if (plus >= 0)
            {
                info = info[..plus];
            }

            return info;
        }

        var v = asm.GetName().Version;
        return v is null ? "—" : $"{v.Major}.{v.Minor}.{v.Build}";
    }
}
