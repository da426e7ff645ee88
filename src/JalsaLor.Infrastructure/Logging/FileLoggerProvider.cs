/*
 * Writes the messages from every logger this provider creates into a shared text file, one file
 * per local calendar day. Loggers hold only their category and hand complete, formatted entries to
 * the provider. The provider appends each entry under a single lock, so that entries from
 * concurrent loggers do not interleave inside this process.
 */
using Microsoft.Extensions.Logging;

namespace JalsaLor.Infrastructure.Logging;

/// <summary>Appends the program's log messages to one file per day in the log folder.</summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _directory;
    private readonly Lock _gate = new();

    public FileLoggerProvider(string logDirectory)
    {
        _directory = Path.GetFullPath(logDirectory);
        Directory.CreateDirectory(_directory);
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>
    /// Nothing is held open between writes, because each append opens and closes the file. That
    /// leaves nothing to release here.
    /// </summary>
    public void Dispose()
    {
    }

    private void Write(string entry)
    {
        try
        {
            lock (_gate)
            {
                // The file name is rebuilt from the local date on every write, so the first entry
                // written after midnight starts the next day's file.
                File.AppendAllText(Path.Combine(_directory, $"jalsalor-{DateTime.Now:yyyy-MM-dd}.log"), entry);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Logging must never create a new failure.
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// Every level except None passes here. The minimum levels set in the logging configuration
        /// are what actually filter entries.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // Each entry is one line holding the ISO 8601 round-trip time with offset, the level,
            // the category, the event id and the message. When there is an exception, its ToString
            // text follows on further lines.
            provider.Write($"{DateTimeOffset.Now:O} [{logLevel}] {category}[{eventId.Id}] {formatter(state, exception)}{Environment.NewLine}" +
                (exception is null ? string.Empty : exception + Environment.NewLine));
        }
    }
}
