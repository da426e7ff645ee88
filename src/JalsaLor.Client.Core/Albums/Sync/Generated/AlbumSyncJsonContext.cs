/*
 * Supplies System.Text.Json metadata for the album sync records, the IReadOnlyList shapes they use
 * and the primitives inside them. It uses one options set that drops null properties when writing
 * and names properties in camelCase. Default is the shared instance, built over a copy of those
 * options, for callers to hand to JsonSerializer. The resolver method maps each supported type to
 * its type info by exact match and returns null for any other type. The static fields cache the
 * JSON property names in pre-encoded form. Warning CS9113 stays disabled for the rest of the file.
 */
#pragma warning disable CS9113
namespace JalsaLor.Client.Core.Albums.Sync;

public sealed partial class AlbumSyncJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// WhenWritingNull leaves null-valued properties out of the output entirely. CamelCase turns a
    /// property such as ScopeId into "scopeId", which is the same text that PropName_scopeId holds.
    /// </summary>
    private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new() { DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, PropertyNamingPolicy = global::System.Text.Json.JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The default <see cref="global::System.Text.Json.JsonSerializerOptions"/> and rules for this context.
    /// </summary>
    public static global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext Default { get; } = new global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));

    /// <summary>
    /// Each name is encoded once, when the type initializes, so it need not be escaped again on
    /// every write. The text has to stay equal to the camelCase form of the matching property, as
    /// "id" is for Id.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_id = global::System.Text.Json.JsonEncodedText.Encode("id");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_name = global::System.Text.Json.JsonEncodedText.Encode("name");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_keys = global::System.Text.Json.JsonEncodedText.Encode("keys");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_delete = global::System.Text.Json.JsonEncodedText.Encode("delete");

    /// <summary>
    /// "key" and the earlier "keys" are separate entries, so changing one leaves the other as is.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_key = global::System.Text.Json.JsonEncodedText.Encode("key");

    /// <summary>
    /// "scopeId" and the later "storageScopeId" are separate names and are not interchangeable.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_scopeId = global::System.Text.Json.JsonEncodedText.Encode("scopeId");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_albumCreatedAt = global::System.Text.Json.JsonEncodedText.Encode("albumCreatedAt");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_version = global::System.Text.Json.JsonEncodedText.Encode("version");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_members = global::System.Text.Json.JsonEncodedText.Encode("members");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_revision = global::System.Text.Json.JsonEncodedText.Encode("revision");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_sending = global::System.Text.Json.JsonEncodedText.Encode("sending");

    /// <summary>
    /// "createdAt", "albumCreatedAt" and "createdAtUtc" are three distinct names, and each must
    /// match its own property exactly.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_createdAt = global::System.Text.Json.JsonEncodedText.Encode("createdAt");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_items = global::System.Text.Json.JsonEncodedText.Encode("items");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_storageScopeId = global::System.Text.Json.JsonEncodedText.Encode("storageScopeId");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_connectionId = global::System.Text.Json.JsonEncodedText.Encode("connectionId");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_size = global::System.Text.Json.JsonEncodedText.Encode("size");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_lastModified = global::System.Text.Json.JsonEncodedText.Encode("lastModified");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_eTag = global::System.Text.Json.JsonEncodedText.Encode("eTag");

    /// <summary>
    /// Holds the name "bytes". Whatever byte[] member sits behind it is written as a Base64 string,
    /// the System.Text.Json default for byte arrays.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_bytes = global::System.Text.Json.JsonEncodedText.Encode("bytes");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_schemaVersion = global::System.Text.Json.JsonEncodedText.Encode("schemaVersion");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_deviceId = global::System.Text.Json.JsonEncodedText.Encode("deviceId");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_sequence = global::System.Text.Json.JsonEncodedText.Encode("sequence");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_albumId = global::System.Text.Json.JsonEncodedText.Encode("albumId");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_createdAtUtc = global::System.Text.Json.JsonEncodedText.Encode("createdAtUtc");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_parents = global::System.Text.Json.JsonEncodedText.Encode("parents");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_operations = global::System.Text.Json.JsonEncodedText.Encode("operations");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_kind = global::System.Text.Json.JsonEncodedText.Encode("kind");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_desiredAlbum = global::System.Text.Json.JsonEncodedText.Encode("desiredAlbum");

    /// <summary>
    /// "events" is separate from "operations" and "items" above, even though all three name
    /// collections.
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_events = global::System.Text.Json.JsonEncodedText.Encode("events");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_localConnectionId = global::System.Text.Json.JsonEncodedText.Encode("localConnectionId");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_localRevision = global::System.Text.Json.JsonEncodedText.Encode("localRevision");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_conflictingNames = global::System.Text.Json.JsonEncodedText.Encode("conflictingNames");

    private static readonly global::System.Text.Json.JsonEncodedText PropName_cloudTracking = global::System.Text.Json.JsonEncodedText.Encode("cloudTracking");

    /// <summary>
    /// "pendingCloudDeletion" is the last cached name, following "cloudTracking".
    /// </summary>
    private static readonly global::System.Text.Json.JsonEncodedText PropName_pendingCloudDeletion = global::System.Text.Json.JsonEncodedText.Encode("pendingCloudDeletion");

    /// <summary>
    /// Implemented explicitly, so it is reached only through the IJsonTypeInfoResolver interface.
    /// Matching uses exact Type equality, so a subclass, a concrete List&lt;T&gt; or any unlisted
    /// type falls through to null. No type can match two branches, so the order of the checks does
    /// not change the result.
    /// </summary>
    global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
    {
        if (type == typeof(bool))
        {
            return Create_Boolean(options);
        }

        // With these options, System.Text.Json writes byte[] as a Base64 string rather than as a
        // number array.
        if (type == typeof(byte[]))
        {
            return Create_ByteArray(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumEdit))
        {
            return Create_CloudAlbumEdit(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey))
        {
            return Create_CloudAlbumMemberKey(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking))
        {
            return Create_CloudAlbumTracking(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.MediaAlbum))
        {
            return Create_MediaAlbum(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.MediaReference))
        {
            return Create_MediaReference(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent))
        {
            return Create_AlbumSyncEncodedEvent(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEnvelope))
        {
            return Create_AlbumSyncEnvelope(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem))
        {
            return Create_AlbumSyncItem(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation))
        {
            return Create_AlbumSyncOperation(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind))
        {
            return Create_AlbumSyncOperationKind(options);
        }

        if (type == typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction))
        {
            return Create_AlbumSyncTransaction(options);
        }

        // Only IReadOnlyList<T> forms are listed. A property declared as an array or as List<T> of
        // the same element type gets no metadata here.
        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>))
        {
            return Create_IReadOnlyListCloudAlbumMemberKey(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.MediaReference>))
        {
            return Create_IReadOnlyListMediaReference(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>))
        {
            return Create_IReadOnlyListAlbumSyncEncodedEvent(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>))
        {
            return Create_IReadOnlyListAlbumSyncItem(options);
        }

        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>))
        {
            return Create_IReadOnlyListAlbumSyncOperation(options);
        }

        // Unlike the other list entries, this one covers lists of string.
        if (type == typeof(global::System.Collections.Generic.IReadOnlyList<string>))
        {
            return Create_IReadOnlyListString(options);
        }

        if (type == typeof(global::System.DateTimeOffset))
        {
            return Create_DateTimeOffset(options);
        }

        // DateTimeOffset? is a different Type from DateTimeOffset, so it needs its own entry, and
        // the same holds for Guid? below.
        if (type == typeof(global::System.DateTimeOffset?))
        {
            return Create_NullableDateTimeOffset(options);
        }

        if (type == typeof(global::System.Guid))
        {
            return Create_Guid(options);
        }

        if (type == typeof(global::System.Guid?))
        {
            return Create_NullableGuid(options);
        }

        // int and long are matched separately, so a long property never resolves through the Int32
        // entry.
        if (type == typeof(int))
        {
            return Create_Int32(options);
        }

        if (type == typeof(long))
        {
            return Create_Int64(options);
        }

        if (type == typeof(string))
        {
            return Create_String(options);
        }

        // Returning null signals that this context has no metadata for the requested type.
        return null;
    }
}
