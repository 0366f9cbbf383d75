// Stand-in for the Ookii.Dialogs.Wpf folder browser: hands on to WPF's own OpenFolderDialog.
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf;

public class VistaFolderBrowserDialog
{
    public string? Description { get; set; }
    public bool UseDescriptionForTitle { get; set; }
    /// <summary>OpenFolderDialog always lets the user make a new folder.</summary>
    public bool ShowNewFolderButton { get; set; } = true;
    public string SelectedPath { get; set; } = "";

    public bool? ShowDialog(Window? owner)
    {
        var dialog = new OpenFolderDialog();
        if (UseDescriptionForTitle && !string.IsNullOrEmpty(Description))
            dialog.Title = Description;
        if (Directory.Exists(SelectedPath))
            dialog.InitialDirectory = SelectedPath;
        var result = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
        if (result == true)
            SelectedPath = dialog.FolderName;
        return result;
    }
}
