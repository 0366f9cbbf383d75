/*
 * Fills a WPF dashboard page with counts of documents, folders, categories and tasks, plus an
 * upcoming-agenda list, and shows whether the vault folder is NTFS-locked. On load, the trial
 * banner and the security card are set right away and the stat fields get "…" placeholders. The
 * counts are then read on the thread pool and applied back on the UI thread, and any exception
 * during that read switches every stat to "—". The lock and unlock buttons change the folder
 * protection and then re-read the status. A screen-lock overlay stays visible until AppAuth
 * accepts the typed password.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Media;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.App.Models;
using Torrerio.Arsip.App.Services;
using Torrerio.Arsip.App.Views.HumanCapital;
using Torrerio.Arsip.Vault.Services;

namespace Torrerio.Arsip.App.Views.Pages;

/// <summary>
/// Ringkasan statistik dokumen tersimpan (SQLite) + navigasi cepat.
/// </summary>
public partial class DashboardPage : Page
{
    /// <summary>Locale Indonesia untuk memisahkan ribuan (.) pada angka statistik.</summary>
    private static readonly CultureInfo IdCulture = CultureInfo.GetCultureInfo("id-ID");

    /// <summary>
    /// Get-only, so the XAML binding always sees this one instance; refreshes clear and refill it
    /// rather than replace it.
    /// </summary>
    public ObservableCollection<DashboardAgendaPreview> AgendaMendatang { get; } =
        new ObservableCollection<DashboardAgendaPreview>();

    public DashboardPage()
    {
        InitializeComponent();
        // Binding to the page itself is what lets the XAML reach AgendaMendatang.
        DataContext = this;
        Loaded += OnDashboardLoaded;
    }

    /// <summary>
    /// The banner, security card and placeholders are set synchronously before the first await, so
    /// they appear before any database work starts.
    /// </summary>
    private async void OnDashboardLoaded(object sender, RoutedEventArgs e)
    {
        ApplyTrialBanner();
        UpdateSecurityStatus();
        SetRingkasanPlaceholder();
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which TerapkanRingkasan needs because
            // it writes to controls and to the bound ObservableCollection.
            RingkasanDashboardData data =
                await Task.Run(AmbilDataRingkasanDiLatar).ConfigureAwait(true);
            TerapkanRingkasan(data);
        }
        catch
        {
            // An exception from any of the three service calls lands here, so the page shows no
            // partial mix of real counts and placeholders.
            TerapkanRingkasanGagal();
        }
    }

    /// <summary>Nilai sementara saat papan dari SQLite sedang dibaca di latar.</summary>
    private void SetRingkasanPlaceholder()
    {
        // The empty-agenda hint is collapsed during loading so an unfinished read is not shown as
        // "no agenda".
        StatTotalDokumen.Text = "…";
        StatTotalFolder.Text = "…";
        StatKategoriAktif.Text = "…";
        StatKategoriKustom.Text = "…";
        StatTotalTugas.Text = "…";
        AgendaMendatang.Clear();
        EmptyAgendaHint.Visibility = Visibility.Collapsed;
    }

    /// <summary>Query SQLite brankas dipindah ke thread pool — papan tidak block isi jendela.</summary>
    private static RingkasanDashboardData AmbilDataRingkasanDiLatar()
    {
        (int docs, int folders, int catDistinct) =
            App.Documents.GetDashboardSummaryCounts();
        int customReg = App.CustomCategories.CountRegisteredWithFolderOnDisk();
        (int tugas, IReadOnlyList<DashboardAgendaPreview> agenda) =
            App.Tugas.GetDashboardTaskSummary(maxAgenda: 6, lookAheadDays: 21);
        // ToList copies the service's read-only list into the carrier's own List before it crosses
        // back to the UI thread.
        return new RingkasanDashboardData
        {
            Docs = docs,
            Folders = folders,
            CatDistinct = catDistinct,
            CustomReg = customReg,
            Tugas = tugas,
            Agenda = agenda.ToList(),
        };
    }

    /// <summary>
    /// Plain data carrier between the thread-pool read and the UI update; no control is touched off
    /// the UI thread.
    /// </summary>
    private sealed class RingkasanDashboardData
    {
        public int Docs, Folders, CatDistinct, CustomReg, Tugas;
        public List<DashboardAgendaPreview> Agenda = new();
    }

    private void TerapkanRingkasan(RingkasanDashboardData d)
    {
        // "N0" with id-ID gives whole numbers with dot grouping, e.g. 12345 becomes "12.345".
        StatTotalDokumen.Text = d.Docs.ToString("N0", IdCulture);
        StatTotalFolder.Text = d.Folders.ToString("N0", IdCulture);
        StatKategoriAktif.Text = d.CatDistinct.ToString("N0", IdCulture);
        StatKategoriKustom.Text = d.CustomReg.ToString("N0", IdCulture);
        StatTotalTugas.Text = d.Tugas.ToString("N0", IdCulture);
        AgendaMendatang.Clear();
        foreach (DashboardAgendaPreview row in d.Agenda)
            AgendaMendatang.Add(row);

        // The hint is shown only when the refilled list ends up empty, e.g. when the service
        // returned zero agenda rows.
        EmptyAgendaHint.Visibility = AgendaMendatang.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void TerapkanRingkasanGagal()
    {
        StatTotalDokumen.Text = "—";
        StatTotalFolder.Text = "—";
        StatKategoriAktif.Text = "—";
        StatKategoriKustom.Text = "—";
        StatTotalTugas.Text = "—";
        AgendaMendatang.Clear();
        // On failure the list is empty, so the hint is shown as well, next to the "—" stats.
        EmptyAgendaHint.Visibility = Visibility.Visible;
    }

    private void ApplyTrialBanner()
    {
        TrialBannerTitle.Text = Loc.Trial_DashboardBannerTitle;
        TrialBannerDetail.Text = Loc.Trial_DashboardBannerDetail;
        // The banner texts are always set; only the panel's visibility depends on
        // TrialGate.IsTrial.
        TrialBannerPanel.Visibility = TrialGate.IsTrial
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void Dokumen_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new DokumenDashboardPage());
    }

    private void Favorit_Click(object sender, RoutedEventArgs e)
    {
        // The favourites key is passed to DokumenListPage in place of a folder name.
        NavigationService?.Navigate(new DokumenListPage(DocumentCategoryKeys.FavoritesCategoryId));
    }

    private void Tugas_Click(object sender, RoutedEventArgs e)
    {
        NavigationService?.Navigate(new TugasPage());
    }


    private void UpdateSecurityStatus()
    {
        string path = App.Settings.VaultRootPath;
        
        // Cek dukungan NTFS terlebih dahulu
        try 
        {
            // The full path is resolved first so a relative vault path still yields a drive root;
            // any exception in this drive check is swallowed and the code falls through to the
            // lock check.
            var driveInfo = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!);
            if (driveInfo.DriveFormat != "NTFS")
            {
                SecurityStatusTitle.Text = "Proteksi Tidak Didukung";
                SecurityStatusDetail.Text = "Drive (" + driveInfo.DriveFormat + ") tidak mendukung sistem gembok NTFS. Gunakan drive berformat NTFS untuk keamanan maksimal.";
                SecurityIconBg.Background = (Brush)new BrushConverter().ConvertFromString("#F1F5F9")!; // Slate 100
                SecurityIconPath.Stroke = (Brush)new BrushConverter().ConvertFromString("#94A3B8")!; // Slate 400
                
                // With both buttons hidden and an early return, a non-NTFS drive never reaches
                // IsFolderLocked.
                BtnLockVault.Visibility = Visibility.Collapsed;
                BtnUnlockVault.Visibility = Visibility.Collapsed;
                return;
            }
        }
        catch { }

        // The two branches differ in colours and icon: the locked geometry closes the padlock
        // shackle, while the unlocked one leaves its final segment open.
        if (Vault.Services.VaultFolderProtection.IsFolderLocked(path))
        {
            SecurityStatusTitle.Text = "Brankas Terkunci (Sangat Aman)";
            SecurityStatusDetail.Text = "Proteksi NTFS Aktif. Folder tidak dapat dihapus atau dipindahkan melalui Windows Explorer.";
            SecurityIconBg.Background = (Brush)new BrushConverter().ConvertFromString("#DCFCE7")!;
            SecurityIconPath.Stroke = (Brush)new BrushConverter().ConvertFromString("#16A34A")!;
            SecurityIconPath.Data = Geometry.Parse("M12 15v2m-6 4h12a2 2 0 002-2v-6a2 2 0 00-2-2H6a2 2 0 00-2 2v6a2 2 0 002 2zm10-10V7a4 4 0 00-8 0v4h8z");
            
            BtnLockVault.Visibility = Visibility.Collapsed;
            BtnUnlockVault.Visibility = Visibility.Visible;
        }
        else
        {
            SecurityStatusTitle.Text = "Brankas Terbuka (Risiko Terhapus)";
            SecurityStatusDetail.Text = "Proteksi NTFS Nonaktif. Folder brankas dapat dimodifikasi atau dihapus secara manual di Explorer.";
            SecurityIconBg.Background = (Brush)new BrushConverter().ConvertFromString("#FEE2E2")!;
            SecurityIconPath.Stroke = (Brush)new BrushConverter().ConvertFromString("#EF4444")!;
            SecurityIconPath.Data = Geometry.Parse("M12 15v2m-6 4h12a2 2 0 002-2v-6a2 2 0 00-2-2H6a2 2 0 00-2 2v6a2 2 0 002 2m10-10V7a4 4 0 00-8 0v4");
            
            BtnLockVault.Visibility = Visibility.Visible;
            BtnUnlockVault.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnLockVault_Click(object sender, RoutedEventArgs e)
    {
        Vault.Services.VaultFolderProtection.ApplyProtection(
            App.Settings.VaultRootPath,
            lockdown: true);
        // Re-reading the status shows the state that IsFolderLocked reports after the call, not
        // simply the state that was requested.
        UpdateSecurityStatus();
    }

    private void BtnUnlockVault_Click(object sender, RoutedEventArgs e)
    {
        Vault.Services.VaultFolderProtection.ApplyProtection(
            App.Settings.VaultRootPath,
            lockdown: false);
        // Same refresh as after locking, so the visible button always matches the current lock
        // state.
        UpdateSecurityStatus();
    }

    private void BtnKunciLayar_Click(object sender, RoutedEventArgs e)
    {
        ScreenLockError.Visibility = Visibility.Collapsed;
        ScreenLockError.Text = "";
        // The password box and error from any earlier attempt are reset before the overlay is
        // shown again.
        ScreenLockPasswordBox.Clear();
        ScreenLockOverlay.Visibility = Visibility.Visible;
        // Focus is deferred to Input priority so it runs after the overlay has become visible,
        // since a collapsed element cannot take focus; Func<bool> matches Focus's return type.
        Dispatcher.BeginInvoke(
            new Func<bool>(() => ScreenLockPasswordBox.Focus()),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private void BtnBukaKunciLayar_Click(object sender, RoutedEventArgs e)
        => TryBukaKunciLayar();

    private void ScreenLockPasswordBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter takes the same unlock path as the button.
        if (e.Key == System.Windows.Input.Key.Enter)
            TryBukaKunciLayar();
    }

    private void TryBukaKunciLayar()
    {
        // The box is cleared on both outcomes, so a typed password does not stay in the control
        // after an attempt.
        if (AppAuth.TryUnlockScreen(ScreenLockPasswordBox.Password))
        {
            ScreenLockOverlay.Visibility = Visibility.Collapsed;
            ScreenLockPasswordBox.Clear();
            ScreenLockError.Visibility = Visibility.Collapsed;
            ScreenLockError.Text = "";
        }
        else
        {
            // On a wrong password the overlay stays up, the localized error is shown and focus
            // returns for another try.
            ScreenLockError.Text = Loc.Login_ErrInvalid;
            ScreenLockError.Visibility = Visibility.Visible;
            ScreenLockPasswordBox.Clear();
            ScreenLockPasswordBox.Focus();
        }
    }
}
