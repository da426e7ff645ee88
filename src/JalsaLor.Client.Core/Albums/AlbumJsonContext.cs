using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace JalsaLor.Client.Core.Albums
{
    [JsonSerializable(typeof(List<MediaAlbum>))]
    public sealed partial class AlbumJsonContext : JsonSerializerContext
    {
    }
}
