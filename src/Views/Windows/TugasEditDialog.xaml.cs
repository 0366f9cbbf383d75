/*
 * Dialog that creates or edits one agenda item through App.Tugas, with a title, description,
 * slider progress and an optional local date and time stored as UTC. The chosen date is kept in
 * _tanggalPilih and picked from a popup calendar. _suppressCalendar lets code set the calendar
 * without its change handler treating that as a user's pick. On save, the date and the time text
 * become one UTC value, and _id chooses between Insert and Update.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Views.Windows;

public partial class TugasEditDialog : Window
{
    const string JenisAgenda = "agenda";

    readonly string? _id;
    DateTime? _tanggalPilih;
    bool _suppressCalendar;
    static readonly CultureInfo IdCulture = CultureInfo.GetCultureInfo("id-ID");

    public TugasEditDialog(TugasItem? existing = null)
    {
        // _id stays null for a new item, which later selects Insert over Update.
        _id = existing?.Id;
        InitializeComponent();
        Title = existing == null ? "Tambah — Agenda & progres" : "Ubah — Agenda & progres";

        ProgresSlider.Value = existing?.Progres ?? 0;
        ProgresLabel.Text = $"{(int)ProgresSlider.Value}%";

        if (existing != null)
        {
            JudulBox.Text = existing.Judul;
            DeskripsiBox.Text = existing.Deskripsi ?? "";
            // The stored UTC value is shown in local time: its date goes to _tanggalPilih and its
            // clock part, formatted invariantly, to JamBox.
            if (existing.WaktuUtc is { } u)
            {
                var loc = u.ToLocalTime();
                _tanggalPilih = loc.Date;
                JamBox.Text = loc.ToString("HH:mm", CultureInfo.InvariantCulture);
            }
        }

        RefreshTampilanTanggal();
    }

    void RefreshTampilanTanggal()
    {
        // A chosen date is shown in id-ID format with a fixed colour; with no date a placeholder
        // appears in the muted resource brush.
        if (_tanggalPilih is { } d)
        {
            TanggalTampilBlock.Text = d.ToString("ddd, d MMM yyyy", IdCulture);
            TanggalTampilBlock.Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42));
        }
        else
        {
            TanggalTampilBlock.Text = "Pilih tanggal…";
            TanggalTampilBlock.Foreground = (Brush)FindResource("FlatpickrMutedBrush");
        }
    }

    void TanggalField_MouseUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // The popup is opened later through the dispatcher, once this mouse-up has finished being
        // handled, not inside the handler.
        Dispatcher.BeginInvoke(new Action(BukaPopupTanggal), DispatcherPriority.Input);
    }

    void BukaKalenderBtn_Click(object sender, RoutedEventArgs e)
    {
        BukaPopupTanggal();
    }

    void BukaPopupTanggal()
    {
        // Setting DisplayDate and SelectedDate raises SelectedDatesChanged; the flag makes that
        // handler ignore these changes, and finally clears it even if a setter throws.
        _suppressCalendar = true;
        try
        {
            if (_tanggalPilih is { } d)
            {
                KalenderFlat.DisplayDate = d;
                KalenderFlat.SelectedDate = d;
            }
            else
            {
                KalenderFlat.DisplayDate = DateTime.Today;
                KalenderFlat.SelectedDate = null;
            }
        }
        finally
        {
            _suppressCalendar = false;
        }

        TanggalPopup.IsOpen = true;
    }

    void KalenderFlat_SelectedDatesChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressCalendar)
            return;
        // A cleared (null) selection is ignored, so only a real pick updates the date and closes
        // the popup.
        if (KalenderFlat.SelectedDate is { } d)
        {
            _tanggalPilih = d.Date;
            RefreshTampilanTanggal();
            TanggalPopup.IsOpen = false;
        }
    }

    void HapusTanggal_Click(object sender, RoutedEventArgs e)
    {
        _tanggalPilih = null;
        _suppressCalendar = true;
        try
        {
            KalenderFlat.SelectedDate = null;
        }
        finally
        {
            _suppressCalendar = false;
        }

        RefreshTampilanTanggal();
    }

    void ProgresSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The cast truncates, so a slider value of 42.7 shows as 42%.
        ProgresLabel.Text = $"{(int)e.NewValue}%";
    }

    void Simpan_Click(object sender, RoutedEventArgs e)
    {
        var judul = JudulBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(judul))
        {
            MessageBox.Show("Judul wajib diisi.", "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // With no date the item is saved with no time at all, and any text in JamBox is ignored.
        DateTime? waktuUtc = null;
        if (_tanggalPilih is { } d)
        {
            var jamStr = JamBox.Text.Trim();
            if (string.IsNullOrEmpty(jamStr))
            {
                // An empty time means local midnight of the chosen date converted to UTC; in a
                // UTC+7 zone that is 17:00 UTC on the previous day.
                waktuUtc = DateTime.SpecifyKind(d.Date, DateTimeKind.Local).ToUniversalTime();
            }
            else
            {
                // The date and time are joined as text and parsed as local time, so 09:30 in UTC+7
                // becomes 02:30 UTC. Text that does not parse keeps the dialog open with a
                // warning.
                if (!DateTime.TryParse(
                        $"{d:yyyy-MM-dd} {jamStr}",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal,
                        out var loc))
                {
                    MessageBox.Show(
                        "Jam tidak valid. Gunakan format HH:mm (contoh 09:30).",
                        "Torrerio Arsip",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                waktuUtc = loc.ToUniversalTime();
            }
        }

        var progres = (int)ProgresSlider.Value;

        try
        {
            // Every save passes the JenisAgenda kind. If Insert or Update throws, the dialog stays
            // open and shows the exception text.
            if (_id == null)
                App.Tugas.Insert(judul, DeskripsiBox.Text.Trim(), JenisAgenda, progres, waktuUtc);
            else
                App.Tugas.Update(_id, judul, DeskripsiBox.Text.Trim(), JenisAgenda, progres, waktuUtc);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Gagal menyimpan:\n" + ex.Message, "Torrerio Arsip", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
