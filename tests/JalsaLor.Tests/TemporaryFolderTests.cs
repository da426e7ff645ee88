namespace JalsaLor.Tests;

/// <summary>Base of tests that work in a temporary folder of their own, deleted afterwards.</summary>
public abstract class TemporaryFolderTests : IDisposable
{
    protected string Folder { get; } = Directory.CreateTempSubdirectory("jalsalor-tests-").FullName;

    public virtual void Dispose()
    {
        Directory.Delete(Folder, true);
        GC.SuppressFinalize(this);
    }
}
