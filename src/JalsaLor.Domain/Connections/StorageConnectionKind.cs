/*
 * Kinds of storage connection: an S3 store or the JalmeTor cloud.
 */
namespace JalsaLor.Domain.Connections;

public enum StorageConnectionKind
{
    S3,
    JalmeTorCloud
}
