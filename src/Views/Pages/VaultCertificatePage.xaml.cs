/*
 * Page that explains the vault recovery certificate; its download button hands the export to
 * VaultRecoveryCertificateExporter, with the page's window as owner.
 */
using System.Windows;
using System.Windows.Controls;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.Vault.Views.Windows;

namespace Torrerio.Arsip.App.Views.Pages;

/// <summary>Unduh sertifikat pemulihan brankas (.rycert) beserta berkas teks kata sandinya.</summary>
public partial class VaultCertificatePage : Page
{
    public VaultCertificatePage()
    {
        InitializeComponent();
        TitleBlock.Text = Loc.VaultCertificate_Title;
        IntroBlock.Text = Loc.VaultCertificate_Intro;
        DetailBlock.Text = Loc.VaultCertificate_Detail;
        ReissueBlock.Text = Loc.VaultCertificate_ReissueNote;
        DownloadButton.Content = Loc.VaultCertificate_Download;
    }

    void Unduh_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this)!;
        if (VaultRecoveryCertificateExporter.TryExportRecoveryCertificate(owner, out var error))
            MessageBox.Show(owner, Loc.VaultCertificate_Success, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Information);
        else if (!string.IsNullOrEmpty(error))
            MessageBox.Show(owner, error, Loc.Msg_AppName, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
