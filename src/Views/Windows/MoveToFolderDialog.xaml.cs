/*
 * Lets the user pick a destination folder for moving or copying one named item within a category.
 * The text and button change with isCopy. On confirm, SelectedFolderId holds the chosen folder id,
 * or null for the root, and DialogResult is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torrerio.Arsip.App.Helpers;
using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Views.Windows;

public partial class MoveToFolderDialog : Window
{
    /// <summary>
    /// Null both for the root and when cancelled, so callers must check DialogResult.
    /// </summary>
    public string? SelectedFolderId { get; private set; }

    public MoveToFolderDialog(string fileName, string category, bool isCopy = false, string? categoryRootLabel = null)
    {
        InitializeComponent();
        if (isCopy)
        {
            Title = "Salin ke folder";
            TitleLine.Text = "Salin ke folder";
            InfoBlock.Text = "Pilih folder tujuan untuk menyalin:\n" + fileName;
            MoveButton.Content = "Salin";
        }
        else
        {
            Title = "Pindahkan ke folder";
            TitleLine.Text = "Pilih folder tujuan";
            InfoBlock.Text = "Pilih folder tujuan untuk:\n" + fileName;
            MoveButton.Content = "Pindahkan";
        }

        // No folders are excluded here, unlike the folder-move dialog.
        var all = App.Folders.ListFolders(category);
        var rootLabel = categoryRootLabel ?? "Akar (tanpa folder)";
        var rootItem = new TreeViewItem
        {
            Header = FolderPickerHeader.CreateYellowFolderRow(rootLabel),
            Tag = null,
            IsExpanded = true,
            IsSelected = true
        };
        BuildFolderItems(rootItem, null, all);
        FolderTree.Items.Add(rootItem);

        Loaded += (_, _) =>
        {
            rootItem.Focus();
            Keyboard.Focus(rootItem);
        };
    }

    /// <summary>
    /// Recursively adds children of parentId, sorted by name without regard to case. Folders not
    /// reachable from the root chain are never shown.
    /// </summary>
    private static void BuildFolderItems(TreeViewItem parent, string? parentId, List<FolderRecord> all)
    {
        foreach (var f in all.Where(x => x.ParentId == parentId)
                     .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            var item = new TreeViewItem { Header = FolderPickerHeader.CreateYellowFolderRow(f.Name), Tag = f.Id };
            parent.Items.Add(item);
            BuildFolderItems(item, f.Id, all);
        }
    }

    private void Pindahkan_Click(object sender, RoutedEventArgs e)
    {
        if (FolderTree.SelectedItem is not TreeViewItem sel)
        {
            MessageBox.Show("Pilih folder tujuan di pohon.", "Torrerio Arsip", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Null for the root item, whose Tag is null.
        SelectedFolderId = sel.Tag as string;
        DialogResult = true;
    }
}
