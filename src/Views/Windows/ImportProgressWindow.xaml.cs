/*
 * Shows progress for three kinds of long-running work: importing a directory, deleting a batch and
 * syncing a disk. Callers pass progress snapshots to Apply, ApplyDelete or ApplySync, and each one
 * resets the bar's mode, maximum and value and both text lines. The window stays open when the
 * user tries to close it while AllowClose is false, and the attempt requests cancellation through
 * CancelSource instead. A caller that closes the window itself must therefore set AllowClose to
 * true first.
 */
using System.ComponentModel;
using System.Windows;
using Torrerio.Arsip.App.Models;

namespace Torrerio.Arsip.App.Views.Windows;

public partial class ImportProgressWindow : Window
{
    /// <summary>
    /// While false, every close attempt, including a programmatic Close(), is cancelled and turned
    /// into a cancellation request.
    /// </summary>
    public bool AllowClose { get; set; }

    public CancellationTokenSource? CancelSource { get; set; }

    public ImportProgressWindow(string? windowTitle = null)
    {
        InitializeComponent();
        if (!string.IsNullOrEmpty(windowTitle))
            Title = windowTitle;

        ProgressBar.IsIndeterminate = true;
        StatusText.Text = "Menyiapkan…";
        DetailText.Text = "";
    }

    /// <summary>
    /// A blocked close still signals CancelSource. ObjectDisposedException is swallowed because the
    /// source may already be disposed when the user clicks close after the work ends.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true;
            try { CancelSource?.Cancel(); }
            catch (ObjectDisposedException) { }
            return;
        }

        base.OnClosing(e);
    }

    public void Apply(ImportDirectoryProgress p)
    {
        if (p.Phase == ImportDirectoryPhase.Scanning)
        {
            ProgressBar.IsIndeterminate = true;
            ProgressBar.Value = 0;
            ProgressBar.Maximum = 1;
            StatusText.Text = p.CountingFilesFound > 0
                ? $"Menghitung berkas… ({p.CountingFilesFound:N0} ditemukan)"
                : "Menghitung berkas di folder…";
            DetailText.Text = "";
            return;
        }

        ProgressBar.IsIndeterminate = false;
        // Keeping the maximum at 1 or more means a zero file count still gives the bar a usable
        // range.
        var total = Math.Max(1, p.TotalFiles);
        ProgressBar.Maximum = total;

        if (p.CurrentFileBytesTotal > 0)
        {
            // Adds the fraction of the current file to the count of finished files. For file 3 of
            // 10 with 250 of 1000 bytes read, the value is 2 + 0.25 = 2.25. The Min caps the
            // fraction at 1 if more bytes are read than expected.
            var inFile = Math.Min(1.0, p.CurrentFileBytesRead / (double)p.CurrentFileBytesTotal);
            ProgressBar.Value = (p.CurrentIndex - 1) + inFile;
        }
        else
            ProgressBar.Value = Math.Min(p.CurrentIndex, total);

        var rel = p.CurrentRelativePath;
        // Long paths keep only their last 69 characters behind an ellipsis, 70 characters in all,
        // so the file name at the end stays visible.
        if (!string.IsNullOrEmpty(rel) && rel.Length > 72)
            rel = "…" + rel[(rel.Length - 69)..];

        StatusText.Text = string.IsNullOrEmpty(rel)
            ? $"Mengimpor berkas {p.CurrentIndex:N0} / {p.TotalFiles:N0}"
            : $"Mengimpor {p.CurrentIndex:N0} / {p.TotalFiles:N0} — {rel}";

        var inFileHint = p.CurrentFileBytesTotal > 0
            ? $" Menyalin: {FormatDataSize(p.CurrentFileBytesRead)} / {FormatDataSize(p.CurrentFileBytesTotal)}."
            : "";
        DetailText.Text =
            $"{p.ImportedSoFar:N0} berhasil, {p.SkippedSoFar:N0} dilewati (ekstensi tidak cocok).{inFileHint}";
    }

    public void ApplyDelete(DeleteBatchProgress p)
    {
        ProgressBar.IsIndeterminate = false;
        var total = Math.Max(1, p.Total);
        ProgressBar.Maximum = total;
        ProgressBar.Value = Math.Min(p.Current, total);
        StatusText.Text = $"Menghapus {p.Current:N0} / {p.Total:N0}";
        var nm = p.DetailName;
        if (!string.IsNullOrEmpty(nm) && nm.Length > 72)
            nm = "…" + nm[(nm.Length - 69)..];
        DetailText.Text = string.IsNullOrEmpty(nm) ? "" : nm;
    }

    /// <summary>
    /// Values under 1024 print as whole bytes. Larger values are divided by 1024 until they fall
    /// below 1024 or reach TB, then print with at most two decimals. For example, 1536 becomes 1.5
    /// KB.
    /// </summary>
    private static string FormatDataSize(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes:N0} B";
        double size = bytes;
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        var unitIndex = 0;
        while (size >= 1024 && unitIndex < units.Length - 1)
        {
            size /= 1024;
            unitIndex++;
        }

        return $"{size:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// Preparing, mapping and counting show an indeterminate bar with fixed text. Only Registering
    /// shows counted progress. A phase not listed here leaves the display as it was.
    /// </summary>
    public void ApplySync(SyncDiskProgress p)
    {
        switch (p.Phase)
        {
            case SyncDiskPhase.Preparing:
                ProgressBar.IsIndeterminate = true;
                StatusText.Text = "Menyiapkan sinkronisasi…";
                DetailText.Text = "";

                break;
            case SyncDiskPhase.MappingFolders:
                ProgressBar.IsIndeterminate = true;
                StatusText.Text = "Memetakan folder dari disk ke pohon arsip…";
                DetailText.Text = "";

                break;
            case SyncDiskPhase.Counting:
                ProgressBar.IsIndeterminate = true;
                StatusText.Text = "Menghitung berkas di folder vault…";
                DetailText.Text = "";

                break;
            case SyncDiskPhase.Registering:
                ProgressBar.IsIndeterminate = false;
                var total = Math.Max(1, p.TotalFiles);
                ProgressBar.Maximum = total;
                ProgressBar.Value = Math.Min(p.CurrentIndex, total);
                var path = p.CurrentPath;
                if (!string.IsNullOrEmpty(path) && path.Length > 72)
                    path = "…" + path[(path.Length - 69)..];
                StatusText.Text = $"Mendaftarkan {p.CurrentIndex:N0} / {p.TotalFiles:N0}";
                DetailText.Text =
                    $"{p.RegisteredSoFar:N0} terdaftar, {p.SkippedSoFar:N0} dilewati" +
                    (string.IsNullOrEmpty(path) ? "" : " — " + path);
                break;
        }
    }
}
