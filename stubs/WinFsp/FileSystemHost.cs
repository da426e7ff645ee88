// Stand-in for Fsp.FileSystemHost of the WinFsp .NET binding (winfsp-msil.dll, installed with WinFsp on Windows and
// served by no package registry). It checks and holds mount points as WinFsp would but does not reach Windows: nothing
// is dispatched to the file system; tests call its operations as the driver would.
namespace Fsp;

public class FileSystemHost : IDisposable
{
    private static readonly HashSet<string> MountPoints = new(StringComparer.OrdinalIgnoreCase);
    private readonly FileSystemBase _fileSystem;
    private string? _mountPoint;

    public FileSystemHost(FileSystemBase fileSystem) => _fileSystem = fileSystem;

    /// <summary>Checks that a drive-letter mount point is well formed and free.</summary>
    public int Preflight(string mountPoint)
    {
        if (mountPoint.Length != 2 || !char.IsAsciiLetter(mountPoint[0]) || mountPoint[1] != ':')
            return FileSystemBase.STATUS_OBJECT_NAME_INVALID;
        lock (MountPoints) return MountPoints.Contains(mountPoint) ? FileSystemBase.STATUS_OBJECT_NAME_COLLISION : FileSystemBase.STATUS_SUCCESS;
    }

    public int Mount(string mountPoint, byte[]? securityDescriptor = null, bool synchronized = false, uint debugLog = 0)
    {
        var status = Preflight(mountPoint);
        if (status < 0) return status;
        lock (MountPoints)
            if (!MountPoints.Add(mountPoint)) return FileSystemBase.STATUS_OBJECT_NAME_COLLISION;
        _mountPoint = mountPoint;
        return FileSystemBase.STATUS_SUCCESS;
    }

    public void Unmount() => Dispose();

    public void Dispose()
    {
        if (_mountPoint is null) return;
        lock (MountPoints) MountPoints.Remove(_mountPoint);
        _mountPoint = null;
    }
}
