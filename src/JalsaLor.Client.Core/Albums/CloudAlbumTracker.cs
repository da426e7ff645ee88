/*
 * Describes the tracked state of one cloud album: a scope ID, a version number, a name, its member
 * keys, and an optional pending edit that defaults to null.
 */
using System.Security.Cryptography;

namespace JalsaLor.Client.Core.Albums;

public sealed record CloudAlbumTracking(
    string ScopeId,
    long Version,
    string Name,
    IReadOnlyList<CloudAlbumMemberKey> Members,
    CloudAlbumEdit? Sending = null);
