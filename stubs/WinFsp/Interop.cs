// Stand-in for Fsp.Interop.FileInfo and Fsp.Interop.VolumeInfo of the WinFsp .NET binding (winfsp-msil.dll), cut to
// what S3FileSystem reports.
namespace Fsp.Interop;

public readonly record struct FileInfo(FileAttributes FileAttributes, long FileSize, DateTimeOffset? LastWriteTime);

public readonly record struct VolumeInfo(ulong TotalSize, ulong FreeSize, string VolumeLabel);
