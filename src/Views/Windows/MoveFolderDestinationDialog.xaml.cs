/*
 * Lets the user pick a destination parent for moving or copying one or more folders within a
 * category. The tree shows the category's folders under a root item whose Tag is null. The moved
 * folders and all their descendants are left out, so none can be placed inside itself. On confirm,
 * SelectedParentFolderId takes the chosen item's Tag and DialogResult becomes true. Because null
 * means both root and no choice, callers must check DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torrerio.Arsip.App.Helpers;
using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Views.Windows;

public partial class MoveFolderDestinationDialog : Window
{
    /// <summary>
    /// Null when the root item is chosen, and also when the dialog is cancelled.
    /// </summary>
    public string? SelectedParentFolderId { get; private set; }

    /// <summary>
    /// Single-folder form. The known display name is passed along, so no folder lookup is needed
    /// for the text.
    /// </summary>
    public MoveFolderDestinationDialog(string category, string movingFolderId, string movingFolderName,
        bool copyInsteadOfMove = false, string? categoryRootLabel = null)
        : this(category, new[] { movingFolderId }, movingFolderName, copyInsteadOfMove, categoryRootLabel)
    {
    }

    public MoveFolderDestinationDialog(string category, IReadOnlyList<string> movingFolderIds,
        bool copyInsteadOfMove = false, string? categoryRootLabel = null)
        : this(category, movingFolderIds, null, copyInsteadOfMove, categoryRootLabel)
    {
    }

    private MoveFolderDestinationDialog(string category, IReadOnlyList<string> movingFolderIds, string? singleFolderDisplayName,
        bool copyInsteadOfMove = false, string? categoryRootLabel = null)
    {
        InitializeComponent();

        // The check runs after InitializeComponent. An empty list throws instead of showing a
        // dialog.
        if (movingFolderIds.Count == 0)
            throw new ArgumentException("Pilih minimal satu folder.", nameof(movingFolderIds));

        // Union of every selected folder's subtree. The set removes duplicates when a folder and
        // one of its descendants are both selected.
        var blocked = new HashSet<string>();
        foreach (var id in movingFolderIds)
        {
            foreach (var descendantId in App.Folders.CollectFolderAndDescendantIds(category, id))
                blocked.Add(descendantId);
        }

        if (movingFolderIds.Count == 1)
        {
            // The name comes first from the caller, then from the folder list, and finally falls
            // back to the raw id.
            var name = singleFolderDisplayName
                       ?? App.Folders.ListFolders(category).FirstOrDefault(f => f.Id == movingFolderIds[0])?.Name
                       ?? movingFolderIds[0];
            TitleLine.Text = copyInsteadOfMove ? "Salin folder" : "Pilih lokasi tujuan";
            if (copyInsteadOfMove)
            {
                Title = "Salin folder";
                MoveButton.Content = "Salin";
                InfoBlock.Text =
                    $"Folder «{name}» akan disalin ke lokasi yang Anda pilih di bawah.\n\n" +
                    "Subfolder dan dokumen di dalamnya ikut disalin; folder asli tidak diubah.";
            }
            else
            {
                InfoBlock.Text =
                    $"Folder «{name}» akan dipindahkan ke lokasi yang Anda pilih di bawah.\n\n" +
                    "Subfolder dan dokumen di dalamnya ikut dipindah.";
            }
        }
        else
        {
            TitleLine.Text = copyInsteadOfMove ? "Salin folder" : "Pilih lokasi tujuan";
            if (copyInsteadOfMove)
            {
                Title = "Salin folder";
                MoveButton.Content = "Salin";
                InfoBlock.Text =
                    $"{movingFolderIds.Count} folder yang dipilih akan disalin ke lokasi yang Anda pilih di bawah.\n\n" +
                    "Subfolder dan dokumen di dalamnya ikut disalin; folder asli tidak diubah.";
            }
            else
            {
                InfoBlock.Text =
                    $"{movingFolderIds.Count} folder yang dipilih akan dipindahkan ke lokasi yang Anda pilih di bawah.\n\n" +
                    "Subfolder dan dokumen di dalamnya ikut dipindah.";
            }
        }

        var all = App.Folders.ListFolders(category);
        var rootLabel = categoryRootLabel ?? "Akar (tanpa folder)";
        // The root is selected at the start, so confirming without choosing anything targets the
        // root (null parent).
        var rootItem = new TreeViewItem
        {
            Header = FolderPickerHeader.CreateYellowFolderRow(rootLabel),
            Tag = null,
            IsExpanded = true,
            IsSelected = true
        };
        BuildFolderItems(rootItem, null, all, blocked);
        FolderTree.Items.Add(rootItem);

        // Focus is deferred to Loaded so the item is in the visual tree when it receives keyboard
        // focus.
        Loaded += (_, _) =>
        {
            rootItem.Focus();
            Keyboard.Focus(rootItem);
        };
    }

    /// <summary>
    /// Each level scans the whole list for children of parentId and sorts them by name without
    /// regard to case. Excluded folders are skipped and never recursed into, so their subtrees drop
    /// out as well. Folders whose parent chain does not lead back to null never appear.
    /// </summary>
    private static void BuildFolderItems(TreeViewItem parent, string? parentId, List<FolderRecord> all,
        HashSet<string> excludedFolderIds)
    {
        foreach (var f in all.Where(x => x.ParentId == parentId && !excludedFolderIds.Contains(x.Id))
                     .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            var item = new TreeViewItem { Header = FolderPickerHeader.CreateYellowFolderRow(f.Name), Tag = f.Id };
            parent.Items.Add(item);
            BuildFolderItems(item, f.Id, all, excludedFolderIds);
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

        // The root's Tag is null, so choosing the root yields a null id.
        SelectedParentFolderId = sel.Tag as string;
        DialogResult = true;
    }
}
