using JalsaLor.Domain.Connections;
using JalsaLor.Domain.Storage;

namespace JalsaLor.Storage.S3;

/// <summary>Creates the S3 storage of a saved connection.</summary>
public interface IS3ObjectStorageFactory
{
    /// <summary>Creates a storage over the connection's endpoint, bucket and prefix. The caller disposes it.</summary>
    IObjectStorage Create(StorageConnection connection, StorageCredentials credentials);
}
