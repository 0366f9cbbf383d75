/*
 * Reads and writes rows of the tugas table in the vault's SQLite database. Each method opens its
 * own connection from the string built in the constructor, runs its statements and disposes
 * everything before returning, so no connection is shared between calls. Timestamps are written as
 * round-trip "o" text from UTC values and parsed back with RoundtripKind. They are converted to
 * local time only when the display strings are built. The two Load methods refill a collection the
 * caller owns, while the dashboard queries return new lists.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Services;

public sealed class TugasRepository
{
    /// <summary>
    /// Built once from the vault root; every method opens a fresh connection with it.
    /// </summary>
    private readonly string _connectionString;

    public TugasRepository(string vaultRoot)
    {
        _connectionString = AppDatabase.GetConnectionString(vaultRoot);
    }

    /// <summary>
    /// Replaces the collection's contents with each row whose jenis equals the given value exactly,
    /// most recently updated first. updated_utc always comes from DateTime.UtcNow in fixed-width
    /// "o" form, so ordering the text also orders by time.
    /// </summary>
    public void LoadByJenis(ObservableCollection<TugasItem> target, string jenis)
    {
        // Cleared before the connection opens, so a failure while opening or reading leaves the
        // collection empty or only partly filled.
        target.Clear();
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
 SELECT id, judul, deskripsi, jenis, progres, waktu_utc, updated_utc
 FROM tugas
 WHERE jenis = $j
 ORDER BY updated_utc DESC;
 """;
        cmd.Parameters.AddWithValue("$j", jenis);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetString(0);
            var judul = r.GetString(1);
            // deskripsi and waktu_utc are nullable columns, so each is tested with IsDBNull and
            // mapped to a C# null.
            string? desk = r.IsDBNull(2) ? null : r.GetString(2);
            var jen = r.GetString(3);
            var prog = r.GetInt32(4);
            DateTime? waktu = null;
            if (!r.IsDBNull(5))
                waktu = DateTime.Parse(r.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            // updated_utc is read with no null check, so every row must have it; Insert and Update
            // always write it.
            var updated = DateTime.Parse(r.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            target.Add(new TugasItem
            {
                Id = id,
                Judul = judul,
                Deskripsi = desk,
                Jenis = jen,
                Progres = prog,
                WaktuUtc = waktu,
                WaktuTampil = FormatWaktu(waktu),
                Diperbarui = updated.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            });
        }
    }

    /// <summary>
    /// Uses the same mapping as LoadByJenis but takes agenda and meeting rows together, most
    /// recently updated first.
    /// </summary>
    public void LoadAgendaHalaman(ObservableCollection<TugasItem> target)
    {
        target.Clear();
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
 SELECT id, judul, deskripsi, jenis, progres, waktu_utc, updated_utc
 FROM tugas
 WHERE jenis IN ('agenda', 'meeting')
 ORDER BY updated_utc DESC;
 """;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var id = r.GetString(0);
            var judul = r.GetString(1);
            string? desk = r.IsDBNull(2) ? null : r.GetString(2);
            var jen = r.GetString(3);
            var prog = r.GetInt32(4);
            DateTime? waktu = null;
            if (!r.IsDBNull(5))
                waktu = DateTime.Parse(r.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            var updated = DateTime.Parse(r.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            target.Add(new TugasItem
            {
                Id = id,
                Judul = judul,
                Deskripsi = desk,
                Jenis = jen,
                Progres = prog,
                WaktuUtc = waktu,
                WaktuTampil = FormatWaktu(waktu),
                Diperbarui = updated.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            });
        }
    }

    /// <summary>
    /// Adds one row under a new Guid id in "N" form, which is 32 hex digits without hyphens; the
    /// new id is not returned.
    /// </summary>
    public void Insert(string judul, string? deskripsi, string jenis, int progres, DateTime? waktuUtc)
    {
        var id = Guid.NewGuid().ToString("N");
        // A single UtcNow reading feeds both timestamps, so a new row starts with created_utc
        // equal to updated_utc.
        var now = DateTime.UtcNow;
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
 INSERT INTO tugas (id, judul, deskripsi, jenis, waktu_utc, progres, created_utc, updated_utc)
 VALUES ($id, $judul, $desk, $jenis, $waktu, $progres, $c, $u);
 """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$judul", judul);
        // A null description or time is sent as DBNull.Value so the column stores SQL NULL.
        cmd.Parameters.AddWithValue("$desk", deskripsi == null ? DBNull.Value : deskripsi);
        cmd.Parameters.AddWithValue("$jenis", jenis);
        // The agenda range queries compare this text with UTC "o" strings, so callers should pass
        // a Kind Utc value to get the matching trailing-Z form.
        cmd.Parameters.AddWithValue("$waktu", waktuUtc == null ? DBNull.Value : waktuUtc.Value.ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$progres", progres);
        cmd.Parameters.AddWithValue("$c", now.ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$u", now.ToString("o", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites the editable columns of the row with this id and refreshes updated_utc, which
    /// moves the row to the top of both Load lists. created_utc is left unchanged. An unknown id
    /// changes nothing, because the affected-row count is not read.
    /// </summary>
    public void Update(string id, string judul, string? deskripsi, string jenis, int progres, DateTime? waktuUtc)
    {
        var now = DateTime.UtcNow;
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
 UPDATE tugas SET judul = $judul, deskripsi = $desk, jenis = $jenis, waktu_utc = $waktu, progres = $progres, updated_utc = $u
 WHERE id = $id;
 """;
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$judul", judul);
        cmd.Parameters.AddWithValue("$desk", deskripsi == null ? DBNull.Value : deskripsi);
        cmd.Parameters.AddWithValue("$jenis", jenis);
        cmd.Parameters.AddWithValue("$waktu", waktuUtc == null ? DBNull.Value : waktuUtc.Value.ToString("o", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("$progres", progres);
        cmd.Parameters.AddWithValue("$u", now.ToString("o", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes the row with this id; a missing id deletes nothing and raises no error.
    /// </summary>
    public void Delete(string id)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM tugas WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Counts rows of every jenis.
    /// </summary>
    public int GetTotalTaskCount()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM tugas;";
        // SQLite returns COUNT(*) as a 64-bit integer, which Convert.ToInt32 narrows to int.
        return Convert.ToInt32(cmd.ExecuteScalar()!);
    }

    /// <summary>
    /// Returns up to maxCount agenda or meeting rows whose waktu_utc lies between now and now plus
    /// lookAheadDays, both ends included, earliest first. With maxCount 5 and lookAheadDays 7, a
    /// meeting in three days is listed and one in eight days is not.
    /// </summary>
    public IReadOnlyList<DashboardAgendaPreview> GetUpcomingAgenda(int maxCount, int lookAheadDays)
    {
        // A zero or negative limit returns an empty list without opening the database.
        if (maxCount <= 0)
            return Array.Empty<DashboardAgendaPreview>();

        var nowUtc = DateTime.UtcNow;
        // A negative lookAheadDays puts endUtc before now, so no row can match.
        var endUtc = nowUtc.AddDays(lookAheadDays);
        var startStr = nowUtc.ToString("o", CultureInfo.InvariantCulture);
        // The range test compares text. It holds only when stored waktu_utc values use the same
        // UTC "o" form as these bounds.
        var endStr = endUtc.ToString("o", CultureInfo.InvariantCulture);
        var list = new List<DashboardAgendaPreview>();
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
 SELECT judul, waktu_utc
 FROM tugas
 WHERE jenis IN ('agenda', 'meeting')
   AND waktu_utc IS NOT NULL
   AND waktu_utc >= $start
   AND waktu_utc <= $end
 ORDER BY waktu_utc ASC
 LIMIT $lim;
 """;
        cmd.Parameters.AddWithValue("$start", startStr);
        cmd.Parameters.AddWithValue("$end", endStr);
        cmd.Parameters.AddWithValue("$lim", maxCount);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var judul = r.GetString(0);
            var waktuUtc = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            list.Add(new DashboardAgendaPreview
            {
                Judul = judul,
                WaktuTampil = waktuUtc.ToLocalTime().ToString("ddd, dd MMM yyyy HH:mm", new CultureInfo("id-ID")),
            });
        }

        return list;
    }

    /// <summary>
    /// Total tugas + ringkasan agenda mendatang dalam satu koneksi.
    /// </summary>
    public (int TotalTaskCount, IReadOnlyList<DashboardAgendaPreview> Agenda) GetDashboardTaskSummary(
        int maxAgenda,
        int lookAheadDays)
    {
        // Runs the count and the agenda query on one connection and gives the same results as
        // GetTotalTaskCount and GetUpcomingAgenda called separately.
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        int total;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM tugas;";
            // The count runs before the maxAgenda check, so the total is returned even when no
            // agenda rows are wanted.
            total = Convert.ToInt32(cmd.ExecuteScalar());
        }

        if (maxAgenda <= 0)
            return (total, Array.Empty<DashboardAgendaPreview>());

        var nowUtc = DateTime.UtcNow;
        var endUtc = nowUtc.AddDays(lookAheadDays);
        var startStr = nowUtc.ToString("o", CultureInfo.InvariantCulture);
        var endStr = endUtc.ToString("o", CultureInfo.InvariantCulture);
        var list = new List<DashboardAgendaPreview>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = """
 SELECT judul, waktu_utc
 FROM tugas
 WHERE jenis IN ('agenda', 'meeting')
   AND waktu_utc IS NOT NULL
   AND waktu_utc >= $start
   AND waktu_utc <= $end
 ORDER BY waktu_utc ASC
 LIMIT $lim;
 """;
            cmd.Parameters.AddWithValue("$start", startStr);
            cmd.Parameters.AddWithValue("$end", endStr);
            cmd.Parameters.AddWithValue("$lim", maxAgenda);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var judul = r.GetString(0);
                var waktuUtc = DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                list.Add(new DashboardAgendaPreview
                {
                    Judul = judul,
                    WaktuTampil = waktuUtc.ToLocalTime().ToString("ddd, dd MMM yyyy HH:mm", new CultureInfo("id-ID")),
                });
            }
        }

        return (total, list);
    }

    /// <summary>
    /// A missing time is shown as an em dash, and any other value as local yyyy-MM-dd HH:mm.
    /// </summary>
    private static string FormatWaktu(DateTime? utc)
    {
        if (utc == null)
            return "—";
        var local = utc.Value.ToLocalTime();
        return local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}
