/*
 * Page listing agenda items in a DataGrid bound to one ObservableCollection, which App.Tugas
 * refills on load and after each add, edit or delete. Filtering happens in the grid's item view
 * rather than in the collection: each change to the filter box refreshes the view, and the view
 * re-runs CocokFilter for every item. Add and edit open TugasEditDialog and reload only when it
 * returns true. Delete asks first, with No as the default answer.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Torrerio.Arsip.App.Localization;
using Torrerio.Arsip.App.Models;
using Torrerio.Arsip.App.Views.Windows;

namespace Torrerio.Arsip.App.Views.HumanCapital;

/// <summary>Daftar agenda &amp; progres: tambah, ubah, hapus, dan filter.</summary>
public partial class TugasPage : Page
{
    /// <summary>
    /// One collection instance lasts for the page's life, and reloading fills this same object, so
    /// the grid binding set in the constructor stays valid.
    /// </summary>
    private readonly ObservableCollection<TugasItem> _tugas = new();

    public TugasPage()
    {
        InitializeComponent();
        GridTugas.ItemsSource = _tugas;
        GridTugas.Items.Filter = CocokFilter;
        FilterBox.ToolTip = Loc.TugasPage_SearchPlaceholder;
        Loaded += (_, _) => MuatUlang();
    }

    private void MuatUlang()
    {
        App.Tugas.LoadAgendaHalaman(_tugas);
    }

    private bool CocokFilter(object o)
    {
        // An empty or whitespace-only query, or a row that is not a TugasItem, passes. Otherwise
        // the row is kept if the query appears, ignoring case, in the title, description, type or
        // displayed time; for example, "rapat" keeps a title "Rapat Mingguan".
        var q = FilterBox.Text.Trim();
        if (q.Length == 0 || o is not TugasItem t)
            return true;
        return t.Judul.Contains(q, StringComparison.OrdinalIgnoreCase)
               || (t.Deskripsi?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)
               || t.Jenis.Contains(q, StringComparison.OrdinalIgnoreCase)
               || t.WaktuTampil.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e) => GridTugas.Items.Refresh();

    private void Kembali_Click(object sender, RoutedEventArgs e)
    {
        if (NavigationService?.CanGoBack == true)
            NavigationService.GoBack();
    }

    private void Tambah_Click(object sender, RoutedEventArgs e)
    {
        if (new TugasEditDialog { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            MuatUlang();
    }

    private void Ubah_Click(object sender, RoutedEventArgs e) => UbahTerpilih();

    private void GridTugas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click inside a row opens the editor, so a double-click on a header or an
        // empty area does nothing.
        if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(GridTugas, d) is DataGridRow)
            UbahTerpilih();
    }

    private void UbahTerpilih()
    {
        if (GridTugas.SelectedItem is not TugasItem t)
        {
            MessageBox.Show("Pilih tugas di daftar.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (new TugasEditDialog(t) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            MuatUlang();
    }

    private void Hapus_Click(object sender, RoutedEventArgs e)
    {
        if (GridTugas.SelectedItem is not TugasItem t)
        {
            MessageBox.Show("Pilih tugas di daftar.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"Hapus tugas «{t.Judul}»?", "Torrerio Arsip", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        App.Tugas.Delete(t.Id);
        MuatUlang();
    }
}
