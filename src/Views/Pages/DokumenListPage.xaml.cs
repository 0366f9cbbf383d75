/*
 * Lists the documents and folders of one category key: a folder tree on the left, and one shared
 * collection behind a detail grid and an icon list, of which only one is visible. Folder selection
 * lives in the page's own id set, current folder id and Shift anchor, not in the TreeView, and
 * each change ends in MuatUlang, which clears Baris and refills it from App.Documents by favorites
 * mode, search text and current folder. Commands call App.Documents or App.Folders, then rebuild
 * the tree with MuatFolderTree or just the list. Shortcuts hook the host window between Loaded and
 * Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using Ookii.Dialogs.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using Torrerio.Arsip.App.Models;
using Torrerio.Arsip.App.Helpers;
using System.Linq;
using Torrerio.Arsip.App.Services;
using Torrerio.Arsip.App.Views.Windows;
using System.Windows.Media;
using System.Diagnostics;
using Page = System.Windows.Controls.Page;
using ContextMenu = System.Windows.Controls.ContextMenu;

namespace Torrerio.Arsip.App.Views.Pages;

public partial class DokumenListPage : Page
{
    /// <summary>
    /// Single collection used as ItemsSource by both GridDokumen and ListViewDokumen, so changing
    /// the view mode needs no reload; MuatUlang clears it and passes it to App.Documents to be
    /// filled again.
    /// </summary>
    public ObservableCollection<DokumenItem> Baris { get; } = new();

    /// <summary>
    /// Drag data for one document: the value is its id as a plain string, which FolderTree_Drop
    /// casts back to string.
    /// </summary>
    private const string DragDataFormat = "TorrerioArsip.DocumentId";
    /// <summary>Memindah folder: satu ID per baris (bisa banyak folder).</summary>
    private const string FolderDragFormat = "TorrerioArsip.FolderId";

    /// <summary>Kategori Favorit: pohon hanya berisi satu akar tanpa folder.</summary>
    private bool IsFavoritesView =>
        DocumentCategoryKeys.IsFavoritesCategory(_jenis);

    /// <summary>Ikon folder di pohon kiri (bukan akar kategori).</summary>
    private static readonly SolidColorBrush FolderTreeIconYellowBrush = new(Color.FromRgb(0xEB, 0xC0, 0x47));

    /// <summary>Latar kuning lembut untuk folder terpilih di pohon.</summary>
    private static readonly SolidColorBrush FolderSelectionBrush =
        new(Color.FromRgb(0xFF, 0xF2, 0xCC));

    /// <summary>
    /// Category key from the constructor; every App.Folders call and most App.Documents calls are
    /// scoped by it. In the favorites view, per-file commands look up each document's own category
    /// instead.
    /// </summary>
    private readonly string _jenis;
    private readonly string _kategoriDisplayName;
    /// <summary>
    /// Folder whose contents the list shows when the search box is empty; null stands for the
    /// category root. With several folders selected it holds the one last clicked, or the one kept
    /// after a Ctrl-click, and new folders, imports and new files go under it.
    /// </summary>
    private string? _folderId;
    /// <summary>
    /// Pointer position at left button down, taken relative to the window through
    /// GetPosition(null), so the move handlers can compare it with the system minimum drag
    /// distances before starting a drag. The folder tree keeps its own start point in the next
    /// field.
    /// </summary>
    private System.Windows.Point _dragStart;
    private System.Windows.Point _folderDragStart;
    /// <summary>Folder yang akan diseret; disimpan saat klik sebelum DoDragDrop.</summary>
    private string[]? _folderDragPendingIds;
    /// <summary>Item folder terakhir diklik tanpa Shift — jangkauan Shift mengikuti urutan tampilan pohon.</summary>
    private TreeViewItem? _folderAnchorItem;
    /// <summary>
    /// Set while a Ctrl-click in the tree rewrites the selection, so FolderTree_SelectedItemChanged
    /// ignores the IsSelected changes that handler makes itself and does not collapse the
    /// multi-selection back to one folder.
    /// </summary>
    private bool _folderSelectionSyncFromMouse;
    /// <summary>
    /// Re-entry guard for FolderTree_SelectedItemChanged: that handler writes IsSelected on tree
    /// items, which raises the same event again.
    /// </summary>
    private bool _folderTreeSelectionSyncSuppress;
    /// <summary>
    /// Document row or icon under the pointer at left button down; a move with the button held
    /// turns it into a drag. It is cleared on button up and as soon as a drag starts, so one press
    /// starts at most one drag.
    /// </summary>
    private DokumenItem? _dragCandidate;
    /// <summary>
    /// Window whose PreviewKeyDown carries the page shortcuts; kept so Unloaded removes the handler
    /// from the same window and repeated loads do not stack handlers.
    /// </summary>
    private Window? _hostWindow;

    /// <summary>Daftar folder dari DB untuk kategori ini.</summary>
    private List<FolderRecord>? _cachedFolders;

    /// <summary>
    /// Current layout of the document area. Details shows GridDokumen; every other value shows
    /// ListViewDokumen with a panel, container style and item template picked in
    /// TerapkanModeTampilanDokumen.
    /// </summary>
    private DokumenViewMode _viewMode;
    /// <summary>
    /// While set, the combo and checkbox handlers return at once, so values written by
    /// InisialisasiTampilanDokumenDariPengaturan are not saved back to settings as if the user had
    /// chosen them.
    /// </summary>
    private bool _suppressComboTampilan;
    private bool _suppressChkEkstensi;

    /// <summary>
    /// Folder ids selected in the tree, compared ordinally. A WPF TreeView holds one selected item
    /// only, so this set is the multi-selection that move, copy, delete and the highlight in
    /// ApplyFolderSelectionVisuals read; an empty set together with a null _folderId means the root
    /// is chosen.
    /// </summary>
    private readonly HashSet<string> _selectedFolderIds = new(StringComparer.Ordinal);

    /// <summary>Urutan tampilan pohon kiri (dari kiri → kanan, atas → bawah) — untuk jangkauan Shift.</summary>
    private readonly List<TreeViewItem> _flatFolderItems = new();

    /// <summary>
    /// Freezing the shared static brushes makes them read-only, so the many tree items and headers
    /// that reference them can share one instance without change tracking.
    /// </summary>
    static DokumenListPage()
    {
        FolderSelectionBrush.Freeze();
        FolderTreeIconYellowBrush.Freeze();
    }

    /// <summary>
    /// Reads the category key, sets title and tooltip, points both document views at Baris and
    /// wires the tree handlers; the folder tree and the list are first loaded in
    /// OnDokumenListLoaded, not here.
    /// </summary>
    public DokumenListPage(string jenis)
    {
        _jenis = jenis;
        InitializeComponent();
        // Favorites get the fixed label, a custom category uses its registered display name and
        // falls back to the raw key when none is found, and a built-in category shows its key as
        // is.
        _kategoriDisplayName = DocumentCategoryKeys.IsFavoritesCategory(jenis)
            ? "Favorit"
            : (DocumentCategoryKeys.IsCustomCategory(jenis)
                ? (App.CustomCategories.TryGetDisplayName(jenis) ?? jenis)
                : jenis);
        JudulBlock.Text = $"Dokumen — {_kategoriDisplayName}";
        TerapkanChromeKategori(jenis);

        GridDokumen.ItemsSource = Baris;
        ListViewDokumen.ItemsSource = Baris;
        // The icon list reuses the grid's context menu, so one set of Ctx handlers serves both
        // views; those handlers read the selection through GetSelectedDokumenItems, which follows
        // the visible view.
        ListViewDokumen.ContextMenu = GridDokumen.ContextMenu;
        FolderTree.PreviewMouseLeftButtonDown += FolderTree_PreviewMouseLeftButtonDown;
        FolderTree.SelectedItemChanged += FolderTree_SelectedItemChanged;
        FolderTree.PreviewMouseMove += FolderTree_PreviewMouseMove_FolderDrag;
        // A navigation page can be loaded and unloaded more than once, so the host window hook is
        // attached in Loaded and removed in Unloaded rather than in the constructor.
        Loaded += OnDokumenListLoaded;
        Unloaded += OnDokumenListUnloaded;
    }

    /// <summary>Lepas pintasan keyboard dari jendela induk.</summary>
    private void OnDokumenListUnloaded(object sender, RoutedEventArgs e)
    {
        // Nothing to remove when Loaded found no host window.
        if (_hostWindow != null)
        {
            _hostWindow.PreviewKeyDown -= Page_PreviewKeyDown;
            _hostWindow = null;
        }
    }

    private void OnDokumenListLoaded(object sender, RoutedEventArgs e)
    {
        // Window.GetWindow returns null when the page is not hosted in a window; the shortcuts are
        // then simply not wired.
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow != null)
            _hostWindow.PreviewKeyDown += Page_PreviewKeyDown;
        // MuatFolderTree ends by calling MuatUlang, so this is also the first load of the document
        // list.
        MuatFolderTree();
        ApplyTrialToolbarState();
        // The favorites tree has no folders to drop onto, so drops are switched off;
        // FolderTree_DragOver and FolderTree_Drop also refuse them there.
        FolderTree.AllowDrop = !IsFavoritesView;
        InisialisasiTampilanDokumenDariPengaturan();
    }

    private void InisialisasiTampilanDokumenDariPengaturan()
    {
        // The stored mode string is parsed and the combo moved to it under the suppress flag, so
        // ComboTampilan_SelectionChanged does not write the same value back to settings.
        _viewMode = DokumenViewModeHelper.Parse(App.Settings.DokumenListViewMode);
        _suppressComboTampilan = true;
        SetComboTampilanKeMode(_viewMode);
        TerapkanModeTampilanDokumen();
        _suppressComboTampilan = false;

        // The checkbox is set under its own flag for the same reason.
        _suppressChkEkstensi = true;
        ChkTampilkanEkstensi.IsChecked = App.Settings.ShowFileExtensions;
        _suppressChkEkstensi = false;
    }

    private void ChkTampilkanEkstensi_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressChkEkstensi)
            return;
        // The new value is saved at once, then Items.Refresh regenerates the item containers of
        // both views so their bindings are evaluated again; Baris itself is not reloaded.
        App.Settings.ShowFileExtensions = ChkTampilkanEkstensi.IsChecked == true;
        SettingsService.Save(App.Settings);
        GridDokumen.Items.Refresh();
        ListViewDokumen.Items.Refresh();
    }

    private void SetComboTampilanKeMode(DokumenViewMode mode)
    {
        // Looks for the ComboBoxItem whose Tag equals the settings string, ignoring case, and
        // stops at the first match.
        string tag = DokumenViewModeHelper.ToSettingsString(mode);
        foreach (object it in ComboTampilan.Items)
        {
            if (it is ComboBoxItem cbi && cbi.Tag is string t &&
                string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))
            {
                ComboTampilan.SelectedItem = cbi;
                return;
            }
        }

        // No item carries the tag, so the first item is selected instead.
        ComboTampilan.SelectedIndex = 0;
    }

    /// <summary>Pengguna mengganti mode tampilan: simpan ke pengaturan dan pertahankan seleksi.</summary>
    private void ComboTampilan_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboTampilan)
            return;
        if (ComboTampilan.SelectedItem is not ComboBoxItem cbi || cbi.Tag is not string tag)
            return;

        DokumenViewMode next = DokumenViewModeHelper.Parse(tag);
        // Choosing the mode already in use does nothing, so settings are not saved again.
        if (next == _viewMode)
            return;

        // The selection is read from the view that is about to be hidden, because each control
        // keeps its own selection; after the switch SyncSelectionToActiveList copies it to the
        // view that becomes visible.
        List<DokumenItem> sebelum = GetSelectedDokumenItems();
        _viewMode = next;
        App.Settings.DokumenListViewMode = DokumenViewModeHelper.ToSettingsString(_viewMode);
        SettingsService.Save(App.Settings);

        TerapkanModeTampilanDokumen();
        SyncSelectionToActiveList(sebelum);
        PerbaruiFooterDaftar();
    }

    /// <summary>Mode utama: DataGrid detail / ListView ikon + item template yang sesuai.</summary>
    private void TerapkanModeTampilanDokumen()
    {
        // Details needs only the grid; the ListView keeps whatever panel and template it had and
        // is just collapsed.
        if (_viewMode == DokumenViewMode.Details)
        {
            GridDokumen.Visibility = Visibility.Visible;
            ListViewDokumen.Visibility = Visibility.Collapsed;
            return;
        }

        GridDokumen.Visibility = Visibility.Collapsed;
        ListViewDokumen.Visibility = Visibility.Visible;

        // List mode may scroll sideways; the wrapping modes turn horizontal scrolling off so the
        // ListView's ScrollViewer hands the items panel the visible width to lay out against.
        if (_viewMode == DokumenViewMode.List)
            ScrollViewer.SetHorizontalScrollBarVisibility(ListViewDokumen, ScrollBarVisibility.Auto);
        else
            ScrollViewer.SetHorizontalScrollBarVisibility(ListViewDokumen, ScrollBarVisibility.Disabled);

        // FindResource throws when a key is absent, so the panel, style and template keys for each
        // mode must exist in the page resources.
        ListViewDokumen.ItemsPanel = _viewMode == DokumenViewMode.List
            ? (ItemsPanelTemplate)FindResource("DocListPanelVertical")
            : (ItemsPanelTemplate)FindResource("DocListPanelWrap");

        ListViewDokumen.ItemContainerStyle = _viewMode == DokumenViewMode.List
            ? (Style)FindResource("DocListViewItemStretch")
            : (Style)FindResource("DocListViewItemWrap");

        // Any value without its own entry uses the large icon template; Details never reaches here
        // because it returned earlier.
        string key = _viewMode switch
        {
            DokumenViewMode.List => "DtDocList",
            DokumenViewMode.SmallIcons => "DtDocWrapSmall",
            DokumenViewMode.MediumIcons => "DtDocWrapMed",
            DokumenViewMode.LargeIcons => "DtDocWrapLarge",
            DokumenViewMode.ExtraLargeIcons => "DtDocWrapXl",
            DokumenViewMode.Tiles => "DtDocTiles",
            DokumenViewMode.Content => "DtDocContent",
            _ => "DtDocWrapLarge",
        };

        ListViewDokumen.ItemTemplate = (DataTemplate)FindResource(key);
    }

    /// <summary>Salin seleksi ke tampilan aktif setelah berpindah antara grid dan ikon.</summary>
    private void SyncSelectionToActiveList(IReadOnlyList<DokumenItem> previouslySelected)
    {
        // Items are matched by Id. The visible list's selection is cleared first, so it ends with
        // exactly the items selected before; for example three rows picked in the grid are the
        // same three icons after switching to large icons.
        var ids = new HashSet<string>(previouslySelected.Select(x => x.Id), StringComparer.Ordinal);
        if (IsDetailView)
        {
            GridDokumen.SelectedItems.Clear();
            foreach (DokumenItem item in Baris.Where(x => ids.Contains(x.Id)))
                GridDokumen.SelectedItems.Add(item);
        }
        else
        {
            ListViewDokumen.SelectedItems.Clear();
            foreach (DokumenItem item in Baris.Where(x => ids.Contains(x.Id)))
                ListViewDokumen.SelectedItems.Add(item);
        }
    }

    private bool IsDetailView => _viewMode == DokumenViewMode.Details;

    /// <summary>
    /// Checks both views whatever the current mode.
    /// </summary>
    private bool IsFocusInDocumentList(DependencyObject? focus)
    {
        if (focus == null)
            return false;
        return IsUnderVisualParent(GridDokumen, focus) || IsUnderVisualParent(ListViewDokumen, focus);
    }

    /// <summary>
    /// Returns SelectedItem of the visible control, which in a multi-selection is the first item of
    /// the current selection, not necessarily the one last clicked.
    /// </summary>
    private DokumenItem? GetPrimarySelectedDokumenItem()
    {
        if (IsDetailView)
        {
            if (GridDokumen.SelectedItem is DokumenItem one)
                return one;
        }
        else if (ListViewDokumen.SelectedItem is DokumenItem lv)
            return lv;
        return null;
    }

    private void ApplyTrialToolbarState()
    {
        // Without activation the whole restricted toolbar area is disabled and its tooltip
        // explains why; favorites mode then hides the import, sync and folder groups in either
        // case.
        bool full = App.Settings.IsActivated;
        TrialRestrictedToolbar.IsEnabled = full;
        TrialRestrictedToolbar.ToolTip = full ? null : Localization.Loc.Trial_TooltipToolbarDisabled;
        TerapkanToolbarModeFavorit();
    }

    /// <summary>Toolbar khusus mode Favorit: tanpa impor/sinkron dan tanpa tombol folder.</summary>
    private void TerapkanToolbarModeFavorit()
    {
        // Visibility depends only on the page category, so it stays fixed for the life of the
        // page.
        var vis = IsFavoritesView ? Visibility.Collapsed : Visibility.Visible;
        ToolbarImporSinkron.Visibility = vis;
        ToolbarSeparatorBeforeFolder.Visibility = vis;
        ToolbarFolderVault.Visibility = vis;
    }

    private void ApplyTrialToFolderContextMenu(ContextMenu cm)
    {
        // Every MenuItem directly in the menu follows the activation flag; separators and nested
        // items are left alone.
        bool full = App.Settings.IsActivated;
        foreach (object? o in cm.Items)
        {
            if (o is MenuItem mi)
                mi.IsEnabled = full;
        }
    }

    private void Page_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The handler listens on the whole host window, so it steps aside while any text box has
        // focus; otherwise Delete, F2 or Ctrl+C typed in the search box would act on the
        // documents.
        if (System.Windows.Input.Keyboard.FocusedElement is TextBoxBase)
            return;

        DependencyObject? focus = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;

        if (e.Key == Key.F5)
        {
            // Segarkan daftar dokumen (termasuk folder yang dipilih di pohon).
            SegarkanDaftarDokumen();
            e.Handled = true;
        }
        // F2 — ubah nama (berkas/folder terpilih)
        else if (e.Key == Key.F2)
        {
            // F2 is resolved in order: focus in the tree renames the selected folder; focus in the
            // document list renames only when exactly one item is selected; otherwise the primary
            // selected item, and last the tree's folder selection.
            if (focus != null && IsUnderVisualParent(FolderTree, focus))
            {
                TryRenameFolderTerseleksi();
                e.Handled = true;
                return;
            }

            if (focus != null && IsFocusInDocumentList(focus))
            {
                List<DokumenItem> selFocus = GetSelectedDokumenItems();
                if (selFocus.Count != 1)
                {
                    MessageBox.Show("Ubah nama hanya untuk satu berkas atau folder. Kurangi pilihan hingga satu baris.",
                        "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
                    e.Handled = true;
                    return;
                }

                TryRenameDokumen(selFocus[0]);
                e.Handled = true;
                return;
            }

            DokumenItem? single = GetPrimarySelectedDokumenItem();
            if (single != null)
            {
                TryRenameDokumen(single);
                e.Handled = true;
                return;
            }

            // No document is selected, so the folder chosen in the tree is renamed, if there is
            // one.
            if (_selectedFolderIds.Count > 0 || _folderId != null)
            {
                TryRenameFolderTerseleksi();
                e.Handled = true;
            }
        }
        // Ctrl+X — pindahkan ke folder lain
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.X)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+X is not taken; the shortcut
            // acts only when focus is in the document list.
            if (focus != null && IsFocusInDocumentList(focus))
            {
                if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
                {
                    e.Handled = true;
                    return;
                }

                Pindahkan_Click(this, e);
                e.Handled = true;
            }
        }
        // Ctrl+C — salin ke folder lain
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
        {
            // Ctrl+C calls CtxSalin_Click only from the document list; that handler does its own
            // activation check and shows the destination dialog.
            if (focus != null && IsFocusInDocumentList(focus))
            {
                CtxSalin_Click(this, e);
                e.Handled = true;
            }
        }
        // Delete — hapus terpilih (berkas/folder di vault); hanya di daftar file atau pohon folder
        else if (e.Key == Key.Delete)
        {
            // Focus in the tree goes to HapusFolder_Click, which refuses more than one selected
            // folder.
            if (focus != null && IsUnderVisualParent(FolderTree, focus))
            {
                HapusFolder_Click(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }

            // With focus in the list the key is consumed even when nothing is selected, so no
            // other element handles Delete.
            if (focus != null && IsFocusInDocumentList(focus))
            {
                List<DokumenItem> sel = GetSelectedDokumenItems();
                if (sel.Count > 0)
                {
                    KonfirmasiHapusBeberapa(sel);
                }
                e.Handled = true;
                return;
            }

            // Focus elsewhere: the selection of the visible list is deleted, falling back to the
            // primary item alone if the list reports no selected items.
            DokumenItem? single = GetPrimarySelectedDokumenItem();
            if (single != null)
            {
                List<DokumenItem> block = GetSelectedDokumenItems();
                if (block.Count == 0)
                    block = new List<DokumenItem> { single };
                KonfirmasiHapusBeberapa(block);
                e.Handled = true;
            }
        }
        // Enter — buka berkas/folder yang terpilih (sama seperti Buka di toolbar atau dobel-klik)
        else if (e.Key == Key.Enter)
        {
            // Enter in the tree keeps its default behaviour, and with nothing selected in the list
            // the key is left unhandled.
            if (focus != null && IsUnderVisualParent(FolderTree, focus))
                return;
            if (GetPrimarySelectedDokumenItem() == null)
                return;
            BukaSelectionDariShortcut();
            e.Handled = true;
        }
    }

    private void BukaSelectionDariShortcut()
    {
        // A folder row is opened by making it the current tree folder; a file goes to BukaDokumen.
        var item = GetPrimarySelectedDokumenItem();
        if (item == null)
            return;
        if (item.IsFolder)
        {
            PilihFolderDiPohon(item.Id);
            return;
        }

        BukaDokumen(item);
    }

    /// <summary>
    /// Walks visual parents from the child upward and compares references, so a child equal to the
    /// parent also counts as under it.
    /// </summary>
    private static bool IsUnderVisualParent(DependencyObject parent, DependencyObject child)
    {
        if (child == null)
            return false;
        for (DependencyObject? d = child; d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (ReferenceEquals(d, parent))
                return true;
        }

        return false;
    }

    private void TerapkanChromeKategori(string jenis)
    {
        // Favorites get their own tooltip and return; custom categories share one text; built-in
        // keys pick a text by exact name, and an unknown key gets the general one.
        if (DocumentCategoryKeys.IsFavoritesCategory(jenis))
        {
            JudulBlock.ToolTip =
                "Pintasan cepat ke berkas yang Anda tandai. Kolom Lokasi menunjukkan kategori dan folder asli di vault.";
            return;
        }

        JudulBlock.ToolTip = DocumentCategoryKeys.IsCustomCategory(jenis) ? "Kategori kustom: impor semua jenis berkas, folder, dan pencarian di vault."
            : jenis switch
            {
                "Excel" => "Kelola spreadsheet, impor ke vault, dan atur folder untuk berkas Excel.",
                "PDF" => "Kelola dokumen PDF, impor, dan organisasi folder.",
                "Word" => "Kelola dokumen Word, impor, dan folder di vault.",
                "Gambar" => "Kelola gambar (JPG, PNG, …), impor, dan folder.",
                "Audio" => "Kelola berkas audio (MP3, WAV, …), impor, dan folder di vault.",
                "Video" => "Kelola berkas video (MP4, MKV, …), impor, dan folder di vault.",
                "Lainnya" => "Kelola berkas lain di vault dengan folder dan pencarian.",
                _ => "Kelola berkas di vault dengan folder dan pencarian.",
            };
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each text change reloads the list at once, with no delay between keystrokes.
        MuatUlang();
    }

    private void MuatFolderTree(IReadOnlyList<string?>? restoreFolderIds = null)
    {
        // Favorites: the tree is reset to one root node with no folders and all selection state
        // cleared; MuatUlang then loads favorites instead of folder contents.
        if (IsFavoritesView)
        {
            FolderTree.Items.Clear();
            _flatFolderItems.Clear();
            _selectedFolderIds.Clear();
            _folderAnchorItem = null;
            _folderDragPendingIds = null;
            // The folder cache is emptied so no folder records of an earlier load remain.
            _cachedFolders = new List<FolderRecord>();
            var favoritesRoot = new TreeViewItem
            {
                Header = CreateFolderHeader("Favorit"),
                Tag = null,
            };
            FolderTree.Items.Add(favoritesRoot);
            favoritesRoot.IsExpanded = true;
            favoritesRoot.IsSelected = true;
            _folderId = null;
            ApplyFolderSelectionVisuals();
            MuatUlang();
            return;
        }

        // Expanded folders are recorded by id before the items are thrown away, since rebuilt
        // items start collapsed; only folder items are scanned, and the root is expanded again
        // below in any case.
        List<string>? previousExpandedIds = null;
        if (_flatFolderItems.Count > 0)
        {
            previousExpandedIds = new List<string>();
            foreach (TreeViewItem tv in _flatFolderItems)
            {
                if (tv.Tag is string id && tv.IsExpanded)
                    previousExpandedIds.Add(id);
            }
        }
        // All selection state points at items about to be discarded, so it is reset; the anchor in
        // particular would not be found in the new flat list.
        FolderTree.Items.Clear();
        _flatFolderItems.Clear();
        _selectedFolderIds.Clear();
        _folderAnchorItem = null;
        _folderDragPendingIds = null;
        var root = new TreeViewItem { Header = CreateFolderHeader(_kategoriDisplayName), Tag = null };
        FolderTree.Items.Add(root);
        // Folders are read once per rebuild and kept in _cachedFolders, which MuatUlang hands to
        // App.Documents when it loads a folder's contents.
        List<FolderRecord> data = App.Folders.ListFolders(_jenis);
        _cachedFolders = data;
        BuildFolderItems(root, null, data);
        root.IsExpanded = true;
        _folderId = null;
        // Restore ids become the selection, and the last one becomes the current folder and Shift
        // anchor. For example restoring ["a", "b"] selects both, shows the contents of "b" and
        // makes later Shift ranges start at "b".
        if (restoreFolderIds is { Count: > 0 })
        {
            foreach (string? rid in restoreFolderIds)
                _selectedFolderIds.Add(rid!);
            _folderId = restoreFolderIds[^1];
            _folderAnchorItem = FindTreeViewItemByFolderId(FolderTree.Items, _folderId!);
            // Selecting the anchor raises SelectedItemChanged, which returns early because the id
            // set and current folder already match it.
            root.IsSelected = false;
            if (_folderAnchorItem != null)
                _folderAnchorItem.IsSelected = true;
        }
        else
            root.IsSelected = true;
        ApplyFolderSelectionVisuals();
        // Ancestors of every restored folder are expanded so each selected node is visible.
        if (restoreFolderIds is { Count: > 0 })
        {
            foreach (string? selId in restoreFolderIds)
            {
                TreeViewItem? tv = FindTreeViewItemByFolderId(FolderTree.Items, selId!);
                if (tv != null)
                    ExpandTreeViewParents(tv);
            }
        }
        // Folders expanded before the rebuild are opened again when they still exist and have
        // children, together with their ancestors.
        if (previousExpandedIds is { Count: > 0 })
        {
            foreach (string id in previousExpandedIds)
            {
                TreeViewItem? tv = FindTreeViewItemByFolderId(FolderTree.Items, id);
                if (tv != null)
                {
                    ExpandTreeViewParents(tv);
                    if (tv.Items.Count > 0)
                        tv.IsExpanded = true;
                }
            }
        }
        // Scrolls the current folder into view only when a selection was restored.
        if (restoreFolderIds is { Count: > 0 } && _folderAnchorItem != null)
            _folderAnchorItem.BringIntoView();

        MuatUlang();
    }

    private void BuildFolderItems(TreeViewItem parent, string? parentId, List<FolderRecord> all)
    {
        // Recursive build: at each level the children of parentId are taken from the full list,
        // sorted by name ignoring case, and each is added before its own children. The flat list
        // therefore follows top-to-bottom order as if every branch were open, and includes folders
        // in collapsed branches, so a Shift range takes those in too. A record whose ParentId
        // matches no listed folder is never reached.
        foreach (FolderRecord f in all.Where(x => x.ParentId == parentId).OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            var tv = new TreeViewItem { Header = CreateFolderHeader(f.Name), Tag = f.Id };
            _flatFolderItems.Add(tv);
            parent.Items.Add(tv);
            BuildFolderItems(tv, f.Id, all);
        }
    }

    internal static StackPanel CreateFolderHeader(string displayName)
    {
        // Header of a tree node: an icon glyph followed by the name label. GetFolderHeaderText
        // reads the name back from the second child, so the order of the two children has to stay
        // as it is.
        var panel = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0),
        };
        var glyph = new TextBlock
        {
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            Text = "\uE8B7",
            Foreground = FolderTreeIconYellowBrush,
            FontSize = 17,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        var label = new TextBlock
        {
            Text = displayName,
            FontSize = 13,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = 20,
        };
        panel.Children.Add(glyph);
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>Teks tampilan pohon (header dari <see cref="CreateFolderHeader"/> atau teks polos root).</summary>
    private static string GetFolderHeaderText(TreeViewItem tv)
    {
        // A plain string header is returned as is; a panel built by CreateFolderHeader yields its
        // label text; anything else falls back to ToString, or an empty string for no header.
        if (tv.Header is string s)
            return s;
        if (tv.Header is StackPanel sp && sp.Children.Count >= 2 && sp.Children[1] is TextBlock tb)
            return tb.Text;
        return tv.Header?.ToString() ?? string.Empty;
    }

    /// <summary>Sorot folder terpilih di pohon, atau akar bila tidak ada folder terpilih.</summary>
    private void ApplyFolderSelectionVisuals()
    {
        // The highlight comes from the id set, not from TreeView.IsSelected, so several folders
        // can be shown as chosen at once.
        foreach (TreeViewItem tv in _flatFolderItems)
        {
            if (tv.Tag is string id && _selectedFolderIds.Contains(id))
                tv.Background = FolderSelectionBrush;
            else
                tv.Background = Brushes.Transparent;
        }

        if (FolderTree.Items.Count > 0 && FolderTree.Items[0] is TreeViewItem root)
        {
            // The root is highlighted only when neither a current folder nor any selected folder
            // exists.
            bool highlight = _folderId == null && _selectedFolderIds.Count == 0;
            root.Background = highlight ? FolderSelectionBrush : Brushes.Transparent;
        }
    }

    private void FolderTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Runs in the preview phase, before the TreeViewItem selects itself. Branches that set
        // Handled stop that default selection; a plain click lets it run, and
        // FolderTree_SelectedItemChanged then finds the state already matching.
        TreeViewItem? clicked = FindTreeViewItemFromPoint(FolderTree, e.GetPosition(FolderTree));
        if (clicked == null)
            return;

        // Klik pada tombol expander: hanya buka/tutup tanpa mengubah seleksi.
        if (IsClickOnTreeViewExpanderGlyph(e, clicked))
        {
            e.Handled = true;
            // Toggles only nodes with children; the press is consumed either way, so the selection
            // stays as it was.
            if (clicked.Items.Count > 0)
                clicked.IsExpanded = !clicked.IsExpanded;
            return;
        }

        // A new press forgets any pending folder drag; each branch below sets the ids that a drag
        // from this press would carry.
        _folderDragStart = e.GetPosition(null);
        _folderDragPendingIds = null;
        string? id = clicked.Tag as string;
        if (id != null)
        {
            ExpandFolderOnSelect(clicked);
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // Shift range by positions in the flat list. Example: flat order [A, A1, B, C], anchor
            // A at 0, click C at 3: the set becomes {A, A1, B, C} and C becomes the current
            // folder. The anchor is not moved, so another Shift-click still measures from A. A
            // root anchor, or one not in the list, falls through to the Ctrl or plain click logic.
            if (shift && _folderAnchorItem != null && _folderAnchorItem.Tag is string)
            {
                int i0 = _flatFolderItems.IndexOf(_folderAnchorItem);
                int i1 = _flatFolderItems.IndexOf(clicked);
                if (i0 >= 0 && i1 >= 0)
                {
                    e.Handled = true;
                    int lo = Math.Min(i0, i1);
                    int hi = Math.Max(i0, i1);
                    _selectedFolderIds.Clear();
                    for (int i = lo; i <= hi; i++)
                    {
                        if (_flatFolderItems[i].Tag is string sid)
                            _selectedFolderIds.Add(sid);
                    }
                    _folderId = id;
                    SyncFolderTreeViewSingleSelected(clicked);
                    ApplyFolderSelectionVisuals();
                    MuatUlang();
                    // The pending drag carries the whole range, so dragging right after a
                    // Shift-click moves every folder in it.
                    _folderDragPendingIds = _selectedFolderIds.Count > 0
                        ? _selectedFolderIds.ToArray()
                        : null;
                    return;
                }
            }

            // Ctrl-click toggles the clicked folder in the set and makes it the new anchor.
            if (ctrl)
            {
                e.Handled = true;
                _folderSelectionSyncFromMouse = true;
                try
                {
                    if (_selectedFolderIds.Contains(id))
                        _selectedFolderIds.Remove(id);
                    else
                        _selectedFolderIds.Add(id);

                    _folderAnchorItem = clicked;

                    // Removing the last selected folder returns to the root and clears the current
                    // folder and any pending drag.
                    if (_selectedFolderIds.Count == 0)
                    {
                        _folderId = null;
                        if (FolderTree.Items[0] is TreeViewItem rootItem)
                            rootItem.IsSelected = true;
                        ApplyFolderSelectionVisuals();
                        MuatUlang();
                        _folderDragPendingIds = null;
                        return;
                    }

                    // A folder Ctrl-clicked away is not shown; one still in the selection is.
                    if (!_selectedFolderIds.Contains(id) &&
                        _flatFolderItems.FirstOrDefault(tv => tv.Tag is string t && _selectedFolderIds.Contains(t)) is { } still)
                    {
                        clicked = still;
                        id = (string)still.Tag;
                    }

                    // The current folder follows the item chosen above, and the pending drag
                    // carries every selected id.
                    _folderId = id;
                    SyncFolderTreeViewSingleSelected(clicked);
                    ApplyFolderSelectionVisuals();
                    MuatUlang();
                    _folderDragPendingIds = _selectedFolderIds.ToArray();
                }
                finally
                {
                    // The flag is cleared at Background priority, not at once, so it is still set
                    // while notifications raised by the IsSelected writes above, and work queued
                    // at higher priority, are handled.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() => _folderSelectionSyncFromMouse = false));
                }
            }
            else
            {
                // Plain click: the clicked folder alone becomes the selection, the anchor and the
                // current folder.
                _selectedFolderIds.Clear();
                _selectedFolderIds.Add(id);
                _folderAnchorItem = clicked;
                _folderId = id;
                SyncFolderTreeViewSingleSelected(clicked);
                ApplyFolderSelectionVisuals();
                MuatUlang();
                _folderDragPendingIds = _selectedFolderIds.ToArray();
            }
            return;
        }

        // Klik pada node "Akar" (Tag null) — tampilkan seluruh kategori tanpa filter folder.
        if (clicked.Tag == null)
        {
            // The root press is consumed; the root becomes the anchor, every folder item is
            // deselected and the list shows the whole category. No folder drag can start from the
            // root.
            e.Handled = true;
            ExpandFolderOnSelect(clicked);
            _selectedFolderIds.Clear();
            _folderAnchorItem = clicked;
            _folderId = null;
            _folderDragPendingIds = null;
            foreach (TreeViewItem tv in _flatFolderItems)
            {
                if (tv.IsSelected)
                    tv.IsSelected = false;
            }
            clicked.IsSelected = true;
            ApplyFolderSelectionVisuals();
            MuatUlang();
        }
    }

    private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Reacts to selection changes that did not come through the mouse handler, such as arrow
        // keys. It returns while its own writes are running, during a Ctrl-click, or while Ctrl is
        // held, so Ctrl with arrow keys does not reset a multi-selection.
        if (_folderTreeSelectionSyncSuppress)
            return;
        if (_folderSelectionSyncFromMouse || Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            return;
        if (e.NewValue is not TreeViewItem tv)
            return;

        if (tv.Tag is string id)
        {
            // Moving within a multi-selection keeps it, and a folder that is already the single
            // current one needs no reload.
            if (_selectedFolderIds.Count > 1 && _selectedFolderIds.Contains(id))
                return;
            if (_folderId == id && _selectedFolderIds.Count == 1 && _selectedFolderIds.Contains(id))
                return;

            // Guard set before the writes below, because SyncFolderTreeViewSingleSelected changes
            // IsSelected and raises this event again; it is cleared at Background priority after
            // those events are dispatched.
            _folderTreeSelectionSyncSuppress = true;
            try
            {
                ExpandFolderOnSelect(tv);
                _selectedFolderIds.Clear();
                _selectedFolderIds.Add(id);
                _folderAnchorItem = tv;
                _folderId = id;
                SyncFolderTreeViewSingleSelected(tv);
                ApplyFolderSelectionVisuals();
                _folderDragPendingIds = new[] { id };
                MuatUlang();
            }
            finally
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => _folderTreeSelectionSyncSuppress = false));
            }

            return;
        }

        if (tv.Tag == null)
        {
            // The root is already current, so nothing changes.
            if (_folderId == null && _selectedFolderIds.Count == 0)
                return;

            _folderTreeSelectionSyncSuppress = true;
            try
            {
                ExpandFolderOnSelect(tv);
                _selectedFolderIds.Clear();
                _folderAnchorItem = tv;
                _folderId = null;
                _folderDragPendingIds = null;
                foreach (TreeViewItem item in _flatFolderItems)
                {
                    if (item.IsSelected)
                        item.IsSelected = false;
                }

                tv.IsSelected = true;
                ApplyFolderSelectionVisuals();
                MuatUlang();
            }
            finally
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() => _folderTreeSelectionSyncSuppress = false));
            }
        }
    }

    private static void ExpandFolderOnSelect(TreeViewItem tv)
    {
        // Expands only nodes with children and never collapses one.
        if (tv.Items.Count > 0)
            tv.IsExpanded = true;
    }

    /// <summary>Jaga <see cref="TreeView"/> tetap hanya satu item terpilih (sesuai logika daftar file kita sendiri).</summary>
    private void SyncFolderTreeViewSingleSelected(TreeViewItem focusItem)
    {
        // Each folder item is selected only when it is the given item, and IsSelected is written
        // only when it differs, to avoid extra change events. The root is not in the flat list and
        // is cleared separately.
        foreach (TreeViewItem tv in _flatFolderItems)
        {
            bool want = ReferenceEquals(tv, focusItem);
            if (tv.IsSelected != want)
                tv.IsSelected = want;
        }

        if (FolderTree.Items.Count > 0 && FolderTree.Items[0] is TreeViewItem root && root.IsSelected)
            root.IsSelected = false;

        if (!focusItem.IsSelected)
            focusItem.IsSelected = true;
    }

    private void FolderTree_PreviewMouseMove_FolderDrag(object sender, MouseEventArgs e)
    {
        // Drags start only from a press in the tree that left pending ids, with the left button
        // still down, activation on, and a move past the system minimum drag distance on either
        // axis.
        if (_folderDragPendingIds == null)
            return;
        if (e.LeftButton != MouseButtonState.Pressed)
            return;
        if (!App.Settings.IsActivated)
            return;
        System.Windows.Point p = e.GetPosition(null);
        if (Math.Abs(p.X - _folderDragStart.X) < System.Windows.SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(p.Y - _folderDragStart.Y) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
            return;

        // Pending ids are cleared before DoDragDrop, which blocks until the drop ends, so one
        // press yields one drag. The ids travel as a string array.
        string[] ids = _folderDragPendingIds;
        _folderDragPendingIds = null;
        System.Windows.DragDrop.DoDragDrop(FolderTree, new System.Windows.DataObject(FolderDragFormat, ids),
            System.Windows.DragDropEffects.Move);
    }

    /// <summary>Saat klik kanan di pohon, pilih folder tempat kursor berada (ContextMenu membuka folder yang dipilih).</summary>
    private void FolderTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Finds the tree item under the pointer by walking up from the visual hit. The menu is
        // cancelled over empty space or over the root, whose tag is not a folder id.
        if (sender is not TreeView tree)
            return;

        var pos = Mouse.GetPosition(tree);
        DependencyObject? visualHit = VisualTreeHelper.HitTest(tree, pos)?.VisualHit;
        if (visualHit == null)
        {
            e.Handled = true;
            return;
        }

        TreeViewItem? treeViewItem = null;
        for (DependencyObject? visual = visualHit; visual != null; visual = VisualTreeHelper.GetParent(visual))
        {
            if (visual is TreeViewItem item)
            {
                treeViewItem = item;
                break;
            }
        }

        if (treeViewItem is not { Tag: string folderId })
        {
            e.Handled = true;
            return;
        }

        // Right-clicking a folder outside the current selection makes it the single selection;
        // right-clicking inside a multi-selection keeps all of it for the menu.
        if (!_selectedFolderIds.Contains(folderId))
        {
            _selectedFolderIds.Clear();
            _selectedFolderIds.Add(folderId);
            _folderAnchorItem = treeViewItem;
            _folderId = folderId;
            ExpandFolderOnSelect(treeViewItem);
            SyncFolderTreeViewSingleSelected(treeViewItem);
            ApplyFolderSelectionVisuals();
            MuatUlang();
        }

        // The menu items are enabled or disabled on each opening, so they follow the activation
        // state at that moment.
        if (tree.ContextMenu != null)
            ApplyTrialToFolderContextMenu(tree.ContextMenu);
    }

    private void GridDokumen_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The press is not marked handled, so the grid's own Ctrl and Shift selection still works;
        // only the row item is remembered as a drag candidate.
        _dragStart = e.GetPosition(null);
        _dragCandidate = null;
        // Seleksi dibiarkan bawaan (tidak Handled) agar Ctrl+klik dan Shift+klik tetap berfungsi.
        DataGridRow? row = FindDataGridRowFromPoint(GridDokumen, e);
        if (row != null && row.Item is DokumenItem item)
            _dragCandidate = item;
    }

    private void GridDokumen_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Dragging from the list needs a candidate, the left button held, activation on, and a
        // view other than favorites.
        if (_dragCandidate == null || e.LeftButton != MouseButtonState.Pressed)
            return;
        if (!App.Settings.IsActivated)
            return;
        if (IsFavoritesView)
            return;

        System.Windows.Point current = e.GetPosition(null);
        double dx = current.X - _dragStart.X;
        double dy = current.Y - _dragStart.Y;
        if (Math.Abs(dx) < System.Windows.SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(dy) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
            return;

        DokumenItem item = _dragCandidate;
        _dragCandidate = null;
        // A folder row is dragged in the folder format as a one-element array, the same shape the
        // tree uses; a file row carries its id as a single string.
        if (item.IsFolder)
        {
            System.Windows.DragDrop.DoDragDrop(GridDokumen,
                new System.Windows.DataObject(FolderDragFormat, new[] { item.Id }),
                System.Windows.DragDropEffects.Move);
            return;
        }

        System.Windows.DragDrop.DoDragDrop(GridDokumen, new System.Windows.DataObject(DragDataFormat, item.Id),
            System.Windows.DragDropEffects.Move);
    }

    private void GridDokumen_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Releasing the button before the move threshold drops the candidate, so a later move
        // without a press starts nothing.
        _dragCandidate = null;
    }

    private void FolderTree_DragOver(object sender, DragEventArgs e)
    {
        // Favorites and non-activated sessions show no drop effect for either internal format; any
        // other data, such as files dragged in from outside, is refused as well.
        if (IsFavoritesView)
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        if (!App.Settings.IsActivated)
        {
            if (e.Data.GetDataPresent(DragDataFormat) || e.Data.GetDataPresent(FolderDragFormat))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
        }

        if (e.Data.GetDataPresent(DragDataFormat) || e.Data.GetDataPresent(FolderDragFormat))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
        else
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
    }

    private void FolderTree_Drop(object sender, DragEventArgs e)
    {
        // The activation gate runs first, so a non-activated user who reaches a drop sees its
        // warning; favorites drops are then consumed with no effect.
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
        {
            e.Handled = true;
            return;
        }

        if (IsFavoritesView)
        {
            e.Handled = true;
            return;
        }

        if (e.Data.GetDataPresent(FolderDragFormat))
        {
            object data = e.Data.GetData(FolderDragFormat);
            string[] dragged;
            // The folder payload is read as a string array, or as a single string wrapped into
            // one; any other shape ends the drop silently.
            if (data is string[] arr)
                dragged = arr;
            else if (data is string one)
                dragged = new[] { one };
            else
                return;

            System.Windows.Point p = e.GetPosition(FolderTree);
            TreeViewItem? dropTarget = FindTreeViewItemFromPoint(FolderTree, p);
            if (dropTarget == null)
            {
                MessageBox.Show("Lepaskan di atas nama folder (atau Akar).", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Dropping on the root item gives a null parent id, which moves the folders to the top
            // level of the category.
            string? newParentId = dropTarget.Tag as string;
            List<FolderRecord> allFolders = App.Folders.ListFolders(_jenis);
            // Duplicates are removed and folders are ordered deepest first by
            // FolderDepthFromRecords. Example: dragging P at depth 1 and its child C at depth 2
            // moves C before P.
            List<string> orderedDistinct = dragged
                .Distinct(StringComparer.Ordinal)
                .OrderByDescending(id => FolderDepthFromRecords(id, allFolders))
                .ToList();

            try
            {
                foreach (string fid in orderedDistinct)
                {
                    // A folder dropped onto itself is skipped rather than moved under itself.
                    if (string.Equals(fid, newParentId, StringComparison.Ordinal))
                        continue;
                    // The first exception ends the loop and is shown as a warning.
                    App.Folders.MoveFolder(fid, _jenis, newParentId);
                }

                // The moved folders become the selection after the rebuild, so they show
                // highlighted at their new place.
                MuatFolderTree(orderedDistinct);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Pindah folder", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return;
        }

        if (!e.Data.GetDataPresent(DragDataFormat))
            return;

        // Document payload: moved to the folder under the drop point, or to the root for the root
        // item, within the page category.
        string docId = (string)e.Data.GetData(DragDataFormat)!;
        System.Windows.Point pos = e.GetPosition(FolderTree);
        TreeViewItem? target = FindTreeViewItemFromPoint(FolderTree, pos);
        if (target == null)
        {
            MessageBox.Show("Lepaskan di atas nama folder (atau Akar).", "Torrerio Arsip", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        string? folderId = target.Tag as string;
        try
        {
            // The list is reloaded before the rename notice, so it is current when the message
            // appears.
            DocumentFolderOperationResult hasil = App.Documents.MoveDocumentToFolder(docId, _jenis, folderId);
            MuatUlang();
            NotifyIfDocumentRenamed(hasil, "Pindahkan dokumen");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static void NotifyIfDocumentRenamed(DocumentFolderOperationResult r, string title)
    {
        // Only results flagged as renamed because of a name clash produce a message; it shows both
        // the intended and the final file name.
        if (!r.WasRenamedDueToConflict)
            return;
        string msg =
            $"Nama berkas disesuaikan menjadi «{r.FinalFileName}» karena di folder tujuan sudah ada berkas bernama «{r.IntendedFileName}».";
        MessageBox.Show(msg, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static void NotifyIfCopyFolderHadRenames(int renamedCount, string? firstFinalFileName)
    {
        // A count of zero or less shows nothing. One rename names the file directly; more than one
        // gives the count and the first final name as an example, so three renames show the number
        // three and one name.
        if (renamedCount <= 0)
            return;
        string detail = renamedCount == 1
            ? $"Nama berkas disesuaikan menjadi «{firstFinalFileName}» karena di folder tujuan sudah ada berkas dengan nama yang sama."
            : $"{renamedCount} berkas disalin dengan nama disesuaikan (contoh: «{firstFinalFileName}») karena bentrok nama di folder tujuan.";
        MessageBox.Show("Salin selesai.\n\n" + detail, "Salin ke folder", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private static DataGridRow? FindDataGridRowFromPoint(DataGrid grid, MouseEventArgs e)
    {
        // Hit-tests at the pointer and walks up the visual tree to the enclosing row; null when
        // the pointer is on a header or empty space.
        System.Windows.Point p = e.GetPosition(grid);
        HitTestResult? hit = VisualTreeHelper.HitTest(grid, p);
        if (hit == null)
            return null;
        for (DependencyObject? d = hit.VisualHit; d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is DataGridRow row)
                return row;
        }

        return null;
    }

    private static TreeViewItem? FindTreeViewItemFromPoint(TreeView tree, System.Windows.Point positionRelativeToTree)
    {
        // Same walk for the tree: the innermost TreeViewItem under the point is returned, so a
        // click on a nested folder gives that folder, not its parent.
        HitTestResult? hit = VisualTreeHelper.HitTest(tree, positionRelativeToTree);
        if (hit == null)
            return null;
        for (DependencyObject? d = hit.VisualHit; d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is TreeViewItem item)
                return item;
        }

        return null;
    }

    /// <summary>
    /// Apakah klik mengenai tombol expand/collapse item (<see cref="ToggleButton"/>, atau <see cref="RepeatButton"/>
    /// di luar bilah gulir) sebelum mencapai item itu sendiri.
    /// </summary>
    private static bool IsClickOnTreeViewExpanderGlyph(MouseButtonEventArgs e, TreeViewItem tv)
    {
        // Walks up from the element that received the click. Reaching the item itself first means
        // the click landed on its header or content; a ToggleButton on the way is the expander.
        for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (ReferenceEquals(d, tv))
                return false;
            if (d is ToggleButton)
                return true;
            // RepeatButton bisa juga bagian bilah gulir — jangan anggap tombol expand.
            if (d is RepeatButton)
            {
                // Searches every ancestor of the RepeatButton, not just its parent, up to the top
                // of the visual tree.
                for (DependencyObject? p = d; p != null; p = VisualTreeHelper.GetParent(p))
                {
                    if (p is ScrollBar)
                        return false;
                }

                return true;
            }
        }

        return false;
    }

    private void MuatUlang()
    {
        try
        {
            // Baris is cleared before loading, so after an exception the list holds whatever was
            // added before it.
            Baris.Clear();
            string q = SearchBox.Text.Trim();
            // Four sources: favorites with or without a query; otherwise the current folder's
            // contents when the query is empty, else a search across the whole category that
            // ignores the current folder. The query is trimmed, so a box holding only spaces
            // counts as empty.
            if (IsFavoritesView)
            {
                if (string.IsNullOrEmpty(q))
                    App.Documents.LoadFavoritesInto(Baris);
                else
                    App.Documents.LoadSearchFavorites(Baris, q);
            }
            else if (string.IsNullOrEmpty(q))
                App.Documents.LoadInto(Baris, _jenis, _folderId, _kategoriDisplayName, _cachedFolders);
            else
                App.Documents.LoadSearchInCategory(Baris, _jenis, q, _kategoriDisplayName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Gagal memuat daftar dokumen:\n" + ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The footer is refreshed in finally, so its count matches Baris even after a failed
            // load.
            PerbaruiFooterDaftar();
        }
    }

    private void GridDokumen_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PerbaruiFooterDaftar();
    }

    /// <summary>Total item (berkas + folder) dan ringkasan berkas terseleksi + ukuran jika ada berkas.</summary>
    private void PerbaruiFooterDaftar()
    {
        // The total counts folders and files alike; N0 adds the current culture's group
        // separators, so 1234 items show as 1,234 in an English culture.
        int total = Baris.Count;
        FooterTotalItem.Text = total == 1 ? "1 item" : $"{total:N0} item";

        List<DokumenItem> sel = GetSelectedDokumenItems();
        if (sel.Count == 0)
        {
            FooterPemisah.Visibility = Visibility.Collapsed;
            FooterSeleksi.Visibility = Visibility.Collapsed;
            return;
        }

        long sumBytes = 0;
        // Only files with a non-negative size add to the sum; folders contribute nothing. Example:
        // a 2048-byte file and a folder give 2 KB.
        foreach (DokumenItem it in sel)
        {
            if (!it.IsFolder && it.UkuranSortBytes >= 0)
                sumBytes += it.UkuranSortBytes;
        }

        string part = sel.Count == 1 ? "1 item dipilih" : $"{sel.Count:N0} item dipilih";
        // The size part is left out when the sum is zero, as for a selection of folders only.
        if (sumBytes > 0)
            part += "    " + FormatUkuranFooter(sumBytes);
        FooterSeleksi.Text = part;
        FooterPemisah.Visibility = Visibility.Visible;
        FooterSeleksi.Visibility = Visibility.Visible;
    }

    private static string FormatUkuranFooter(long bytes)
    {
        // Divides by 1024 until the value is below 1024 or the unit is TB. Example: 1536 bytes
        // gives 1.5 KB and 5242880 gives 5 MB; anything of 1024 TB or more still shows in TB.
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double len = bytes;
        int order = 0;
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len = len / 1024;
        }

        // Keeps up to two decimals and drops trailing zeros, with the current culture's decimal
        // separator.
        return $"{len:0.##} {sizes[order]}";
    }

    private void Kembali_Click(object sender, RoutedEventArgs e)
    {
        if (NavigationService?.CanGoBack == true)
            NavigationService.GoBack();
    }

    private void Impor_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        // The dialog filter only limits what is listed, so every chosen path is checked again with
        // IsAllowed. Example: five files chosen, two of a wrong extension: the user is asked
        // whether to import the other three.
        var dlg = new OpenFileDialog
        {
            Filter = DocumentImportFilters.GetDialogFilter(_jenis),
            Multiselect = true,
        };
        if (dlg.ShowDialog() != true)
            return;
        var paths = new List<string>();
        int skipped = 0;
        foreach (string p in dlg.FileNames)
        {
            if (DocumentImportFilters.IsAllowed(_jenis, p))
                paths.Add(p);
            else
                skipped++;
        }

        // No valid path: the message tells a selection of only wrong types apart from an empty
        // one.
        if (paths.Count == 0)
        {
            MessageBox.Show(
                skipped > 0
                    ? "Tidak ada file dengan ekstensi yang cocok untuk kategori ini."
                    : "Tidak ada file yang dipilih.",
                "Impor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (skipped > 0)
        {
            MessageBoxResult ok = MessageBox.Show(
                $"{skipped} file dilewati karena ekstensi tidak cocok dengan kategori \"{_jenis}\". Lanjutkan impor {paths.Count} file yang valid?",
                "Impor", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ok != MessageBoxResult.Yes)
                return;
        }

        try
        {
            // Files go into the current folder, or the category root when none is selected; the
            // success message counts the paths handed over.
            App.Documents.ImportFiles(paths, _jenis, _folderId);
            MuatUlang();
            MessageBox.Show($"{paths.Count} berkas disimpan ke vault.", "Impor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Impor gagal:\n" + ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void SinkronkanDisk_Click(object sender, RoutedEventArgs e)
    {
        // The progress window is modeless; the scan runs on a pool thread and reports through
        // Progress<T>, which is created here on the UI thread and so posts each update back to it.
        Window? owner = Window.GetWindow(this);
        if (!TrialGate.EnsureActivatedOrWarn(owner))
            return;

        var progressWin = new ImportProgressWindow("Sinkronkan berkas di disk") { Owner = owner };
        progressWin.Show();
        try
        {
            var progress = new Progress<SyncDiskProgress>(p => progressWin.ApplySync(p));
            (int imported, int skipped) = await Task.Run(
                () => App.Documents.RegisterOrphanFilesOnDisk(_jenis, progress));
            // After the await the code runs on the UI thread again; the tree is rebuilt because a
            // sync can add folders, keeping the current folder selected when there was one.
            MuatFolderTree(string.IsNullOrEmpty(_folderId) ? null : new[] { _folderId });
            // AllowClose is set before each Close of the progress window on this page, on success
            // and in the catch path alike.
            progressWin.AllowClose = true;
            progressWin.Close();
            owner?.Activate();
            MessageBox.Show(
                owner,
                $"Berhasil memproses {imported} berkas (baru atau pembaruan tautan folder ke pohon).\n\nDilewati: {skipped} (sudah cocok dengan folder ini, ekstensi tidak diizinkan, atau folder gagal dibuat).",
                "Sinkronkan berkas", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            progressWin.AllowClose = true;
            progressWin.Close();
            owner?.Activate();
            MessageBox.Show(owner, "Sinkronkan gagal:\n" + ex.Message, "Torrerio Arsip", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>Sinkron cabang: subfolder dan berkasnya di bawah folder vault yang dipilih di pohon kiri.</summary>
    private async void FolderSinkron_Click(object sender, RoutedEventArgs e)
    {
        // A branch sync needs a vault folder; with the root current the user is told to pick one.
        if (_folderId == null)
        {
            MessageBox.Show(
                "Klik kanan pada sebuah folder (bukan «Akar») untuk sinkronisasi cabang itu saja.",
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RunSinkronCabangFolderAsync(_folderId);
    }

    private async void ImporFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;

        var dialog = new VistaFolderBrowserDialog
        {
            Description =
                "Pilih folder. Folder tersebut dibuat di vault dengan nama yang sama; berkas dan subfolder di dalamnya diimpor ke dalamnya (struktur di bawah posisi folder vault saat ini di pohon kiri).",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = true,
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            return;

        string rootPath = dialog.SelectedPath;
        if (string.IsNullOrWhiteSpace(rootPath))
            return;

        Window? owner = Window.GetWindow(this);
        var progressWin = new ImportProgressWindow("Mengimpor folder")
        {
            Owner = owner
        };
        // The token source lives until the method returns; it is handed to the progress window as
        // its CancelSource, and its token goes to ImportDirectory.
        using var cts = new CancellationTokenSource();
        progressWin.CancelSource = cts;
        progressWin.Show();

        void HideProgressAndActivateOwner()
        {
            progressWin.AllowClose = true;
            progressWin.Close();
            owner?.Activate();
        }

        try
        {
            // The import runs on a pool thread into the current folder, with progress updates
            // posted back to the UI thread.
            var progress = new Progress<ImportDirectoryProgress>(p => progressWin.Apply(p));
            (int imported, int skipped) =
                await Task.Run(() => App.Documents.ImportDirectory(rootPath, _jenis, _folderId, progress, cts.Token));

            // The tree is rebuilt without restore ids, so the selection returns to the category
            // root and that rebuild already reloads the list; MuatUlang then loads it once more.
            MuatFolderTree();
            MuatUlang();

            // Three outcomes: nothing found, everything skipped by extension, or some imported
            // with an optional skipped count. Example: 10 imported and 2 skipped gives both lines.
            if (imported == 0 && skipped == 0)
            {
                HideProgressAndActivateOwner();
                MessageBox.Show(owner, "Tidak ada berkas di folder yang dipilih.", "Impor folder", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (imported == 0)
            {
                HideProgressAndActivateOwner();
                MessageBox.Show(owner,
                    $"Tidak ada berkas yang diimpor. {skipped} berkas dilewati karena ekstensi tidak cocok dengan kategori ini.",
                    "Impor folder", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            string msg = $"Berhasil mengimpor {imported} berkas.";
            if (skipped > 0)
                msg += $"\n{skipped} berkas dilewati (ekstensi tidak cocok dengan kategori ini).";

            HideProgressAndActivateOwner();
            MessageBox.Show(owner, msg, "Impor folder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            progressWin.AllowClose = true;
            progressWin.Close();
            owner?.Activate();
            MessageBox.Show(owner, "Impor folder gagal:\n" + ex.Message, "Torrerio Arsip", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void Buka_Click(object sender, RoutedEventArgs e)
    {
        // Buka_Click needs exactly one selected row; a folder is opened in the tree, a file
        // through BukaDokumen.
        List<DokumenItem> kumpul = GetSelectedDokumenItems();
        if (kumpul.Count == 0)
        {
            MessageBox.Show("Pilih satu baris di tabel.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (kumpul.Count > 1)
        {
            MessageBox.Show(
                "Buka hanya untuk satu berkas atau folder. Kurangi pilihan hingga satu baris.",
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DokumenItem item = kumpul[0];

        if (item.IsFolder)
        {
            PilihFolderDiPohon(item.Id);
            return;
        }

        BukaDokumen(item);
    }

    private void GridDokumen_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;

        if (e.OriginalSource is not DependencyObject src)
            return;

        // A double-click on a column header is ignored, so header clicks never open anything.
        if (IsUnderDataGridColumnHeader(src))
            return;

        DokumenItem? item = null;
        // The row under the pointer wins; the primary selection is used only when the click did
        // not land in a row.
        DataGridRow? rowFrom = FindDataGridRowFromChild(src);
        if (rowFrom?.Item is DokumenItem one)
            item = one;
        else if (GetPrimarySelectedDokumenItem() is { } pick)
            item = pick;

        if (item == null)
            return;

        if (item.IsFolder)
        {
            PilihFolderDiPohon(item.Id);
            return;
        }

        BukaDokumen(item);
    }

    /// <summary>
    /// Jadikan folder vault satu-satunya dalam seleksi (pohon + tampilan) dan muat ulang daftar berkas di dalamnya.
    /// </summary>
    private void PilihFolderDiPohon(string folderId)
    {
        // The folder becomes the sole selection and the current folder. When no node carries the
        // id, the state and list still switch to it while the tree keeps its old node selected.
        _selectedFolderIds.Clear();
        _selectedFolderIds.Add(folderId);
        _folderId = folderId;
        _folderAnchorItem = FindTreeViewItemByFolderId(FolderTree.Items, folderId);
        if (_folderAnchorItem != null)
        {
            ExpandTreeViewParents(_folderAnchorItem);
            ExpandFolderOnSelect(_folderAnchorItem);
            SyncFolderTreeViewSingleSelected(_folderAnchorItem);
        }

        ApplyFolderSelectionVisuals();
        MuatUlang();
    }

    private static bool IsUnderDataGridColumnHeader(DependencyObject d)
    {
        for (var x = d; x != null; x = VisualTreeHelper.GetParent(x))
        {
            if (x is DataGridColumnHeader)
                return true;
        }

        return false;
    }

    private static DataGridRow? FindDataGridRowFromChild(DependencyObject d)
    {
        for (var x = d; x != null; x = VisualTreeHelper.GetParent(x))
        {
            if (x is DataGridRow row)
                return row;
        }

        return null;
    }

    private void BukaDokumen(DokumenItem item)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        // A false return from TryOpenWithDefaultApp is reported as a file missing from the vault.
        if (!App.Documents.TryOpenWithDefaultApp(item.Id))
            MessageBox.Show("Berkas tidak ditemukan di vault.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private List<DokumenItem> GetSelectedDokumenItems()
    {
        // Reads only the visible control, in the order of its SelectedItems collection rather than
        // the order of Baris.
        var result = new List<DokumenItem>();
        if (IsDetailView)
        {
            foreach (object o in GridDokumen.SelectedItems)
            {
                if (o is DokumenItem d)
                    result.Add(d);
            }
        }
        else
        {
            foreach (object o in ListViewDokumen.SelectedItems)
            {
                if (o is DokumenItem l)
                    result.Add(l);
            }
        }

        return result;
    }

    private static bool SelectionHasMixedFolderAndFiles(IReadOnlyList<DokumenItem> items)
    {
        if (items.Count == 0)
            return false;
        // True when any item differs from the first in being a folder; an empty or uniform list is
        // not mixed. Example: [file, file, folder] is mixed.
        bool first = items[0].IsFolder;
        return items.Any(x => x.IsFolder != first);
    }

    private void UpdateDokumenContextMenuItems(int count)
    {
        // Favorite entries appear only for an all-file selection with activation: adding in normal
        // views, removing in the favorites view; the separator shows when either does.
        bool full = App.Settings.IsActivated;
        var selected = GetSelectedDokumenItems();
        bool favorites = IsFavoritesView;
        bool selAllFiles = selected.Count > 0 && selected.All(x => !x.IsFolder);
        bool showTambah = !favorites && full && selAllFiles;
        bool showHapusFav = favorites && full && selAllFiles;

        void Vis(UIElement? el, bool visible)
        {
            if (el != null)
                el.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        Vis(CtxTambahFavorit, showTambah);
        Vis(CtxHapusFavorit, showHapusFav);
        Vis(CtxSeparatorFavorit, showTambah || showHapusFav);

        // Every item set here also needs activation; count decides the rest, so CtxBukaMenu,
        // CtxBukaExplorerMenu, CtxArsipkanMenu and CtxUbahNamaMenu need exactly one item.
        void Set(MenuItem? mi, bool enabled)
        {
            if (mi != null)
                mi.IsEnabled = full && enabled;
        }

        Set(CtxPotong, count > 0);
        Set(CtxSalinKeFolder, count > 0);
        Set(CtxHapusMenu, count > 0);
        Set(CtxBukaMenu, count == 1);
        Set(CtxBukaExplorerMenu, count == 1);
        Set(CtxArsipkanMenu, count == 1);
        Set(CtxUbahNamaMenu, count == 1);
        // CtxSegarkanMenu stays enabled even without activation.
        if (CtxSegarkanMenu is { } segarkanItem)
            segarkanItem.IsEnabled = true;
        // The sync entry is enabled only when TryResolveFolderIdForBerkasSync finds one folder to
        // sync.
        bool hasSyncTarget = TryResolveFolderIdForBerkasSync(out _, out _);
        Set(CtxSinkronBerkas, hasSyncTarget);
    }

    private void CtxTambahFavorit_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        // Folders in the selection are ignored; nothing happens when only folders are selected.
        var files = GetSelectedDokumenItems().Where(x => !x.IsFolder).ToList();
        if (files.Count == 0)
            return;
        int ok = 0;
        foreach (DokumenItem f in files)
        {
            if (App.Documents.TryAddFavorite(f.Id))
                ok++;
        }

        // ok counts the files TryAddFavorite accepted; no reload follows, since this entry is
        // hidden in the favorites view.
        if (ok == 0)
        {
            MessageBox.Show("Berkas tidak ditemukan di vault atau sudah ada di Favorit.", "Favorit", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        MessageBox.Show(
            ok == 1
                ? "Berkas ditambahkan ke Favorit. Buka dari Dashboard atau kategori Favorit."
                : $"{ok} berkas ditambahkan ke Favorit.",
            "Favorit", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CtxHapusFavorit_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        var files = GetSelectedDokumenItems().Where(x => !x.IsFolder).ToList();
        if (files.Count == 0)
            return;
        int rm = 0;
        foreach (DokumenItem f in files)
        {
            if (App.Documents.RemoveFavorite(f.Id))
                rm++;
        }

        // The favorites list is reloaded so removed entries leave it; a message appears only when
        // nothing was removed.
        MuatUlang();
        if (rm == 0)
            MessageBox.Show("Tidak ada pintasan yang dihapus.", "Favorit", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Satu kategori (satu subfolder vault) untuk dialog Pindah/Salin; ditolak jika bercampur lintas kategori atau berisi folder.</summary>
    private bool TryResolveBulkFileCategoryForDialogs(
        IReadOnlyList<DokumenItem> items,
        out string category,
        out string categoryRootLabel,
        out string? errorMessage)
    {
        category = _jenis;
        categoryRootLabel = _kategoriDisplayName;
        errorMessage = null;

        // Outside favorites every listed file belongs to the page category, so the items are not
        // inspected.
        if (!IsFavoritesView)
            return true;

        if (items.Count == 0 || items.Any(x => x.IsFolder))
        {
            errorMessage = "Pilih hanya berkas.";
            return false;
        }

        // In favorites each file's own category is looked up, and all must agree ordinally.
        // Example: two PDF files and one Word file fail with the single-category message.
        string? firstCat = null;
        foreach (DokumenItem it in items)
        {
            string? cat = App.Documents.TryGetCategoryForDocument(it.Id);
            if (cat == null)
            {
                errorMessage = "Tidak dapat menentukan kategori asli salah satu berkas.";
                return false;
            }

            if (firstCat == null)
                firstCat = cat;
            else if (!string.Equals(firstCat, cat, StringComparison.Ordinal))
            {
                errorMessage = "Pilih berkas yang hanya berasal dari satu kategori yang sama.";
                return false;
            }
        }

        category = firstCat!;
        // The dialog root label uses the custom category's display name when there is one.
        categoryRootLabel = DocumentCategoryKeys.IsCustomCategory(category)
            ? App.CustomCategories.TryGetDisplayName(category) ?? category
            : category;
        return true;
    }

    private bool TryResolveFolderIdForBerkasSync(out string? folderId, out string? errorMessage)
    {
        folderId = null;
        errorMessage = null;
        // Without a search the current folder is the target, and the root is refused, since the
        // whole-category sync covers it.
        if (string.IsNullOrEmpty(SearchBox.Text.Trim()))
        {
            if (_folderId == null)
            {
                errorMessage =
                    "Di akar kategori, gunakan «Sinkronkan disk» di toolbar (memindai seluruh kategori).";
                return false;
            }

            folderId = _folderId;
            return true;
        }

        // With a search active the results may come from several folders, so the target is derived
        // from the selection.
        List<DokumenItem> sel = GetSelectedDokumenItems();
        if (sel.Count == 0)
        {
            errorMessage =
                "Pilih satu atau lebih berkas/folder dari hasil pencarian yang berada di folder vault yang sama.";
            return false;
        }

        string? first = null;
        bool seen = false;
        foreach (DokumenItem it in sel)
        {
            // A folder item stands for itself; a file stands for the folder that holds it, null
            // meaning the root. Example: folder X and a file inside X both give X and pass; files
            // from X and Y fail.
            string? fid = it.IsFolder ? it.Id : App.Documents.TryGetFolderIdForDocument(it.Id);
            if (!seen)
            {
                first = fid;
                seen = true;
            }
            else if (!FolderIdsEqual(first, fid))
            {
                errorMessage = "Pilih hanya berkas/folder dari satu folder vault (pencarian).";
                return false;
            }
        }

        // Items that all sit at the root give a null target, which is refused.
        if (first == null)
        {
            errorMessage = "Berkas di akar kategori: gunakan «Sinkronkan disk» di toolbar.";
            return false;
        }

        folderId = first;
        return true;
    }

    private static bool FolderIdsEqual(string? a, string? b)
    {
        // Two nulls are equal, so several root-level files count as the same place.
        if (a == null && b == null)
            return true;
        if (a == null || b == null)
            return false;
        return string.Equals(a, b, StringComparison.Ordinal);
    }

    private async Task RunSinkronCabangFolderAsync(string folderId)
    {
        Window? owner = Window.GetWindow(this);
        if (!TrialGate.EnsureActivatedOrWarn(owner))
            return;

        var progressWin = new ImportProgressWindow("Sinkronisasi folder") { Owner = owner };
        progressWin.Show();
        try
        {
            var progress = new Progress<SyncDiskProgress>(p => progressWin.ApplySync(p));
            (int imported, int skipped) = await Task.Run(
                () => App.Documents.RegisterOrphanFilesOnDiskUnderFolder(_jenis, folderId, progress));
            // After the sync the tree is rebuilt with the synced folder selected.
            MuatFolderTree(new[] { folderId });
            progressWin.AllowClose = true;
            progressWin.Close();
            owner?.Activate();
            MessageBox.Show(
                owner,
                $"Berhasil memproses {imported} berkas (baru atau pembaruan tautan folder ke pohon).\n\nDilewati: {skipped} (sudah cocok dengan folder ini, ekstensi tidak diizinkan, atau subfolder gagal dibuat).",
                "Sinkronisasi folder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            progressWin.AllowClose = true;
            progressWin.Close();
            owner?.Activate();
            MessageBox.Show(owner, "Sinkronisasi folder gagal:\n" + ex.Message, "Torrerio Arsip", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void CtxSinkronBerkas_Click(object sender, RoutedEventArgs e)
    {
        // A null folder id is treated like a failed resolve; the resolver's message is shown when
        // it gave one.
        if (!TryResolveFolderIdForBerkasSync(out string? folderId, out string? err) || folderId == null)
        {
            MessageBox.Show(err ?? "Tidak dapat menentukan folder untuk sinkron.", "Sinkronisasi berkas",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        await RunSinkronCabangFolderAsync(folderId);
    }

    private void IsiContextMenuAreaKosong(ContextMenu kosong, FrameworkElement host)
    {
        bool full = App.Settings.IsActivated;
        bool newFileEnabled = full && !IsFavoritesView;
        // Built fresh for each opening of the empty-area menu. The create submenu is disabled as a
        // whole in favorites or without activation, which also makes its entries unreachable.
        var buatBaru = new MenuItem { Header = "Buat", IsEnabled = newFileEnabled };
        var folderBaru = new MenuItem { Header = "Folder baru" };
        folderBaru.Click += (_, _) => FolderBaru_Click(host, new RoutedEventArgs());
        buatBaru.Items.Add(folderBaru);
        // The file types offered depend on the category; a separator divides them from the folder
        // entry only when there are any.
        var newFileEntries = DocumentImportFilters.GetNewFileMenuEntries(_jenis);
        if (newFileEntries.Count > 0)
        {
            buatBaru.Items.Add(new Separator());
            foreach ((string label, string ext) in newFileEntries)
            {
                string extCopy = ext;
                var itemBuat = new MenuItem { Header = label };
                itemBuat.Click += (_, _) => BuatDokumenBaru_Click(host, extCopy);
                buatBaru.Items.Add(itemBuat);
            }
        }

        kosong.Items.Add(buatBaru);
        // The branch sync entry appears only with no search text, a current folder, activation and
        // a normal view.
        if (newFileEnabled && string.IsNullOrEmpty(SearchBox.Text.Trim()) && _folderId != null)
        {
            // The folder id is copied now, so the entry syncs the folder that was current when the
            // menu opened even if the selection changes before the click.
            string fid = _folderId;
            var menuSinkronCabang = new MenuItem
            {
                Header = "Sinkronisasi berkas di folder ini…",
                ToolTip =
                    "Mendaftarkan berkas di disk ke database hanya untuk folder vault ini (bukan seluruh kategori).",
            };
            menuSinkronCabang.Click += async (_, _) => await RunSinkronCabangFolderAsync(fid);
            kosong.Items.Add(menuSinkronCabang);
        }

        var itemSegarkan = new MenuItem { Header = "Segarkan", InputGestureText = "F5" };
        itemSegarkan.Click += (_, _) => SegarkanDaftarDokumen();
        kosong.Items.Add(itemSegarkan);
    }

    /// <summary>F5 atau menu «Segarkan»: daftar dokumen diambil ulang (folder vault & pencarian).</summary>
    private void SegarkanDaftarDokumen()
    {
        // Only the list is reloaded; the folder tree is not rebuilt.
        MuatUlang();
    }

    private void CtxSegarkan_Click(object sender, RoutedEventArgs e)
    {
        SegarkanDaftarDokumen();
    }

    private void BuatDokumenBaru_Click(FrameworkElement host, string extension)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        try
        {
            // The new file is created in the current folder, or the category root when none is
            // selected.
            App.Documents.CreateNewEmptyDocument(_jenis, _folderId, extension);
            MuatUlang();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Buat berkas", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Dokumen_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not FrameworkElement host)
            return;

        // The menu belongs to the whole control, so the pointer is hit-tested to learn whether it
        // is over a row, a header or empty space.
        var pos = Mouse.GetPosition(host);
        HitTestResult? hit = VisualTreeHelper.HitTest(host, pos);
        DependencyObject? visualHit = hit?.VisualHit;
        if (visualHit == null)
        {
            e.Handled = true;
            return;
        }

        // Right-click on a grid column header shows no menu.
        if (sender is DataGrid && IsUnderDataGridColumnHeader(visualHit))
        {
            e.Handled = true;
            return;
        }

        DokumenItem? item = null;
        if (sender is DataGrid)
        {
            DataGridRow? row = FindDataGridRowFromChild(visualHit);
            if (row?.Item is DokumenItem di)
                item = di;
        }
        else if (sender is ListView)
        {
            ListViewItem? lvItem = FindListViewItemFromChild(visualHit);
            if (lvItem?.Content is DokumenItem li)
                item = li;
        }

        // Empty area: the control's own menu is cancelled and a separate menu is built and opened
        // at the pointer.
        if (item == null)
        {
            e.Handled = true;
            var emptyMenu = new ContextMenu
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
                PlacementTarget = host,
            };
            IsiContextMenuAreaKosong(emptyMenu, host);
            emptyMenu.IsOpen = true;
            return;
        }

        if (sender is DataGrid grid)
        {
            // An item counts as already selected only when both Id and IsFolder match.
            // Right-clicking outside the selection, or when at most one item is selected, makes
            // the clicked item the only selection; right-clicking inside a larger selection keeps
            // it, so the command acts on all of it.
            bool alreadyInSelection = false;
            foreach (object o in grid.SelectedItems)
            {
                if (o is DokumenItem d && d.Id == item.Id && d.IsFolder == item.IsFolder)
                {
                    alreadyInSelection = true;
                    break;
                }
            }

            if (!alreadyInSelection || grid.SelectedItems.Count <= 1)
            {
                grid.SelectedItems.Clear();
                grid.SelectedItems.Add(item);
            }
        }
        else if (sender is ListView lv)
        {
            bool alreadyInSelection = false;
            foreach (object o in lv.SelectedItems)
            {
                if (o is DokumenItem d && d.Id == item.Id && d.IsFolder == item.IsFolder)
                {
                    alreadyInSelection = true;
                    break;
                }
            }

            // Same rule as the grid branch, applied to the icon list.
            if (!alreadyInSelection || lv.SelectedItems.Count <= 1)
            {
                lv.SelectedItems.Clear();
                lv.SelectedItems.Add(item);
            }
        }

        // Menu entries are set from the final selection count.
        UpdateDokumenContextMenuItems(GetSelectedDokumenItems().Count);
    }

    private static ListViewItem? FindListViewItemFromChild(DependencyObject d)
    {
        for (var x = d; x != null; x = VisualTreeHelper.GetParent(x))
        {
            if (x is ListViewItem lvItem)
                return lvItem;
        }

        return null;
    }

    private static ListViewItem? FindListViewItemFromPoint(ListView lv, MouseEventArgs e)
    {
        System.Windows.Point p = e.GetPosition(lv);
        DependencyObject? d = VisualTreeHelper.HitTest(lv, p)?.VisualHit;
        // Walks up from the hit element to the ListViewItem container; null over empty space.
        while (d != null)
        {
            if (d is ListViewItem li)
                return li;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    private void ListViewDokumen_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Same candidate bookkeeping as the grid, using the ListViewItem under the pointer.
        _dragStart = e.GetPosition(null);
        _dragCandidate = null;
        if (sender is ListView lv)
        {
            ListViewItem? lvi = FindListViewItemFromPoint(lv, e);
            if (lvi?.Content is DokumenItem item)
                _dragCandidate = item;
        }
    }

    private void ListViewDokumen_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Same preconditions and movement threshold as the grid drag.
        if (_dragCandidate == null || e.LeftButton != MouseButtonState.Pressed)
            return;
        if (!App.Settings.IsActivated)
            return;
        if (IsFavoritesView)
            return;

        System.Windows.Point current = e.GetPosition(null);
        double dx = current.X - _dragStart.X;
        double dy = current.Y - _dragStart.Y;
        if (Math.Abs(dx) < System.Windows.SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(dy) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
            return;

        DokumenItem item = _dragCandidate;
        _dragCandidate = null;
        // The candidate is already cleared here, so a sender that is not an element simply ends
        // this drag attempt.
        if (sender is not FrameworkElement src)
            return;
        if (item.IsFolder)
        {
            System.Windows.DragDrop.DoDragDrop(src,
                new System.Windows.DataObject(FolderDragFormat, new[] { item.Id }),
                System.Windows.DragDropEffects.Move);
            return;
        }

        System.Windows.DragDrop.DoDragDrop(src, new System.Windows.DataObject(DragDataFormat, item.Id),
            System.Windows.DragDropEffects.Move);
    }

    private void ListViewDokumen_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragCandidate = null;
    }

    private void ListViewDokumen_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;
        if (e.OriginalSource is not DependencyObject src)
            return;

        DokumenItem? item = null;
        // As in the grid: the item under the pointer wins, else the primary selection.
        ListViewItem? lvItem = FindListViewItemFromChild(src);
        if (lvItem?.Content is DokumenItem li)
            item = li;
        else if (GetPrimarySelectedDokumenItem() is { } pick)
            item = pick;

        if (item == null)
            return;

        if (item.IsFolder)
        {
            PilihFolderDiPohon(item.Id);
            return;
        }

        BukaDokumen(item);
    }

    private void ListViewDokumen_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        PerbaruiFooterDaftar();
    }

    private void CtxArsipkan_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        var ctxItem = GetPrimarySelectedDokumenItem();
        if (ctxItem == null)
        {
            return;
        }

        // Where the archive is registered. A folder row lies inside the current folder, so its
        // archive lands beside it. A file in a plain folder view also uses the current folder; in
        // a search or in favorites the list can span folders, so the file's own folder is looked
        // up. Example: a search finds a file in folder F while the root is current: the archive
        // goes to F.
        string? folderForImport = ctxItem.IsFolder
            ? _folderId
            : (!IsFavoritesView && string.IsNullOrEmpty(SearchBox.Text.Trim())
                ? _folderId
                : App.Documents.TryGetFolderIdForDocument(ctxItem.Id));

        try
        {
            string sourcePath;
            if (ctxItem.IsFolder)
            {
                // The folder's storage directory is created if missing, so an empty folder can
                // still be archived.
                sourcePath = App.Folders.GetFolderFilesDirectory(_jenis, ctxItem.Id);
                if (!Directory.Exists(sourcePath))
                    Directory.CreateDirectory(sourcePath);
            }
            else
            {
                string? full = App.Documents.GetStoredFullPath(ctxItem.Id);
                if (string.IsNullOrEmpty(full) || !File.Exists(full))
                {
                    MessageBox.Show("Berkas tidak ditemukan di vault.", "Torrerio Arsip", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                sourcePath = full;
            }


            // The format is chosen only after the source is known to exist; cancelling the dialog
            // ends the command.
            var dlgF = new Views.Windows.ArchiveFormatDialog { Owner = Window.GetWindow(this) };
            if (dlgF.ShowDialog() != true)
                return;

            // TryCreateArchive gives the path of the new archive, or an error text that is
            // appended to the message when not blank.
            if (!ArchiveCreation.TryCreateArchive(
                    sourcePath, ctxItem.IsFolder, dlgF.SelectedFormat,
                    out string? archivePath, out string? creationError))
            {
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(creationError)
                        ? "Gagal membuat arsip."
                        : "Gagal membuat arsip.\n\n" + creationError,
                    "Arsipkan", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string vaultCategory;
            // In favorites the archive goes to the file's own category; a null lookup ends with a
            // warning.
            if (IsFavoritesView)
            {
                string? cat = App.Documents.TryGetCategoryForDocument(ctxItem.Id);
                if (cat == null)
                {
                    MessageBox.Show("Tidak dapat menentukan kategori dokumen.", "Arsipkan", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                vaultCategory = cat;
            }
            else
            {
                vaultCategory = _jenis;
            }

            // A false result means the archive path was already listed; it becomes a note in the
            // success message, not an error.
            bool reg = App.Documents.TryRegisterNewFileInVaultIfMissing(archivePath, vaultCategory, folderForImport);
            MuatUlang();

            string dupeNote = reg ? "" :
                "\n\nCatatan: berkas arsip ini sudah terdaftar di daftar sebelumnya.";
            MessageBox.Show(
                $"Arsip berhasil dibuat.\n\nFormat: {ArchiveCreation.GetFormatLabel(dlgF.SelectedFormat)}\n" +
                $"Nama: {Path.GetFileName(archivePath)}\n\nLokasi:\n{archivePath}{dupeNote}",
                "Arsipkan", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Arsipkan", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Membuat arsip dari konten folder yang dipilih di pohon kiri dan mendaftarkannya ke vault.</summary>
    private void FolderArsipkan_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;

        // Exactly one folder in the tree set is needed; the current folder alone does not count
        // when the set is empty.
        if (_selectedFolderIds.Count != 1)
        {
            MessageBox.Show(
                "Pilih satu folder di pohon untuk Arsipkan.",
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string folderId = _selectedFolderIds.First();
        var folders = App.Folders.ListFolders(_jenis);
        // The archive is registered in the parent of the chosen folder, so it sits beside it; a
        // top-level folder, or an id missing from the list, gives null, the root.
        string? parentFolderId = folders.FirstOrDefault(f => f.Id == folderId)?.ParentId;

        try
        {
            string sourcePath = App.Folders.GetFolderFilesDirectory(_jenis, folderId);
            if (!Directory.Exists(sourcePath))
                Directory.CreateDirectory(sourcePath);

            var dlgF = new Views.Windows.ArchiveFormatDialog { Owner = Window.GetWindow(this) };
            if (dlgF.ShowDialog() != true)
                return;

            if (!ArchiveCreation.TryCreateArchive(
                    sourcePath, true, dlgF.SelectedFormat,
                    out string? archivePath, out string? creationError))
            {
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(creationError)
                        ? "Gagal membuat arsip."
                        : "Gagal membuat arsip.\n\n" + creationError,
                    "Arsipkan", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool reg = App.Documents.TryRegisterNewFileInVaultIfMissing(archivePath, _jenis, parentFolderId);
            MuatUlang();

            string dupeNote = reg ? "" :
                "\n\nCatatan: berkas arsip ini sudah terdaftar di daftar sebelumnya.";
            MessageBox.Show(
                $"Arsip berhasil dibuat.\n\nFormat: {ArchiveCreation.GetFormatLabel(dlgF.SelectedFormat)}\n" +
                $"Nama: {Path.GetFileName(archivePath)}\n\nLokasi:\n{archivePath}{dupeNote}",
                "Arsipkan", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Arsipkan", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CtxBuka_Click(object sender, RoutedEventArgs e)
    {
        // Works on the primary item with no count check; the menu enables this entry only for a
        // single item.
        var item = GetPrimarySelectedDokumenItem();
        if (item == null)
            return;
        if (item.IsFolder)
        {
            PilihFolderDiPohon(item.Id);
            return;
        }

        BukaDokumen(item);
    }

    /// <summary>Membuka item vault di File Explorer (folder terpilih, atau folder induk lalu memilih berkas).</summary>
    private void CtxBukaDiExplorer_Click(object sender, RoutedEventArgs e)
    {
        DokumenItem? item = GetPrimarySelectedDokumenItem();
        if (item == null)
            return;

        try
        {
            // A folder needs no activation check here; its storage directory is created if missing
            // and opened through the shell.
            if (item.IsFolder)
            {
                string path = App.Folders.GetFolderFilesDirectory(_jenis, item.Id);
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            else
            {
                // Files require activation; the argument quotes the path so names with spaces
                // survive, and /select opens the containing folder with the file highlighted.
                if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
                    return;
                string? fullPath = App.Documents.GetStoredFullPath(item.Id);
                if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
                {
                    MessageBox.Show("Berkas tidak ditemukan di vault.", "Torrerio Arsip", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + fullPath + "\"",
                    UseShellExecute = true,
                });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CtxSalin_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        List<DokumenItem> selected = GetSelectedDokumenItems();
        if (selected.Count == 0)
            return;

        // Mixed selections are refused, since files and folders go through different dialogs and
        // services.
        if (SelectionHasMixedFolderAndFiles(selected))
        {
            MessageBox.Show(
                "Pilih hanya berkas saja, atau hanya folder (sekaligus). Campuran berkas dan folder tidak didukung untuk menyalin sekaligus.",
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Window? owner = Window.GetWindow(this);

        if (selected[0].IsFolder)
        {
            // Duplicate ids are removed; one folder uses the dialog overload that takes its name,
            // several use the list overload.
            var rootIds = selected.Select(x => x.Id).Distinct(StringComparer.Ordinal).ToList();
            Views.Windows.MoveFolderDestinationDialog dlg = rootIds.Count == 1
                ? new Views.Windows.MoveFolderDestinationDialog(_jenis, rootIds[0], selected[0].Nama, true, _kategoriDisplayName)
                { Owner = owner }
                : new Views.Windows.MoveFolderDestinationDialog(_jenis, rootIds, true, _kategoriDisplayName)
                { Owner = owner };
            if (dlg.ShowDialog() != true)
                return;
            try
            {
                int renamedFiles = 0;
                string? firstRenamedFileName = null;
                // Every folder is copied even after renames. Renamed counts are summed, and only
                // the first renamed file name is kept for the message.
                foreach (string sid in rootIds)
                {
                    (_, int renamedInCopy, string? renamedFileName) =
                        App.Folders.CopyFolderTo(sid, _jenis, dlg.SelectedParentFolderId);
                    renamedFiles += renamedInCopy;
                    firstRenamedFileName ??= renamedFileName;
                }

                // The tree is rebuilt keeping the current folder, since copies add folders; when
                // any file was renamed, the rename summary replaces the plain success text.
                MuatFolderTree(string.IsNullOrEmpty(_folderId) ? null : new[] { _folderId });

                if (renamedFiles > 0)
                    NotifyIfCopyFolderHadRenames(renamedFiles, firstRenamedFileName);
                else
                    MessageBox.Show(
                        rootIds.Count == 1
                            ? "Folder berhasil disalin ke lokasi yang dipilih."
                            : $"{rootIds.Count} folder berhasil disalin ke lokasi yang dipilih.",
                        "Salin ke folder", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return;
        }

        // Files: the category is resolved first, which in favorites also checks that all files
        // share one.
        string title = selected.Count == 1 ? selected[0].Nama : $"{selected.Count} berkas terpilih";
        if (!TryResolveBulkFileCategoryForDialogs(selected, out string fileCategory, out string catRootLabel, out string? errBulk))
        {
            MessageBox.Show(errBulk ?? "Tidak dapat menyalin berkas.", "Torrerio Arsip", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dlgFile = new Views.Windows.MoveToFolderDialog(title, fileCategory, isCopy: true, catRootLabel)
        {
            Owner = owner
        };
        if (dlgFile.ShowDialog() != true)
            return;
        try
        {
            DocumentFolderOperationResult? lastRenamed = null;
            foreach (DokumenItem dok in selected)
            {
                DocumentFolderOperationResult hasil =
                    App.Documents.CopyDocumentToFolder(dok.Id, fileCategory, dlgFile.SelectedFolderId);
                // Only the latest renamed result is kept, so the message names the last clash even
                // when several files were renamed.
                if (hasil.WasRenamedDueToConflict)
                    lastRenamed = hasil;
            }

            MuatUlang();

            if (lastRenamed != null)
            {
                DocumentFolderOperationResult renamed = lastRenamed.Value;
                MessageBox.Show(
                    (selected.Count == 1
                        ? "Salin selesai."
                        : $"{selected.Count} berkas disalin.") +
                    $"\n\nNama berkas disesuaikan menjadi «{renamed.FinalFileName}» karena di folder tujuan sudah ada berkas bernama «{renamed.IntendedFileName}».",
                    "Salin ke folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    selected.Count == 1
                        ? "Berkas berhasil disalin ke folder tujuan."
                        : $"{selected.Count} berkas berhasil disalin ke folder tujuan.",
                    "Salin ke folder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CtxHapus_Click(object sender, RoutedEventArgs e)
    {
        // An empty selection does nothing here, while Hapus_Click on the toolbar explains it.
        List<DokumenItem> items = GetSelectedDokumenItems();
        if (items.Count == 0)
            return;
        KonfirmasiHapusBeberapa(items);
    }

    private void CtxRename_Click(object sender, RoutedEventArgs e)
    {
        var item = GetPrimarySelectedDokumenItem();
        if (item == null)
            return;
        TryRenameDokumen(item);
    }

    private void TryRenameDokumen(DokumenItem item)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        // A folder is renamed through App.Folders and the tree is rebuilt with it selected, so the
        // list moves into the renamed folder.
        if (item.IsFolder)
        {
            var dlg = new Views.Windows.PromptDialog("Ubah nama folder", "Nama folder baru:", item.Nama) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true || dlg.Result == null)
                return;
            try
            {
                App.Folders.RenameFolder(item.Id, _jenis, dlg.Result);
                MuatFolderTree(new[] { item.Id });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ubah nama folder", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            return;
        }

        var dlg2 = new Views.Windows.PromptDialog(
            "Ubah nama berkas",
            "Nama baru (termasuk ekstensi, mis. Laporan.xlsx). Jika ekstensi tidak ditulis, ekstensi lama dipertahankan.",
            item.Nama)
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg2.ShowDialog() != true || dlg2.Result == null)
            return;
        try
        {
            // In favorites the file's own category is used; a null lookup ends with a warning.
            string? category = IsFavoritesView
                ? App.Documents.TryGetCategoryForDocument(item.Id)
                : _jenis;
            if (category == null)
            {
                MessageBox.Show("Tidak dapat menentukan kategori dokumen.", "Ubah nama", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            App.Documents.RenameDocument(item.Id, category, dlg2.Result);
            MuatUlang();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ubah nama", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Hapus_Click(object sender, RoutedEventArgs e)
    {
        List<DokumenItem> items = GetSelectedDokumenItems();
        if (items.Count == 0)
        {
            MessageBox.Show("Pilih minimal satu baris untuk dihapus.", "Torrerio Arsip", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        KonfirmasiHapusBeberapa(items);
    }

    private void KonfirmasiHapus(DokumenItem item)
    {
        if (item.IsFolder)
        {
            if (MessageBox.Show("Hapus folder \"" + item.Nama + "\" beserta semua subfolder dan dokumen di dalamnya?\n\nTindakan ini tidak dapat dibatalkan.",
                    "Konfirmasi", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // The folder and its descendants are collected before the delete, while their records
            // still exist. Example: viewing F/G and deleting F puts G in the set, so the tree
            // falls back to the root; viewing H elsewhere keeps H.
            HashSet<string> removed = App.Folders.CollectFolderAndDescendantIds(_jenis, item.Id);
            string? restore = _folderId != null && !removed.Contains(_folderId) ? _folderId : null;
            if (!App.Folders.TryDeleteFolder(item.Id, _jenis, out string? folderError))
            {
                MessageBox.Show(folderError ?? "Tidak dapat menghapus folder.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            MuatFolderTree(restore != null ? new[] { restore } : null);
            return;
        }

        if (MessageBox.Show("Hapus \"" + item.Nama + "\" dari arsip?\nBerkas di vault akan dihapus.", "Konfirmasi", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // The list is reloaded only when the delete succeeds; an exception is shown instead.
            App.Documents.Delete(item.Id);
            MuatUlang();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Penghapusan gagal:\n" + ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Hapus beberapa berkas (berkas saja atau folder saja dalam seleksi).</summary>
    private async void KonfirmasiHapusBeberapa(IReadOnlyList<DokumenItem> items)
    {
        // Checks run in order: activation, empty list, single item handled by KonfirmasiHapus,
        // then the mixed-selection refusal.
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        if (items.Count == 0)
            return;
        if (items.Count == 1)
        {
            KonfirmasiHapus(items[0]);
            return;
        }

        if (SelectionHasMixedFolderAndFiles(items))
        {
            MessageBox.Show(
                "Pilih hanya berkas saja, atau hanya folder (sekaligus). Campuran berkas dan folder tidak didukung untuk hapus sekaligus.",
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        List<DokumenItem> folders = items.Where(x => x.IsFolder).ToList();
        if (folders.Count > 0)
        {
            // Folders nested in other selected folders are dropped first, so each subtree is
            // confirmed and deleted once; the message lists at most five names. Example: seven
            // roots show five names and an ellipsis.
            List<DokumenItem> minimalRoots = GetMinimalFolderRootsForDelete(folders);
            string ringkas = string.Join(", ", minimalRoots.Take(5).Select(f => "«" + f.Nama + "»"));
            if (minimalRoots.Count > 5)
                ringkas += ", …";
            if (MessageBox.Show(
                    $"Hapus {minimalRoots.Count} folder beserta semua subfolder dan dokumen di dalamnya?\n\n{ringkas}\n\nTindakan ini tidak dapat dibatalkan.",
                    "Konfirmasi",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The restore target is computed before the deletes, while the deleted subtrees can
            // still be read. The viewed folder is kept only if it sits in none of them; otherwise
            // the tree falls back to the root.
            string? restore = ComputeRestoreFolderIdAfterDeletes(minimalRoots);
            // Roots are deleted deepest first; the first failure is shown and stops the loop.
            var cachedFolders = App.Folders.ListFolders(_jenis);
            foreach (DokumenItem root in minimalRoots.OrderByDescending(x => FolderDepthFromRecords(x.Id, cachedFolders)).ToList())
            {
                if (!App.Folders.TryDeleteFolder(root.Id, _jenis, out string? folderError))
                {
                    MessageBox.Show(folderError ?? "Tidak dapat menghapus folder.", "Torrerio Arsip", MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            MuatFolderTree(restore != null ? new[] { restore } : null);
            return;
        }

        List<DokumenItem> files = items.Where(x => !x.IsFolder).ToList();
        if (MessageBox.Show(
                $"Hapus {files.Count} berkas dari arsip?\nBerkas di vault akan dihapus.",
                "Konfirmasi",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        Window? owner = Window.GetWindow(this);
        var progressWin = new ImportProgressWindow("Menghapus berkas")
        {
            Owner = owner
        };
        // The batch delete can be cancelled through the progress window's CancelSource; the ids
        // are copied into a list before the work moves to a pool thread.
        using var cts = new CancellationTokenSource();
        progressWin.CancelSource = cts;
        progressWin.Show();

        Exception? gagal = null;
        try
        {
            var progress = new Progress<DeleteBatchProgress>(p => progressWin.ApplyDelete(p));
            List<string> ids = files.Select(f => f.Id).ToList();
            // DeleteMany runs off the UI thread, with progress posted back to the window; any
            // exception is kept and shown only after the window is closed.
            await Task.Run(() => App.Documents.DeleteMany(ids, progress, cts.Token));
        }
        catch (Exception ex)
        {
            gagal = ex;
        }

        // The files deleted before a failure or a cancel are gone, so the list is reloaded either way.
        progressWin.AllowClose = true;
        progressWin.Close();
        owner?.Activate();
        MuatUlang();
        if (gagal != null)
            MessageBox.Show(owner, "Penghapusan gagal:\n" + gagal.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>Folder teratas dalam seleksi: buang folder yang leluhurnya ikut terpilih agar tidak dihapus dua kali.</summary>
    private List<DokumenItem> GetMinimalFolderRootsForDelete(IReadOnlyList<DokumenItem> folders)
    {
        // Example: selecting A, A/B and C keeps A and C, because B has A as an ancestor.
        List<FolderRecord> all = App.Folders.ListFolders(_jenis);
        var idSet = new HashSet<string>(folders.Select(f => f.Id));
        var result = new List<DokumenItem>();
        foreach (DokumenItem f in folders)
        {
            if (!HasAncestorInSelectedSet(f.Id, idSet, all))
                result.Add(f);
        }

        return result;
    }

    private static bool HasAncestorInSelectedSet(string folderId, HashSet<string> idSet, List<FolderRecord> all)
    {
        // Starts from the folder's parent, so the folder itself never counts; the walk ends at the
        // root or at a parent id with no record.
        string? cur = all.FirstOrDefault(x => x.Id == folderId)?.ParentId;
        while (cur != null)
        {
            if (idSet.Contains(cur))
                return true;
            cur = all.FirstOrDefault(x => x.Id == cur)?.ParentId;
        }

        return false;
    }

    /// <summary>Sebelum <paramref name="rootsDeleted"/> dihapus: pulihkan fokus jika folder yang ditonton tidak ikut terhapus.</summary>
    private string? ComputeRestoreFolderIdAfterDeletes(IReadOnlyList<DokumenItem> rootsDeleted)
    {
        // The ids of every deleted root's subtree come from App.Folders and are merged into one
        // ordinal set.
        var removed = new HashSet<string>(StringComparer.Ordinal);
        foreach (DokumenItem d in rootsDeleted)
        {
            foreach (string rid in App.Folders.CollectFolderAndDescendantIds(_jenis, d.Id))
                removed.Add(rid);
        }

        if (_folderId != null && !removed.Contains(_folderId))
            return _folderId;
        return null;
    }

    private void Pindahkan_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        List<DokumenItem> selected = GetSelectedDokumenItems();
        if (selected.Count == 0)
        {
            MessageBox.Show("Pilih minimal satu baris di tabel.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (SelectionHasMixedFolderAndFiles(selected))
        {
            MessageBox.Show(
                "Pilih hanya berkas saja, atau hanya folder (sekaligus). Campuran berkas dan folder tidak didukung untuk memindahkan sekaligus.",
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Window? owner = Window.GetWindow(this);

        if (selected[0].IsFolder)
        {
            var rootIds = selected.Select(x => x.Id).Distinct(StringComparer.Ordinal).ToList();
            Views.Windows.MoveFolderDestinationDialog dlg = rootIds.Count == 1
                ? new Views.Windows.MoveFolderDestinationDialog(_jenis, rootIds[0], selected[0].Nama, false, _kategoriDisplayName)
                { Owner = owner }
                : new Views.Windows.MoveFolderDestinationDialog(_jenis, rootIds, false, _kategoriDisplayName)
                { Owner = owner };
            if (dlg.ShowDialog() != true)
                return;
            try
            {
                List<FolderRecord> all = App.Folders.ListFolders(_jenis);
                // Moves run deepest first, as in a tree drop, and the moved folders are selected
                // after the rebuild.
                foreach (string sid in rootIds.OrderByDescending(x => FolderDepthFromRecords(x, all)))
                    App.Folders.MoveFolder(sid, _jenis, dlg.SelectedParentFolderId);
                MuatFolderTree(rootIds);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return;
        }

        string title = selected.Count == 1 ? selected[0].Nama : $"{selected.Count} berkas terpilih";
        if (!TryResolveBulkFileCategoryForDialogs(selected, out string fileCategory, out string catRootLabel, out string? errBulk))
        {
            MessageBox.Show(errBulk ?? "Tidak dapat memindahkan berkas.", "Torrerio Arsip", MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dlgFile = new Views.Windows.MoveToFolderDialog(title, fileCategory, isCopy: false, catRootLabel)
        {
            Owner = owner
        };
        if (dlgFile.ShowDialog() != true)
            return;
        try
        {
            DocumentFolderOperationResult? lastRenamed = null;
            foreach (DokumenItem dok in selected)
            {
                DocumentFolderOperationResult hasil =
                    App.Documents.MoveDocumentToFolder(dok.Id, fileCategory, dlgFile.SelectedFolderId);
                if (hasil.WasRenamedDueToConflict)
                    lastRenamed = hasil;
            }

            MuatUlang();
            // Only the last renamed file is reported, as in copy.
            if (lastRenamed != null)
                NotifyIfDocumentRenamed(lastRenamed.Value, "Pindahkan ke folder");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void FolderBaru_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        // The parent is read before the dialog opens.
        string? parentFolderId = _folderId;
        var dlg = new Views.Windows.PromptDialog("Folder baru", "Nama folder (akan dibuat di bawah folder yang sedang dipilih, atau di akar jika \"Akar\" dipilih).", "") { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.Result == null)
            return;
        try
        {
            string id = App.Folders.CreateFolder(dlg.Result, parentFolderId, _jenis);
            // The new folder becomes the selection after the rebuild, so the list switches into
            // it.
            MuatFolderTree(new[] { id });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void HapusFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        // One folder at a time; with an empty set the TreeView's own selected item is used, and
        // the root is refused.
        if (_selectedFolderIds.Count > 1)
        {
            MessageBox.Show(
                "Hapus folder dilakukan satu per satu. Kurangi pilihan hingga satu folder.",
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string? id = null;
        if (_selectedFolderIds.Count == 1)
            id = _selectedFolderIds.First();
        else if (FolderTree.SelectedItem is TreeViewItem tv && tv.Tag is string tid)
            id = tid;

        if (id == null)
        {
            MessageBox.Show("Pilih folder (bukan \"Akar\") yang ingin dihapus.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show("Hapus folder ini beserta semua subfolder dan dokumen di dalamnya?\n\nTindakan ini tidak dapat dibatalkan.",
                "Konfirmasi", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // As in KonfirmasiHapus, the subtree is collected before deleting to decide whether the
        // current folder stays selected.
        HashSet<string> removedDeep = App.Folders.CollectFolderAndDescendantIds(_jenis, id);
        string? restoreAfter = _folderId != null && !removedDeep.Contains(_folderId) ? _folderId : null;
        if (!App.Folders.TryDeleteFolder(id, _jenis, out string? folderError))
        {
            MessageBox.Show(folderError ?? "Tidak dapat menghapus folder.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        MuatFolderTree(restoreAfter != null ? new[] { restoreAfter } : null);
    }

    private void FolderRename_Click(object sender, RoutedEventArgs e)
    {
        TryRenameFolderTerseleksi();
    }

    private void PindahkanFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        if (_selectedFolderIds.Count == 0)
        {
            MessageBox.Show(
                "Pilih minimal satu folder di pohon (bukan «Akar»). Gunakan Ctrl atau Shift untuk memilih banyak.",
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The set is copied to a list before the dialog; one folder shows its tree label in the
        // dialog, falling back to its id when no node carries it.
        var ids = _selectedFolderIds.ToList();
        Views.Windows.MoveFolderDestinationDialog dlg;
        if (ids.Count == 1)
        {
            string label = FindTreeViewItemByFolderId(FolderTree.Items, ids[0]) is { } tv
                ? GetFolderHeaderText(tv)
                : ids[0];
            dlg = new Views.Windows.MoveFolderDestinationDialog(_jenis, ids[0], label, false, _kategoriDisplayName)
            {
                Owner = Window.GetWindow(this)
            };
        }
        else
        {
            dlg = new Views.Windows.MoveFolderDestinationDialog(_jenis, ids, false, _kategoriDisplayName)
            {
                Owner = Window.GetWindow(this)
            };
        }
        if (dlg.ShowDialog() != true)
            return;
        try
        {
            List<FolderRecord> all = App.Folders.ListFolders(_jenis);
            // Deepest first again; the first exception stops the moves and is shown.
            foreach (string fid in ids.OrderByDescending(x => FolderDepthFromRecords(x, all)))
                App.Folders.MoveFolder(fid, _jenis, dlg.SelectedParentFolderId);
            MuatFolderTree(ids);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void SalinFolder_Click(object sender, RoutedEventArgs e)
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        if (_selectedFolderIds.Count == 0)
        {
            MessageBox.Show(
                "Pilih minimal satu folder di pohon (bukan «Akar»). Gunakan Ctrl atau Shift untuk memilih banyak.",
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var ids = _selectedFolderIds.ToList();
        Views.Windows.MoveFolderDestinationDialog dlg;
        if (ids.Count == 1)
        {
            string label = FindTreeViewItemByFolderId(FolderTree.Items, ids[0]) is { } tv
                ? GetFolderHeaderText(tv)
                : ids[0];
            dlg = new Views.Windows.MoveFolderDestinationDialog(_jenis, ids[0], label, true, _kategoriDisplayName)
            {
                Owner = Window.GetWindow(this)
            };
        }
        else
        {
            dlg = new Views.Windows.MoveFolderDestinationDialog(_jenis, ids, true, _kategoriDisplayName)
            {
                Owner = Window.GetWindow(this)
            };
        }
        if (dlg.ShowDialog() != true)
            return;
        try
        {
            int renamedTotal = 0;
            string? firstFinal = null;
            // Each folder is copied under the chosen parent; rename counts add up and the first
            // final name is kept for the message.
            foreach (string id in ids)
            {
                (_, int ren, string? fin) = App.Folders.CopyFolderTo(id, _jenis, dlg.SelectedParentFolderId);
                renamedTotal += ren;
                firstFinal ??= fin;
            }

            // Copies leave the sources in place, so the current folder is restored rather than the
            // copies selected.
            MuatFolderTree(string.IsNullOrEmpty(_folderId) ? null : new[] { _folderId });
            if (renamedTotal > 0)
                NotifyIfCopyFolderHadRenames(renamedTotal, firstFinal);
            else
                MessageBox.Show(
                    ids.Count == 1
                        ? "Folder berhasil disalin ke lokasi yang dipilih."
                        : $"{ids.Count} folder berhasil disalin ke lokasi yang dipilih.",
                    "Salin ke folder", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void TryRenameFolderTerseleksi()
    {
        if (!TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this)))
            return;
        if (_selectedFolderIds.Count > 1)
        {
            MessageBox.Show("Ubah nama hanya untuk satu folder. Kurangi pilihan hingga satu folder.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string? targetId = null;
        // Target: the single selected folder, else the current folder; the root gives none.
        if (_selectedFolderIds.Count == 1)
            targetId = _selectedFolderIds.First();
        else if (_folderId != null)
            targetId = _folderId;

        if (targetId == null)
        {
            MessageBox.Show(
                "Pilih sebuah folder (bukan \"Akar\").",
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The node supplies the current name for the prompt; without a node the command stops
        // quietly.
        TreeViewItem? item = FindTreeViewItemByFolderId(FolderTree.Items, targetId);
        if (item == null)
            return;
        string name = GetFolderHeaderText(item);
        var dlg = new Views.Windows.PromptDialog("Ubah nama folder", "Nama folder baru:", name) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true || dlg.Result == null)
            return;
        try
        {
            App.Folders.RenameFolder(targetId, _jenis, dlg.Result);
            MuatFolderTree(new[] { targetId });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Ubah nama folder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static int FolderDepthFromRecords(string folderId, List<FolderRecord> all)
    {
        // Counts the folder itself plus each ancestor. Example: a top-level folder gives 1 and its
        // child 2; an id with no record still gives 1.
        int d = 0;
        string? cur = folderId;
        while (cur != null)
        {
            d++;
            FolderRecord? f = all.FirstOrDefault(x => x.Id == cur);
            cur = f?.ParentId;
        }

        return d;
    }

    private static TreeViewItem? FindTreeViewItemByFolderId(ItemCollection items, string folderId)
    {
        // Depth-first search over the item collections, so nodes inside collapsed branches are
        // found too; the root's null tag never matches.
        foreach (object o in items)
        {
            if (o is not TreeViewItem tv)
                continue;
            if (tv.Tag is string tag && tag == folderId)
                return tv;
            TreeViewItem? found = FindTreeViewItemByFolderId(tv.Items, folderId);
            if (found != null)
                return found;
        }

        return null;
    }

    /// <summary>
    /// Walks the logical parents, so ancestors of a freshly rebuilt tree expand before they are
    /// realised.
    /// </summary>
    private static void ExpandTreeViewParents(TreeViewItem item)
    {
        // Starts from the item's parent, so the item itself is not expanded; the root node is a
        // TreeViewItem and is expanded too, and the loop ends at the TreeView.
        for (var tv = item.Parent as TreeViewItem; tv != null; tv = tv.Parent as TreeViewItem)
            tv.IsExpanded = true;
    }
}
