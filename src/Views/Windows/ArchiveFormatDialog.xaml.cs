/*
 * Dialog choosing the archive format, with labels taken from ArchiveCreation; ZIP is the default
 * and is what Ok returns unless the TAR.GZ option is checked.
 */
using System.Windows;
using Torrerio.Arsip.App.Services;

namespace Torrerio.Arsip.App.Views.Windows;

public partial class ArchiveFormatDialog : Window
{
    public ArchiveFormat SelectedFormat { get; private set; } = ArchiveFormat.Zip;

    public ArchiveFormatDialog()
    {
        InitializeComponent();
        ZipRadio.Content = ArchiveCreation.GetFormatLabel(ArchiveFormat.Zip);
        TarGzRadio.Content = ArchiveCreation.GetFormatLabel(ArchiveFormat.TarGz);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        SelectedFormat = TarGzRadio.IsChecked == true ? ArchiveFormat.TarGz : ArchiveFormat.Zip;
        DialogResult = true;
    }
}
