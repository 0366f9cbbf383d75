/*
 * Runs the document dashboard page, which filters the built-in category cards and the custom
 * categories by the search box text and runs a delayed background search of the vault on disk.
 * Each text change hides cards that don't match, filters the custom-category view, cancels the
 * previous search token and restarts a 320 ms timer. When the timer fires, the search runs on a
 * worker thread. Its hits go back to the dispatcher only if that token is still live and the box
 * still holds the same query. The page also lists, adds, deletes and syncs custom categories,
 * opens them in the list page or in Explorer, and disables the add and sync buttons in trial mode.
 */
namespace Torrerio.Arsip.App.Views.Pages;

using Models;
using Localization = Torrerio.Arsip.App.Localization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Enumeration;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Threading;

/// <summary>
/// Beranda dokumen: tujuh kategori bawaan + kategori kustom (buat/hapus).
/// </summary>
public partial class DokumenDashboardPage : Page
{
    /// <summary>Kategori bawaan UI: nama ada di XAML; teks pencarian di sini.</summary>
    private static readonly Dictionary<string, string> BuiltInCardSearchBlob =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Excel"] = "excel spreadsheet tabel xlsx csv data",
            ["PDF"] = "pdf kontrak dokumen lampiran",
            ["Word"] = "word naskah surat office docx",
            ["Gambar"] = "gambar jpg png foto image picture",
            ["Audio"] = "audio mp3 wav flac musik",
            ["Video"] = "video mp4 mkv mov film",
            ["Lainnya"] = "lainnya other berkas misc",
        };

    /// <summary>
    /// Search scope for the disk search; the ids of custom categories that have a folder on disk
    /// are appended to this list before each search.
    /// </summary>
    private static readonly string[] BuiltInCategories =
    {
        "Excel", "PDF", "Word", "Gambar", "Audio", "Video", "Lainnya",
    };

    /// <summary>
    /// Created on first use by EnsureVaultSearchTimer and reused, so every schedule restarts the
    /// same timer.
    /// </summary>
    private DispatcherTimer? _vaultSearchDebounce;
    /// <summary>
    /// Replaced on every schedule; the tick captures its token, so a later keystroke or unloading
    /// the page cancels the search already running.
    /// </summary>
    private CancellationTokenSource? _vaultSearchCts;

    /// <summary>
    /// Bound from XAML through DataContext = this; filtering is done on its default collection
    /// view, not by removing items.
    /// </summary>
    public ObservableCollection<CustomCategoryRecord> KategoriKustom { get; } = new();
    public ObservableCollection<DashboardSearchResultItem> VaultSearchFolderHits { get; } = new();
    public ObservableCollection<DashboardSearchResultItem> VaultSearchFileHits { get; } = new();

    public DokumenDashboardPage()
    {
        InitializeComponent();
        DataContext = this;
        ApplyDocSearchUiLocalization();
        // Cancelling on unload makes pending worker callbacks return early, so hits from a left
        // page are never applied.
        Unloaded += (_, _) =>
        {
            _vaultSearchCts?.Cancel();
            _vaultSearchDebounce?.Stop();
        };
        // Runs on every load, including navigating back, so categories added or removed elsewhere
        // are picked up.
        Loaded += (_, _) =>
        {
            MuatKategoriKustom();
            ApplyTrialBanner();
        };
    }

    private void ApplyDocSearchUiLocalization()
    {
        DocSearchLabel.Text = Localization.Loc.DocDashboard_SearchLabel;
        DocDashboardSearchBox.ToolTip = Localization.Loc.DocDashboard_SearchPlaceholder;
        VaultSearchFoldersHeader.Text = Localization.Loc.DocDashboard_SearchSectionFolders;
        VaultSearchFilesHeader.Text = Localization.Loc.DocDashboard_SearchSectionFiles;
        VaultSearchNoVaultHits.Text = Localization.Loc.DocDashboard_SearchNoResults;
    }

    private void DocDashboardSearch_TextChanged(object sender, TextChangedEventArgs e) =>
        ApplyDocDashboardSearchFilter();

    private void ApplyDocDashboardSearchFilter()
    {
        var q = (DocDashboardSearchBox?.Text ?? string.Empty).Trim();
        var qLower = q.ToLowerInvariant();

        // Cards without a string Tag are left untouched; the Tag is the category key used both for
        // matching and for navigation.
        foreach (var child in BuiltInCardsWrap.Children)
        {
            if (child is not Button btn || btn.Tag is not string tag) continue;
            btn.Visibility = BuiltInCardMatchesSearch(tag, qLower) ? Visibility.Visible : Visibility.Collapsed;
        }

        // The default view is the one that controls bound directly to KategoriKustom display, so
        // setting its Filter hides custom cards without changing the collection.
        var view = CollectionViewSource.GetDefaultView(KategoriKustom);
        if (view != null)
        {
            if (string.IsNullOrEmpty(q))
            {
                view.Filter = null;
                view.Refresh();
            }
            else
            {
                // Case-insensitive substring match: the query "surat" keeps "Surat Tanah". Items
                // of any other type pass the filter.
                view.Filter = o =>
                    o is not CustomCategoryRecord r || r.DisplayName.ToLowerInvariant().Contains(qLower);
                view.Refresh();
            }
        }

        // Scheduled even for an empty query, so that hits from a previous query are cleared.
        ScheduleVaultDiskSearch();
    }

    private void EnsureVaultSearchTimer()
    {
        if (_vaultSearchDebounce != null) return;
        // Each keystroke restarts this interval, so typing "kontrak" quickly starts one search
        // after the pause instead of seven.
        _vaultSearchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(320) };
        _vaultSearchDebounce.Tick += VaultSearchDebounce_Tick;
    }

    private void VaultSearchDebounce_Tick(object? sender, EventArgs e)
    {
        // Stopping first makes the timer fire once per schedule rather than repeating every 320
        // ms.
        _vaultSearchDebounce?.Stop();
        var q = (DocDashboardSearchBox?.Text ?? string.Empty).Trim();
        // Queries shorter than two characters never touch the disk, and any earlier hits are
        // removed.
        if (q.Length < 2)
        {
            ClearVaultSearchResultsUi();
            return;
        }

        var querySnapshot = q;
        // If no source exists yet, the default token can never be cancelled.
        var ct = _vaultSearchCts?.Token ?? default;
        // Built on the UI thread before Task.Run, so the worker gets its own list and never reads
        // the category store.
        var categoryList = new List<string>(BuiltInCategories);
        foreach (var r in App.CustomCategories.ListAllWithFolderOnDisk())
            categoryList.Add(r.Id);
        _ = Task.Run(() =>
        {
            var folders = new List<DashboardSearchResultItem>();
            var files = new List<DashboardSearchResultItem>();
            try
            {
                // Fills folders and files in place; the worker owns both lists until they are
                // posted to the dispatcher.
                App.Documents.SearchVaultForDashboard(
                    querySnapshot,
                    categoryList,
                    folders,
                    files,
                    50,
                    120,
                    ct);
            }
            catch
            {
                // A failed search that was not superseded hides the previous query's hits.
                if (!ct.IsCancellationRequested)
                    Dispatcher.BeginInvoke(() => ClearVaultSearchResultsUi());
                return;
            }

            // Skips posting at all when a newer schedule has already cancelled this search.
            if (ct.IsCancellationRequested) return;
            Dispatcher.BeginInvoke(() =>
            {
                // Checked again on the UI thread because cancellation can happen between posting
                // and running. The text comparison drops hits whose query no longer matches the
                // box, for example after the text was cleared and retyped.
                if (ct.IsCancellationRequested) return;
                if (!string.Equals(
                        (DocDashboardSearchBox?.Text ?? string.Empty).Trim(),
                        querySnapshot,
                        StringComparison.Ordinal))
                {
                    return;
                }

                ApplyVaultSearchResults(folders, files);
            });
        }, ct);
    }

    /// <summary>
    /// The order matters: the old token is cancelled before the new source replaces it, so the
    /// running search sees cancellation while the next tick captures a fresh token.
    /// </summary>
    private void ScheduleVaultDiskSearch()
    {
        EnsureVaultSearchTimer();
        _vaultSearchDebounce?.Stop();
        _vaultSearchCts?.Cancel();
        _vaultSearchCts = new CancellationTokenSource();

        var q = (DocDashboardSearchBox?.Text ?? string.Empty).Trim();
        if (q.Length < 2)
        {
            ClearVaultSearchResultsUi();
            return;
        }

        // The timer is never null here because EnsureVaultSearchTimer ran above.
        _vaultSearchDebounce!.Start();
    }

    /// <summary>
    /// Hides the whole results area, including the no-results message, so nothing shows for short
    /// or failed queries.
    /// </summary>
    private void ClearVaultSearchResultsUi()
    {
        VaultSearchFolderHits.Clear();
        VaultSearchFileHits.Clear();
        VaultSearchResultsPanel.Visibility = Visibility.Collapsed;
        VaultSearchNoVaultHits.Visibility = Visibility.Collapsed;
        VaultSearchFoldersHeader.Visibility = Visibility.Collapsed;
        VaultSearchFilesHeader.Visibility = Visibility.Collapsed;
        FolderHitsList.Visibility = Visibility.Collapsed;
        FileHitsList.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Copies the worker's lists into the bound collections, then sets which sections are visible
    /// from the counts.
    /// </summary>
    private void ApplyVaultSearchResults(
        IReadOnlyList<DashboardSearchResultItem> folders,
        IReadOnlyList<DashboardSearchResultItem> files)
    {
        VaultSearchFolderHits.Clear();
        foreach (var item in folders)
            VaultSearchFolderHits.Add(item);

        VaultSearchFileHits.Clear();
        foreach (var item in files)
            VaultSearchFileHits.Add(item);

        // The query is checked again here as well, so short text still ends with everything
        // hidden.
        var q = (DocDashboardSearchBox?.Text ?? string.Empty).Trim();
        if (q.Length < 2)
        {
            ClearVaultSearchResultsUi();
            return;
        }

        VaultSearchResultsPanel.Visibility = Visibility.Visible;
        var any = folders.Count > 0 || files.Count > 0;
        VaultSearchFoldersHeader.Visibility = folders.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FolderHitsList.Visibility = folders.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        VaultSearchFilesHeader.Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        FileHitsList.Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // With zero folders and zero files the panel stays visible showing only the no-results
        // text; with three files and no folders only the files header and list show.
        VaultSearchNoVaultHits.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
    }

    private void VaultSearchFolderHits_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FolderHitsList.SelectedItem is not DashboardSearchResultItem hit) return;
        // Clearing the selection lets the same hit be clicked again. The SelectionChanged raised
        // by this assignment returns at the type check above.
        FolderHitsList.SelectedItem = null;
        BukaVaultSearchHit(hit);
    }

    private void VaultSearchFileHits_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FileHitsList.SelectedItem is not DashboardSearchResultItem hit) return;
        FileHitsList.SelectedItem = null;
        BukaVaultSearchHit(hit);
    }

    /// <summary>
    /// Folders open through the shell and files through TryOpenWithDefaultApp. A path that no
    /// longer exists is silently ignored, and exceptions become a warning box.
    /// </summary>
    private void BukaVaultSearchHit(DashboardSearchResultItem hit)
    {
        try
        {
            if (hit.Kind == DashboardSearchHitKind.Folder)
            {
                if (Directory.Exists(hit.FullPath))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = hit.FullPath,
                        UseShellExecute = true,
                    });
                }

                return;
            }

            if (File.Exists(hit.FullPath))
                App.Documents.TryOpenWithDefaultApp(hit.FullPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Matches against the tag first and then against the keyword text: tag "Gambar" with query
    /// "foto" is visible through its keywords. An empty query shows every card.
    /// </summary>
    private static bool BuiltInCardMatchesSearch(string tag, string qLower)
    {
        if (string.IsNullOrEmpty(qLower)) return true;
        if (tag.Contains(qLower, StringComparison.OrdinalIgnoreCase)) return true;
        return BuiltInCardSearchBlob.TryGetValue(tag, out var blob)
               && blob.Contains(qLower, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyTrialBanner()
    {
        TrialBannerTitle.Text = Localization.Loc.Trial_DashboardBannerTitle;
        TrialBannerDetail.Text = Localization.Loc.Trial_DashboardBannerDetail;
        // In trial mode the add and sync buttons are disabled and their tooltips explain why;
        // otherwise the sync button's tooltip describes the scan.
        var on = Services.TrialGate.IsTrial;
        TrialBannerPanel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        TambahKategoriBtn.IsEnabled = !on;
        TambahKategoriBtn.ToolTip = on ? Localization.Loc.Trial_TooltipToolbarDisabled : null;
        SyncDiskBtn.IsEnabled = !on;
        SyncDiskBtn.ToolTip = on ? Localization.Loc.Trial_TooltipToolbarDisabled : "Memindai folder-folder baru di tingkat atas disk vault (files/) dan menambahkannya sebagai Kategori Kustom.";
    }

    /// <summary>
    /// The sync runs on a worker thread. After the await the code is back on the UI thread, so the
    /// list is reloaded and the message box uses the page's window as owner.
    /// </summary>
    private async void SinkronisasiDisk_Click(object sender, RoutedEventArgs e)
    {
        var owner = Window.GetWindow(this);
        if (!Services.TrialGate.EnsureActivatedOrWarn(owner)) return;

        try
        {
            await Task.Run(() => App.CustomCategories.SyncCustomCategoriesFromDiskExtraFolders());
            MuatKategoriKustom();
            System.Windows.MessageBox.Show(owner,
                "Sinkronisasi folder root selesai.\n\nFolder-folder baru di tingkat atas disk vault telah ditambahkan sebagai kategori kustom.",
                "Sinkronisasi Folder Root", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(owner, "Sinkronisasi gagal:\n" + ex.Message,
                "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds the list from the folders present on disk, updates the empty hint, and reapplies
    /// the current search so new items are filtered like the rest.
    /// </summary>
    private void MuatKategoriKustom()
    {
        KategoriKustom.Clear();
        foreach (var r in App.CustomCategories.ListAllWithFolderOnDisk())
            KategoriKustom.Add(r);

        EmptyKategoriHint.Visibility = KategoriKustom.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyDocDashboardSearchFilter();
    }

    private void Kembali_Click(object sender, RoutedEventArgs e)
    {
        if (NavigationService?.CanGoBack == true)
            NavigationService.GoBack();
    }

    private void Card_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string category) return;
        NavigationService?.Navigate(new DokumenListPage(category));
    }

    private void BukaExplorerKategori_Click(object sender, RoutedEventArgs e)
    {
        string? category = null;
        // The category is found by walking from the menu item to its context menu and on to the
        // button it was opened on; if any link doesn't match, nothing happens.
        if (sender is MenuItem mi
            && mi.Parent is ContextMenu cm
            && cm.PlacementTarget is Button btn
            && btn.Tag is string tag)
            category = tag;

        if (string.IsNullOrEmpty(category)) return;
        BukaFolderKategoriDiExplorer(category);
    }

    private void BukaExplorerKategoriKustom_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi || mi.Parent is not ContextMenu cm) return;
        // Reads the record that KategoriKustomCard_ContextMenuOpening copies onto the menu,
        // because a ContextMenu sits outside the page's visual tree and doesn't inherit the card's
        // DataContext.
        if (cm.DataContext is not CustomCategoryRecord rec) return;
        BukaFolderKategoriDiExplorer(rec.Id);
    }

    private void BukaFolderKategoriDiExplorer(string category)
    {
        try
        {
            // Both built-in names and custom ids resolve to a folder under the vault's files
            // directory, which is created if missing so Explorer always has something to open.
            var segment = Services.VaultStoragePaths.GetCategoryStorageSegment(category, App.CustomCategories);
            var folder = Path.Combine(App.Settings.VaultRootPath, "files", segment);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = folder,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Explorer", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void TambahKategori_Click(object sender, RoutedEventArgs e)
    {
        if (!Services.TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this))) return;
        var dlg = new Torrerio.Arsip.App.Views.Windows.PromptDialog(
            "Kategori baru",
            "Nama kategori (mis. Surat Tanah, Perizinan):",
            string.Empty)
        {
            Owner = Window.GetWindow(this),
        };
        if (dlg.ShowDialog() != true) return;
        // A dialog that returns true but gives a null name adds nothing.
        if (dlg.Result is not { } name) return;

        try
        {
            // Errors raised while adding, such as a rejected name, are shown as warnings and the
            // list stays as it was.
            App.CustomCategories.Add(name);
            MuatKategoriKustom();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void KategoriKustomCard_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.DataContext is not CustomCategoryRecord rec) return;
        NavigationService?.Navigate(new DokumenListPage(rec.Id));
    }

    private void KategoriKustomCard_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not Button btn || btn.ContextMenu is null) return;
        btn.ContextMenu.DataContext = btn.DataContext;
    }

    private void HapusKategori_Click(object sender, RoutedEventArgs e)
    {
        if (!Services.TrialGate.EnsureActivatedOrWarn(Window.GetWindow(this))) return;
        // Takes the record from the card's DataContext through PlacementTarget, so it doesn't
        // depend on the copy made when the menu opened.
        if (sender is not MenuItem mi || mi.Parent is not ContextMenu cm) return;
        if (cm.PlacementTarget is not Button btn || btn.DataContext is not CustomCategoryRecord rec)
            return;

        var answer = System.Windows.MessageBox.Show(
            $"Hapus kategori \"{rec.DisplayName}\" dari daftar?\n\nHanya bisa dihapus jika tidak ada dokumen atau folder di kategori ini.",
            "Konfirmasi", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        try
        {
            // The list is reloaded after the call, so it matches the folders on disk after
            // deletion; any error the store raises is shown as a warning.
            App.CustomCategories.DeleteIfEmpty(rec.Id);
            MuatKategoriKustom();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
