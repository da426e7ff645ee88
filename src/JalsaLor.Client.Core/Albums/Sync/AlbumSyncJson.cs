using System.Text.Json;
using System.Text.Json.Serialization;
using JalsaLor.Domain;

namespace JalsaLor.Client.Core.Albums.Sync;

[JsonSerializable(typeof(AlbumSyncEnvelope))]
[JsonSerializable(typeof(AlbumSyncTransaction))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public sealed partial class AlbumSyncJsonContext : JsonSerializerContext;
