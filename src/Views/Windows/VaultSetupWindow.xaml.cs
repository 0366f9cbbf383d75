/*
 * Dialog for confirming or picking the vault folder, prefilled with a suggested path. Save
 * succeeds only if the folder can be created and a probe file written and deleted in it; the
 * caller then reads the trimmed SelectedPath.
 */
using System;
using System.IO;
using System.Windows;

namespace Torrerio.Arsip.App.Views.Windows;

public partial class VaultSetupWindow : Window
{
    public VaultSetupWindow(string suggestedPath)
    {
        InitializeComponent();
        PathBox.Text = suggestedPath;
    }

    public string SelectedPath => PathBox.Text.Trim();

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        var cur = PathBox.Text.Trim();
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Pilih folder penyimpanan arsip",
        };
        if (Directory.Exists(cur))
            dlg.InitialDirectory = cur;

        if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.FolderName))
            PathBox.Text = dlg.FolderName;
    }

    void Simpan_Click(object sender, RoutedEventArgs e)
    {
        var path = SelectedPath;
        if (string.IsNullOrWhiteSpace(path))
        {
            MessageBox.Show("Pilih folder tujuan data.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Any failure while creating the folder or writing the probe file shows the error and
            // keeps the window open.
            Directory.CreateDirectory(path);
            var testFile = Path.Combine(path, ".torrerio_write_test");
            File.WriteAllText(testFile, "ok");
            File.Delete(testFile);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Tidak dapat menulis ke folder:\n" + ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
