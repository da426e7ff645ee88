/*
 * Derives from IOException, so handlers that catch IOException also catch rejected album changes.
 */
namespace JalsaLor.Domain.Cloud;

public sealed class CloudAlbumChangeRejectedException(string message)
    : IOException(message);
