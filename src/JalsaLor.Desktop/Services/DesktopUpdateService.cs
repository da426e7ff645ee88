/*
 * Wraps a Velopack update manager bound to a fixed feed to check for, download and apply updates.
 * CheckAsync must run first: it stores the offered release in _candidate, which DownloadAsync
 * needs. ScheduleInstallAndRestart also needs the downloaded flag to be set. Nothing is checked
 * unless the app runs from an installation whose app id matches PackageId.
 */
using System.Diagnostics;
using System.IO;
using Velopack;

namespace JalsaLor.Desktop.Services;

public sealed class DesktopUpdateService : IDesktopUpdateService
{
    public const string PackageId = "JalmeTor.JalsaLor";
    public const string FeedUrl = "https://home.jalmetor.example/downloads/jalsalor/windows";
    public const string InstallerUrl = FeedUrl + "/JalsaLor-Setup.exe";
    private readonly UpdateManager _manager = new(FeedUrl);
    private UpdateInfo? _candidate;
    private bool _downloaded;

    public bool IsManagedInstallation => _manager.IsInstalled && string.Equals(_manager.AppId, PackageId, StringComparison.OrdinalIgnoreCase);

    public async Task<DesktopUpdateRelease?> CheckAsync(CancellationToken cancellationToken)
    {
        if (!IsManagedInstallation) return null;
        var update = await _manager.CheckForUpdatesAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        if (update == null)
        {
            _candidate = null; _downloaded = false; return null;
        }
        var asset = update.TargetFullRelease;
        // A file name with a directory part, or one without the PackageId prefix and the
        // -full.nupkg suffix, is rejected before it can become the candidate.
        if (Path.GetFileName(asset.FileName) != asset.FileName
            || !asset.FileName.StartsWith(PackageId + "-", StringComparison.OrdinalIgnoreCase)
            || !asset.FileName.EndsWith("-full.nupkg", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Сервер предложил неподходящий пакет JalsaLor.");
        _candidate = update;
        // A release that was already fetched and is waiting for a restart counts as downloaded, so
        // it can be installed without a new download.
        _downloaded = _manager.UpdatePendingRestart?.Version == asset.Version;
        var notes = asset.NotesMarkdown ?? string.Empty;
        // Release notes are cut to at most 6000 characters.
        return new DesktopUpdateRelease(asset.Version.ToString(), notes.Length > 6000 ? notes[..6000] : notes, asset.Size, _downloaded);
    }

    public async Task DownloadAsync(IProgress<int> progress, CancellationToken cancellationToken)
    {
        var update = _candidate ?? throw new InvalidOperationException("Сначала проверьте обновления.");
        // Cleared first, so a failed or cancelled download leaves installing blocked.
        _downloaded = false;
        await _manager.DownloadUpdatesAsync(update, value => progress.Report(value), cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        _downloaded = true;
    }

    public void ScheduleInstallAndRestart()
    {
        if (!_downloaded || _candidate == null) throw new InvalidOperationException("Обновление ещё не готово.");
        // Velopack waits for this process to exit, applies the release with its UI shown, then
        // restarts the app.
        _manager.WaitExitThenApplyUpdates(_candidate.TargetFullRelease, silent: false, restart: true);
    }

    public void OpenInstallerDownload()
        => Process.Start(new ProcessStartInfo(InstallerUrl) { UseShellExecute = true });
}
