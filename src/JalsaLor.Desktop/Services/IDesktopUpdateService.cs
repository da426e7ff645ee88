/*
 * Contract for desktop updates: a check that yields a release or null, a download that reports
 * integer progress, opening the installer download, scheduling install-and-restart, and a flag for
 * a managed installation.
 */
namespace JalsaLor.Desktop.Services;

public interface IDesktopUpdateService
{
    bool IsManagedInstallation { get; }

    Task<DesktopUpdateRelease?> CheckAsync(CancellationToken cancellationToken);

    Task DownloadAsync(IProgress<int>? progress, CancellationToken cancellationToken);

    void OpenInstallerDownload();

    void ScheduleInstallAndRestart();
}
