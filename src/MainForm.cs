namespace Bpdf;

/// <summary>
/// Hauptfenster: zeigt Version und Update-Status und bietet den Neustart mit dem Update an.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly UpdateService _updates;
    private readonly Label _status = new() { Dock = DockStyle.Top, Height = 40 };
    private readonly Button _restart = new() { Dock = DockStyle.Top, Text = "Neu starten", Enabled = false };

    public MainForm(UpdateService updates)
    {
        _updates = updates;
        Text = $"bPDF {updates.CurrentVersion}";
        Controls.Add(_restart);
        Controls.Add(_status);
        _restart.Click += (_, _) => _updates.ApplyAndRestart();
        Load += OnLoad;
    }

    private async void OnLoad(object? sender, EventArgs e)
    {
        _status.Text = "Suche nach Updates …";
        // Velopack reports progress from a worker thread; Progress<int> posts it to the UI thread.
        var progress = new Progress<int>(percent => _status.Text = $"Lade Update: {percent} %");
        var result = await _updates.CheckAndDownloadAsync(((IProgress<int>)progress).Report);
        _status.Text = result.Outcome switch
        {
            UpdateOutcome.NotInstalled => $"Nicht installiert (Version {result.Version})",
            UpdateOutcome.Current => $"Aktuell (Version {result.Version})",
            UpdateOutcome.Ready => $"Update {result.Version} bereit: zum Anwenden neu starten",
            _ => $"Update-Prüfung fehlgeschlagen (Version {result.Version})",
        };
        _restart.Enabled = result.Outcome == UpdateOutcome.Ready;
    }
}
