/*
 * Runs the task repository against a TestVault. Rows go in through Insert with a title,
 * description, kind, progress and an optional UTC time. LoadAgendaHalaman refills an observable
 * collection, and GetDashboardTaskSummary returns a total with an upcoming agenda list.
 */
using System.Collections.ObjectModel;
using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Tests;

[Collection(VaultCollection.Name)]
public sealed class TugasRepositoryTests
{
    [Fact]
    public void AgendaInsertUpdateDeleteAsTheEditDialogDoes()
    {
        using var v = new TestVault();
        var waktu = new DateTime(2030, 5, 5, 7, 0, 0, DateTimeKind.Utc);
        v.Tugas.Insert("Rapat RT", "Balai warga", "agenda", 0, waktu);
        var rows = new ObservableCollection<TugasItem>();
        v.Tugas.LoadAgendaHalaman(rows);
        var t = Assert.Single(rows);
        Assert.Equal(("Rapat RT", "Balai warga", 0), (t.Judul, t.Deskripsi, t.Progres));
        Assert.Equal(waktu, t.WaktuUtc);

        // Passing null for the time clears it, and an empty description is accepted.
        v.Tugas.Update(t.Id, "Rapat RW", "", "agenda", 50, null);
        // Reloading into the same collection replaces its rows rather than appending, so Single
        // still holds.
        v.Tugas.LoadAgendaHalaman(rows);
        t = Assert.Single(rows);
        // With no time, the display text is a dash.
        Assert.Equal(("Rapat RW", 50, "—"), (t.Judul, t.Progres, t.WaktuTampil));
        Assert.Null(t.WaktuUtc);

        v.Tugas.Delete(t.Id);
        v.Tugas.LoadAgendaHalaman(rows);
        Assert.Empty(rows);
    }

    [Fact]
    public void AgendaListTakesAgendaAndMeetingNewestFirst()
    {
        using var v = new TestVault();
        v.Tugas.Insert("Arisan", null, "agenda", 0, null);
        v.Tugas.Insert("Laporan", null, "tugas", 0, null);
        v.Tugas.Insert("Rapat", null, "meeting", 0, null);
        var rows = new ObservableCollection<TugasItem>();

        v.Tugas.LoadAgendaHalaman(rows);

        // The "tugas" row is left out, and "Rapat", inserted last, comes first.
        Assert.Equal(["Rapat", "Arisan"], rows.Select(r => r.Judul));
    }

    [Fact]
    public void DashboardSummaryCountsAllAndListsTimedAgendaInWindow()
    {
        using var v = new TestVault();
        var now = DateTime.UtcNow;
        v.Tugas.Insert("Rapat RT", null, "agenda", 0, now.AddDays(2));
        v.Tugas.Insert("Arisan", null, "agenda", 0, now.AddDays(1));
        v.Tugas.Insert("Tanpa waktu", null, "agenda", 0, null);
        v.Tugas.Insert("Kemarin", null, "agenda", 0, now.AddDays(-1));
        v.Tugas.Insert("Bulan depan", null, "agenda", 0, now.AddDays(30));
        v.Tugas.Insert("Laporan", null, "tugas", 0, now.AddDays(3));

        // The total counts all six rows whatever their kind or time. The agenda list keeps only
        // timed agenda rows within the next 21 days. That excludes the untimed one, yesterday's,
        // the one 30 days out and the "tugas" row. The rest are ordered soonest first, giving
        // Arisan at one day, then Rapat RT at two.
        var (total, agenda) = v.Tugas.GetDashboardTaskSummary(maxAgenda: 6, lookAheadDays: 21);

        Assert.Equal(6, total);
        Assert.Equal(["Arisan", "Rapat RT"], agenda.Select(a => a.Judul));
        // A limit of one keeps only the soonest entry.
        Assert.Equal(["Arisan"], v.Tugas.GetDashboardTaskSummary(1, 21).Agenda.Select(a => a.Judul));
    }
}
