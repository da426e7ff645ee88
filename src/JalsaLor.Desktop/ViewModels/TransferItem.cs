/*
 * Tracks one upload or download for display. It keeps the byte count, derives the percent, size
 * and average-speed texts from it, and exposes a token the transfer should observe. Callers report
 * progress and then call Complete or Fail; Dispose releases the token source.
 */
using System.Globalization;
using System.Threading;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Desktop.ViewModels;

public sealed class TransferItem : ObservableObject, IDisposable
{
    private bool _upload;
    private readonly DateTimeOffset _started = DateTimeOffset.UtcNow;
    private readonly CancellationTokenSource _cancellation = new();
    private long _transferred;
    private string _state = "В процессе";

    public TransferItem(string name, bool upload, long total)
    {
        Name = name;
        _upload = upload;
        Total = total;
    }

    public string Name { get; }
    public string Direction => _upload ? "Загрузка в облако" : "Скачивание";
    public long Total { get; }
    public string State
    {
        get => _state;
        // CanCancel depends on State, so its change is raised as well.
        private set { if (SetProperty(ref _state, value)) OnPropertyChanged(nameof(CanCancel)); }
    }
    public bool CanCancel => State == "В процессе";
    public CancellationToken CancellationToken => _cancellation.Token;
    /// <summary>
    /// Example: 5 MB of 20 MB gives 25. A total of zero or less gives 0, and a count past the total
    /// is clamped to 100.
    /// </summary>
    public double Percent => Total <= 0 ? 0 : Math.Clamp(_transferred * 100.0 / Total, 0, 100);
    public string PercentDisplay => string.Format(CultureInfo.CurrentCulture, "{0:0}%", Percent);
    public string ProgressText => string.Format(CultureInfo.CurrentCulture, "{0:0.0} / {1:0.0} МБ", _transferred / 1048576.0, Total / 1048576.0);
    /// <summary>
    /// Average speed since construction. At least one second is assumed, so early reports are not
    /// divided by a tiny time.
    /// </summary>
    public string SpeedText => string.Format(CultureInfo.CurrentCulture, "{0:0.0} МБ/с", _transferred / Math.Max(1, (DateTimeOffset.UtcNow - _started).TotalSeconds) / 1048576.0);

    public void Report(long bytes)
    {
        // Takes an absolute byte count, not an increment.
        _transferred = bytes;
        OnPropertyChanged(nameof(Percent));
        OnPropertyChanged(nameof(PercentDisplay));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(SpeedText));
    }

    public void UpdateProgress(TransferProgress progress) => Report(progress.TransferredBytes);

    public void Complete()
    {
        // Forces the display to 100% even if the last report fell short.
        Report(Total);
        State = "Завершено";
    }

    public void Fail(string message) => State = message;

    /// <summary>
    /// Only signals the token. State stays in progress until Complete or Fail is called.
    /// </summary>
    public void Cancel() => _cancellation.Cancel();

    public void Dispose()
    {
        _cancellation.Dispose();
        GC.SuppressFinalize(this);
    }
}
