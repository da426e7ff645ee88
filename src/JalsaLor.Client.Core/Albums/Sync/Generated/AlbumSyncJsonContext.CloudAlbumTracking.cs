/*
 * Supplies System.Text.Json metadata and write logic for two records in the album sync namespace.
 * CloudAlbumTrackingPropInit lists the five CloudAlbumTracking properties with getters only.
 * CloudAlbumTrackingCtorParamInit tells the reader that values are passed through constructor
 * parameters in the same order. CloudAlbumTrackingSerializeHandler writes the object directly and
 * leaves out null reference members. For MediaAlbum, a lazily cached property asks the shared
 * Options for its type info, and Create_MediaAlbum builds that info unless a runtime converter
 * takes over.
 */
namespace JalsaLor.Client.Core.Albums.Sync
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Globalization;
    using global::System.Reflection;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Source-generated JSON serializer context. Eliminates reflection-based
    /// serialization for CloudAlbumTracking and related types.
    /// </summary>
    public sealed partial class AlbumSyncJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        // --- CloudAlbumTracking properties ---
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] CloudAlbumTrackingPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must match the five entries filled below and the five constructor
            // parameters in CloudAlbumTrackingCtorParamInit, or the property and parameter
            // metadata would fall out of step.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                // Each property's Setter throws because every member is init-only; values reach a
                // new instance through the constructor parameter metadata instead, so this setter
                // is not the route for reading JSON.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking),
                Converter = null,
                Getter = static (obj) => ((global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking)obj).ScopeId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ScopeId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking).GetProperty("ScopeId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };
            // CreatePropertyInfo binds the values above to the given options, so any naming policy
            // or converter configured there applies to this property.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            // ScopeId is declared non-nullable for both reading and writing, so options that
            // honour nullable annotations can reject a null here rather than pass it on.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            // Version is an Int64 value type, so no nullability flags are set after its property
            // info is created.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking),
                Converter = null,
                Getter = static (obj) => ((global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking)obj).Version,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int64), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Unlike the string and list members, no IsGetNullable or IsSetNullable flags follow,
            // because a value type cannot hold null.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking),
                Converter = null,
                Getter = static (obj) => ((global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Name gets the same non-nullable flags as ScopeId.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            // Members is typed as IReadOnlyList of CloudAlbumMemberKey; its element metadata is
            // resolved through the options rather than here.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking),
                Converter = null,
                Getter = static (obj) => ((global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking)obj).Members,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Members",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking).GetProperty("Members", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>), global::System.Array.Empty<global::System.Type>(), null)
            };
            // Members is marked non-nullable, so an absent list is expected to be empty rather
            // than null.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            // Sending holds a CloudAlbumEdit and is the one reference member left without
            // non-nullable flags, matching its nullable constructor parameter at position 4.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumEdit>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking),
                Converter = null,
                Getter = static (obj) => ((global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking)obj).Sending,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sending",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking).GetProperty("Sending", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumEdit), global::System.Array.Empty<global::System.Type>(), null)
            };
            // The returned array order defines the property order in the metadata, which lines up
            // with the positions 0 to 4 in the constructor parameter list.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            // The caller takes ownership of this fresh array; each call builds new property infos
            // for the options passed in.
            return properties;
        }

        // --- CloudAlbumTracking serializer ---
        private void CloudAlbumTrackingSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking? value)
        {
            // A null tracking object is written as a JSON null literal, not as an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Members are written in declaration order. For example, ScopeId "s", Version 3, Name
            // null, an empty Members list and Sending null produce the ScopeId, Version and
            // Members entries; Name and Sending are omitted.
            writer.WriteStartObject();

            // Each reference member is read once into a local so the null check and the write use
            // the same value.
            var x0 = value.ScopeId;
            // A null ScopeId is skipped entirely instead of written as null, even though the
            // metadata declares it non-nullable.
            if (x0 is not null) writer.WriteString(PropName_scopeId, x0);
            // Version is always written because a long cannot be null; a value of 0 still appears.
            writer.WriteNumber(PropName_version, value.Version);
            var x2 = value.Name;
            if (x2 is not null) writer.WriteString(PropName_name, x2);
            var x3 = value.Members;
            // The property name is written only when the list exists, so a null list leaves no
            // dangling name in the output.
            if (x3 is not null)
            {
                writer.WritePropertyName(PropName_members);
                // The list is handed to a separate handler that writes the array body after the
                // property name.
                IReadOnlyListCloudAlbumMemberKeySerializeHandler(writer, x3);
            }
            var x4 = value.Sending;
            // A null Sending omits the entry, which a reader later maps back to the parameter
            // default of null.
            if (x4 is not null)
            {
                writer.WritePropertyName(PropName_sending);
                // The edit object is written by its own handler directly after its property name.
                CloudAlbumEditSerializeHandler(writer, x4);
            }

            // Closes the object opened above; every path that reaches here writes a balanced start
            // and end.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Parameter names match the property names so JSON entries can be bound to constructor
        /// arguments by position.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] CloudAlbumTrackingCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // ScopeId has no default and is not nullable, so it is treated as required input
                // for construction.
                Name = "ScopeId",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Version also has no default; as an Int64 it cannot receive null.
                Name = "Version",
                ParameterType = typeof(global::System.Int64),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Name follows the same required, non-nullable rule as ScopeId.
                Name = "Name",
                ParameterType = typeof(global::System.String),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Members is required and non-nullable like the two strings.
                Name = "Members",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumMemberKey>),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Sending alone has a default value of null and is nullable, so JSON without this
                // entry still constructs a tracking object.
                Name = "Sending",
                ParameterType = typeof(global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumEdit),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };
        /// <summary>
        /// Metadata for type <see cref="global::JalsaLor.Domain.MediaAlbum"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Domain.MediaAlbum> MediaAlbum
        {
            // The type info is fetched from Options on first access and cached in the field; later
            // reads return the cached instance without another lookup.
            get => _MediaAlbum ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Domain.MediaAlbum>)Options.GetTypeInfo(typeof(global::JalsaLor.Domain.MediaAlbum));
        }

        /// <summary>
        /// Builds the MediaAlbum metadata for a given options instance, or returns converter-based
        /// info when one applies.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Domain.MediaAlbum> Create_MediaAlbum(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options supply a custom converter for MediaAlbum at runtime, the returned
            // info is used as is and the object metadata below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::JalsaLor.Domain.MediaAlbum>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Domain.MediaAlbum> jsonTypeInfo))
            {
                // The object is created through a parameterized constructor, so no parameterless
                // creator is given.
                var properties = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::JalsaLor.Domain.MediaAlbum>
                {
                    // ObjectWithParameterizedConstructorCreator passes args 0 to 3 to the
                    // four-argument constructor. It then assigns args 4 to 9 to the init-only
                    // members StorageScopeId, LocalConnectionId, LocalRevision, ConflictingNames,
                    // CloudTracking and PendingCloudDeletion, so the argument array must be
                    // ordered to match.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::JalsaLor.Domain.MediaAlbum((global::System.Guid)args[0], (global::System.String)args[1], (global::System.DateTimeOffset)args[2], (global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Domain.MediaReference>)args[3]) { StorageScopeId = (global::System.String)args[4], LocalConnectionId = (global::System.Guid?)args[5], LocalRevision = (global::System.Int64)args[6], ConflictingNames = (global::System.Collections.Generic.IReadOnlyList<global::System.String>?)args[7], CloudTracking = (global::JalsaLor.Client.Core.Albums.Sync.CloudAlbumTracking?)args[8], PendingCloudDeletion = (global::System.Boolean)args[9] },
                    PropertyMetadataInitializer = _ => MediaAlbumPropInit(options),
                    ConstructorParameterMetadataInitializer = MediaAlbumCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::JalsaLor.Domain.MediaAlbum).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[]{typeof(global::System.Guid), typeof(global::System.String), typeof(global::System.DateTimeOffset), typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Domain.MediaReference>)}, null),
                    SerializeHandler = MediaAlbumSerializeHandler
                };

                // CreateObjectInfo ties the creator, property initializer, constructor parameter
                // initializer and serialize handler to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, properties);
                // No type-level number handling is set, so the behaviour configured on the options
                // applies.
                jsonTypeInfo.NumberHandling = null;
            }
            // Both the converter-based info and the newly built info are tagged with this context
            // as the resolver that produced them.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
