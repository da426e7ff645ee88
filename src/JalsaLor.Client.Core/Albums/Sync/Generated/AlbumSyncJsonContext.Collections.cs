namespace JalsaLor.Client.Core.Albums.Sync
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class AlbumSyncJsonContext : JsonSerializerContext
#nullable disable annotations // Marking the type as implementing IJsonTypeInfoResolver in a generated source emits warning CS8633.
        , IJsonTypeInfoResolver
#nullable enable annotations
    {
        /// <summary>
        /// Writes an AlbumSyncTransaction as a JSON object without going through a converter.
        /// Properties always come out in this order: id, revision, scopeId, albumId, desiredAlbum,
        /// events. A null transaction becomes a JSON null literal, not an empty object.
        /// </summary>
        private void AlbumSyncTransactionSerializeHandler(Utf8JsonWriter writer, global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction? value)
        {
            // Using "is null" skips any equality operator the type may define, so only a real null
            // reference takes this branch.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Guid values are written as JSON strings in the hyphenated 36-character form, not as
            // numbers.
            writer.WriteString(PropName_id, value.Id);
            // Revision is a long and is written as a bare JSON number. Readers that parse numbers
            // as doubles lose exact values above 2^53.
            writer.WriteNumber(PropName_revision, value.Revision);

            {
                // Copied into a local so the property getter runs once, and the null check and the
                // write see the same value.
                string? __value_ScopeId = value.ScopeId;
                // A null ScopeId leaves the "scopeId" property out entirely instead of writing
                // "scopeId": null. A reader sees it as absent, not as null.
                if (__value_ScopeId != null)
                {
                    writer.WriteString(PropName_scopeId, __value_ScopeId);
                }
            }

            writer.WriteString(PropName_albumId, value.AlbumId);

            {
                // DesiredAlbum follows the same rule as ScopeId: when it is null, neither the
                // property name nor a value is written.
                global::JalsaLor.Client.Core.Albums.Sync.MediaAlbum? __value_DesiredAlbum = value.DesiredAlbum;
                if (__value_DesiredAlbum != null)
                {
                    // The property name must be written before the nested handler runs, because
                    // MediaAlbumSerializeHandler writes only a value.
                    writer.WritePropertyName(PropName_desiredAlbum);
                    MediaAlbumSerializeHandler(writer, __value_DesiredAlbum);
                }
            }

            {
                // A null Events list is left out here, so the list handler's own null branch is
                // never reached from this caller. An empty list still produces "events": [].
                global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>? __value_Events = value.Events;
                if (__value_Events != null)
                {
                    writer.WritePropertyName(PropName_events);
                    IReadOnlyListAlbumSyncEncodedEventSerializeHandler(writer, __value_Events);
                }
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Binds JSON properties to AlbumSyncTransaction's constructor parameters. Each Position
        /// must equal the parameter's index in that constructor, and each Name is matched against
        /// the property names. If the constructor's parameters are reordered, renamed or retyped,
        /// this table must be regenerated or binding breaks. HasDefaultValue is false for all six
        /// parameters.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AlbumSyncTransactionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Revision",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ScopeId",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AlbumId",
                ParameterType = typeof(global::System.Guid),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "DesiredAlbum",
                ParameterType = typeof(global::JalsaLor.Client.Core.Albums.Sync.MediaAlbum),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Events",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>> IReadOnlyListCloudAlbumMemberKey
        {
            get
            {
                // The metadata is cached in the field after the first call. Resolution goes
                // through Options, so a converter registered there replaces this context's
                // generated metadata. Two threads making the first call at the same time may each
                // resolve the metadata, and the field keeps whichever store lands last.
                return _IReadOnlyListCloudAlbumMemberKey ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>));
            }
        }

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>> Create_IReadOnlyListCloudAlbumMemberKey(JsonSerializerOptions options)
        {
            // A converter in options.Converters that accepts the list type takes priority. When
            // one is found, the generated SerializeHandler below is never attached.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListCloudAlbumMemberKeySerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>, global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>(options, collectionInfo);
                // A null NumberHandling means the setting comes from the serializer options
                // instead of being fixed here.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both paths, so metadata built from a runtime converter is also attributed to
            // this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the list as a JSON array in enumeration order. A null list becomes null, and an
        /// empty list becomes []. Each element goes through the element type's own handler, so how
        /// null elements are written depends on that handler.
        /// </summary>
        private void IReadOnlyListCloudAlbumMemberKeySerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey item in value)
            {
                CloudAlbumMemberKeySerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.MediaReference>> IReadOnlyListMediaReference
        {
            get
            {
                return _IReadOnlyListMediaReference ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.MediaReference>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.MediaReference>));
            }
        }

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.MediaReference>> Create_IReadOnlyListMediaReference(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.MediaReference>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.MediaReference>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.MediaReference>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListMediaReferenceSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.MediaReference>, global::JalsaLor.Client.Core.Albums.Sync.MediaReference>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Same shape as the other list handlers: null becomes null, empty becomes [], and elements
        /// are written in order through MediaReferenceSerializeHandler.
        /// </summary>
        private void IReadOnlyListMediaReferenceSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.MediaReference>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::JalsaLor.Client.Core.Albums.Sync.MediaReference item in value)
            {
                MediaReferenceSerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>> IReadOnlyListAlbumSyncEncodedEvent
        {
            get
            {
                return _IReadOnlyListAlbumSyncEncodedEvent ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>));
            }
        }

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>> Create_IReadOnlyListAlbumSyncEncodedEvent(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListAlbumSyncEncodedEventSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>, global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The events array written for a transaction goes through here. Element order in the
        /// output is the list's enumeration order.
        /// </summary>
        private void IReadOnlyListAlbumSyncEncodedEventSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent item in value)
            {
                AlbumSyncEncodedEventSerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>> IReadOnlyListAlbumSyncItem
        {
            get
            {
                return _IReadOnlyListAlbumSyncItem ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>));
            }
        }

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>> Create_IReadOnlyListAlbumSyncItem(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListAlbumSyncItemSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>, global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Null becomes null, empty becomes [], and each element is written by
        /// AlbumSyncItemSerializeHandler in list order.
        /// </summary>
        private void IReadOnlyListAlbumSyncItemSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem item in value)
            {
                AlbumSyncItemSerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>> IReadOnlyListAlbumSyncOperation
        {
            get
            {
                return _IReadOnlyListAlbumSyncOperation ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>));
            }
        }

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>> Create_IReadOnlyListAlbumSyncOperation(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListAlbumSyncOperationSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>, global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Null becomes null, empty becomes [], and each element is written by
        /// AlbumSyncOperationSerializeHandler in list order.
        /// </summary>
        private void IReadOnlyListAlbumSyncOperationSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation item in value)
            {
                AlbumSyncOperationSerializeHandler(writer, item);
            }

            writer.WriteEndArray();
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> IReadOnlyListString
        {
            get
            {
                return _IReadOnlyListString ??= (JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<string>));
            }
        }

        private JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> Create_IReadOnlyListString(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<string>>(options, out JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<string>> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListStringSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<string>, string>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Strings are written inline with no per-element handler, so a custom string converter in
        /// the options does not affect elements written on this path.
        /// </summary>
        private void IReadOnlyListStringSerializeHandler(Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<string>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();

            foreach (string item in value)
            {
                // A null element is written as a JSON null literal inside the array, so the array
                // length always matches the list's count.
                writer.WriteStringValue(item);
            }

            writer.WriteEndArray();
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get
            {
                return _DateTimeOffset ??= (JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));
            }
        }

        private JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                // The built-in converter writes DateTimeOffset as an ISO 8601 string that includes
                // the offset.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, JsonMetadataServices.DateTimeOffsetConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<global::System.DateTimeOffset?> NullableDateTimeOffset
        {
            get
            {
                return _NullableDateTimeOffset ??= (JsonTypeInfo<global::System.DateTimeOffset?>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset?));
            }
        }

        private JsonTypeInfo<global::System.DateTimeOffset?> Create_NullableDateTimeOffset(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset?>(options, out JsonTypeInfo<global::System.DateTimeOffset?> jsonTypeInfo))
            {
                // The nullable converter is built over the converter the options resolve for
                // DateTimeOffset. A null value becomes JSON null, and anything else goes through
                // that underlying converter.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<global::System.Guid> Guid
        {
            get
            {
                return _Guid ??= (JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid));
            }
        }

        private JsonTypeInfo<global::System.Guid> Create_Guid(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid>(options, out JsonTypeInfo<global::System.Guid> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, JsonMetadataServices.GuidConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<global::System.Guid?> NullableGuid
        {
            get
            {
                return _NullableGuid ??= (JsonTypeInfo<global::System.Guid?>)Options.GetTypeInfo(typeof(global::System.Guid?));
            }
        }

        private JsonTypeInfo<global::System.Guid?> Create_NullableGuid(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid?>(options, out JsonTypeInfo<global::System.Guid?> jsonTypeInfo))
            {
                // Same pattern as the nullable DateTimeOffset: null maps to JSON null, and other
                // values are handed to the Guid converter from the options.
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.Guid>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Guid?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<int> Int32
        {
            get
            {
                return _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
            }
        }

        private JsonTypeInfo<int> Create_Int32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<int>(options, JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<long> Int64
        {
            get
            {
                return _Int64 ??= (JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
            }
        }

        private JsonTypeInfo<long> Create_Int64(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<long>(options, JsonMetadataServices.Int64Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <remarks>
        /// <para>The resolver will only return a valid value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />.</para>
        /// <para>If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        public JsonTypeInfo<string> String
        {
            get
            {
                return _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
            }
        }

        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// The default serializer options attached to this context instance.
        /// </summary>
        protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;
        /// <summary>
        /// Creates a context instance bound to the default options.
        /// </summary>
        public AlbumSyncJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Creates a context instance bound to the given options.
        /// </summary>
        /// <param name="options">The input <see cref="JsonSerializerOptions"/> that will be bound to this context.</param>
        public AlbumSyncJsonContext(JsonSerializerOptions options) : base(options)
        {
        }

        /// <summary>
        /// Returns true only when the options hold a converter for this exact type. In that case
        /// the metadata wraps that converter as an opaque value and the generated member or
        /// collection metadata is skipped. On false the out value is null, and callers must build
        /// their own metadata before using it.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(Type type, JsonSerializerOptions options)
        {
            // Converters are scanned in registration order and the first one whose CanConvert
            // accepts the type wins. Reordering options.Converters can therefore change which
            // converter applies. Null entries are skipped rather than throwing.
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    // CanConvert was just checked, so the check inside ExpandConverter is turned
                    // off to avoid calling it twice.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Turns a converter factory into the concrete converter for the type. A converter that is
        /// not a factory is returned unchanged. When validateCanConvert is true, a converter that
        /// rejects the type throws InvalidOperationException.
        /// </summary>
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                // The null-forgiving operator only quiets the compiler. The result is still
                // checked on the next line.
                converter = factory.CreateConverter(type, options)!;
                // A factory must return a concrete converter. A null result, or a result that is
                // itself another factory, would leave nothing to serialize with, so both are
                // rejected with InvalidOperationException.
                if (converter == null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }
        /// <summary>
        /// Resolves JsonTypeInfo metadata for the given <paramref name="type" /> from the options bound to this context.
        /// </summary>
        /// <remarks>
        /// <para>The resolver will only return a default value if the root context represents <see cref="global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncJsonContext" />. <br />
        /// If resolving a type info metadata defined in a different context, use the source generator instance of that context, or the <see cref="JsonSerializerContext(JsonSerializerOptions?)"/> constructor.</para>
        /// </remarks>
        /// <param name="type">The type to resolve metadata for.</param>
        /// <returns>The metadata for the requested type, or <see langword="null" /> if this context cannot provide metadata for it.</returns>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            // The boolean result is ignored on purpose. For a type that cannot be resolved,
            // typeInfo stays null, and this method returns null instead of throwing as
            // Options.GetTypeInfo would.
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }
    }
}
