/*
 * Checks that an error logged through FileLoggerProvider lands in one file of a fresh temp
 * directory. That file must hold the message, the exception and the category.
 */
using JalsaLor.Infrastructure.Logging;
using Microsoft.Extensions.Logging;

namespace JalsaLor.Tests;

public sealed class FileLoggerProviderTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "jalsalor-logs-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_directory, true);

    [Fact]
    public void LoggedErrorReachesTheLogFile()
    {
        // The file is read only after the using block has disposed the provider. The argument 'S'
        // fills {Letter} in the message.
        using (var provider = new FileLoggerProvider(_directory))
        {
            provider.CreateLogger("JalsaLor.Desktop.ViewModels.MainViewModel")
                .LogError(new IOException("Диск недоступен"), "Не удалось подключить диск {Letter}", 'S');
        }

        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(_directory)));
        Assert.Contains("Не удалось подключить диск S", log);
        Assert.Contains("System.IO.IOException: Диск недоступен", log);
        Assert.Contains("[Error] JalsaLor.Desktop.ViewModels.MainViewModel", log);
    }
}
