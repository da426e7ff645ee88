// Stand-in for Fsp.FileSystemBase of the WinFsp .NET binding (winfsp-msil.dll, installed with WinFsp on Windows and
// served by no package registry): only the operations S3FileSystem implements, in small signatures of the project's
// own. As in the real binding, an exception thrown by an operation reaches Windows as a failure status.
using Fsp.Interop;
using FileInfo = Fsp.Interop.FileInfo;

namespace Fsp;

public abstract class FileSystemBase
{
    public const int STATUS_SUCCESS = 0;
    public const int STATUS_END_OF_FILE = unchecked((int)0xC0000011);
    public const int STATUS_ACCESS_DENIED = unchecked((int)0xC0000022);
    public const int STATUS_OBJECT_NAME_INVALID = unchecked((int)0xC0000033);
    public const int STATUS_OBJECT_NAME_NOT_FOUND = unchecked((int)0xC0000034);
    public const int STATUS_OBJECT_NAME_COLLISION = unchecked((int)0xC0000035);
    public const int STATUS_OBJECT_PATH_NOT_FOUND = unchecked((int)0xC000003A);
    public const int STATUS_DIRECTORY_NOT_EMPTY = unchecked((int)0xC0000101);

    /// <summary>Cleanup flag: the file was marked for deletion and its last handle is closing.</summary>
    public const uint CleanupDelete = 0x01;

    public abstract int GetVolumeInfo(out VolumeInfo volumeInfo);

    public abstract int Create(string fileName, bool isDirectory, out object? fileNode, out FileInfo fileInfo);

    public abstract int Open(string fileName, out object? fileNode, out FileInfo fileInfo);

    /// <summary>Truncates an opened file (opened with overwrite or supersede).</summary>
    public abstract int Overwrite(object fileNode, out FileInfo fileInfo);

    public abstract int Read(object fileNode, byte[] buffer, long offset, out int bytesTransferred);

    public abstract int Write(object fileNode, byte[] buffer, long offset, out int bytesTransferred, out FileInfo fileInfo);

    public abstract int ReadDirectory(object fileNode, out IReadOnlyList<(string FileName, FileInfo FileInfo)> entries);

    public abstract int Rename(object fileNode, string fileName, string newFileName, bool replaceIfExists);

    public abstract int CanDelete(object fileNode, string fileName);

    public abstract void Cleanup(object fileNode, string fileName, uint flags);

    public abstract void Close(object fileNode);
}
