/*
 * Stands in for the update service in interface previews, driven by the Scenario string.
 * "bootstrap" reports an unmanaged install, "error" makes checks fail, "latest" finds nothing,
 * "ready" offers a release that is already downloaded, and any other value offers one to download.
 * Downloads only report progress in steps of 10 with short delays. Installing always throws, and
 * opening the installer does nothing.
 */
using System.Net.Http;

namespace JalsaLor.Desktop.Services;

internal sealed class DiagnosticDesktopUpdates : IDesktopUpdateService
{
    internal string Scenario { get; set; } = "available";
    public bool IsManagedInstallation => Scenario != "bootstrap";

    public async Task<DesktopUpdateRelease?> CheckAsync(CancellationToken cancellationToken)
    {
        await Task.Delay(100, cancellationToken);
        if (Scenario == "error") throw new HttpRequestException("Diagnostic offline fixture");
        return Scenario == "latest"
            ? null
            : new DesktopUpdateRelease("0.14.8-beta.1",
                "Улучшения интерфейса и стабильности.\nПодключения, альбомы и настройки сохранятся.",
                73_400_320,
                Scenario == "ready");
    }

    public async Task DownloadAsync(IProgress<int> progress, CancellationToken cancellationToken)
    {
        for (var value = 0; value <= 100; value += 10)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress.Report(value);
            await Task.Delay(80, cancellationToken);
        }
    }

    public void ScheduleInstallAndRestart() => throw new InvalidOperationException(
        "Это предпросмотр интерфейса. Обновление устанавливается только в обычном приложении JalsaLor.");

    public void OpenInstallerDownload()
    {
    }
}
