/*
 * Wraps Velopack's update manager to check a release feed for a newer release, download it, and
 * later apply it by restarting the app. CheckAndDownloadAsync keeps the update it found in
 * _pending. ApplyAndRestart uses that stored update only when Velopack reports nothing already
 * waiting for a restart, so it should follow a check that returned Ready. Copies not running from
 * a Velopack install are never checked.
 */
using Velopack;
using Velopack.Sources;

namespace Bpdf;

/// <summary>
/// Ready covers both a fresh download and an update already waiting for a restart. Failed covers
/// any exception during the check or download.
/// </summary>
internal enum UpdateOutcome
{
    NotInstalled,
    Current,
    Ready,
    Failed,
}

/// <summary>Ergebnis einer Update-Pruefung: Ausgang und die dazu gehoerende Version.</summary>
internal sealed record UpdateResult(UpdateOutcome Outcome, string Version);

/// <summary>
/// Kapselt Velopack fuer Silent-Updates im Hintergrund.
/// </summary>
internal sealed class UpdateService
{
    private const string FeedUrl = "https://updates.example/releases";

    // BPDF_FEED_URL, when set, points the program at another feed.
    private readonly UpdateManager _manager = new(new SimpleWebSource(Environment.GetEnvironmentVariable("BPDF_FEED_URL") ?? FeedUrl));

    /// <summary>
    /// Overwritten by each check that reaches the feed, and null when no newer release exists.
    /// </summary>
    private UpdateInfo? _pending;

    public bool IsInstalled => _manager.IsInstalled;

    public string CurrentVersion => _manager.CurrentVersion?.ToString()
        ?? typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "unbekannt";

    public async Task<UpdateResult> CheckAndDownloadAsync(Action<int>? progress = null)
    {
        if (!_manager.IsInstalled)
        {
            return new UpdateResult(UpdateOutcome.NotInstalled, CurrentVersion);
        }
        try
        {
            // An update that is already downloaded is reported at once, without contacting the
            // feed again.
            if (_manager.UpdatePendingRestart is { } pendingAsset)
            {
                return new UpdateResult(UpdateOutcome.Ready, pendingAsset.Version.ToString());
            }
            _pending = await _manager.CheckForUpdatesAsync();
            if (_pending is null)
            {
                return new UpdateResult(UpdateOutcome.Current, CurrentVersion);
            }
            await _manager.DownloadUpdatesAsync(_pending, progress);
            return new UpdateResult(UpdateOutcome.Ready, _pending.TargetFullRelease.Version.ToString());
        }
        catch
        {
            // Every exception, including network errors, ends here, and the result carries the
            // installed version rather than the target version.
            return new UpdateResult(UpdateOutcome.Failed, CurrentVersion);
        }
    }

    /// <summary>Beendet die App und startet sie mit dem neuen Programm wieder.</summary>
    public void ApplyAndRestart()
    {
        // Prefers the release Velopack already holds for a restart. If there is neither that nor a
        // stored check result, nothing happens.
        if (_manager.UpdatePendingRestart is { } pendingAsset)
        {
            _manager.ApplyUpdatesAndRestart(pendingAsset);
            return;
        }
        if (_pending is not null)
        {
            _manager.ApplyUpdatesAndRestart(_pending.TargetFullRelease);
        }
    }
}
