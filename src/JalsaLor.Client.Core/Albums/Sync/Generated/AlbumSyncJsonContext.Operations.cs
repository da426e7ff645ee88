/*
 * Tells System.Text.Json how to read and write AlbumSyncOperation, its AlbumSyncOperationKind enum
 * and AlbumSyncTransaction, as part of a partial JsonSerializerContext. Each public type-info
 * property asks Options.GetTypeInfo once and keeps the result in a field. The Create_ methods
 * build that metadata: a converter registered on the options at runtime takes precedence, and
 * otherwise object metadata is assembled from constructor, property and serialize-handler
 * callbacks. Reading always goes through the parameterized constructors, because no parameterless
 * creator is given and every property setter throws. Writing an AlbumSyncOperation can use a
 * direct path that emits pre-encoded names and skips null members.
 */
#nullable enable
#pragma warning disable

namespace JalsaLor.Client.Core.Albums.Sync
{
    using System;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public sealed partial class AlbumSyncJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Returns metadata for AlbumSyncOperation. Only the first read asks the options; later
        /// reads reuse the stored value, and the cast turns the non-generic result into the typed
        /// form callers need.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation?> AlbumSyncOperation
        {
            get => _AlbumSyncOperation ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation?>)Options.GetTypeInfo(typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation?> Create_AlbumSyncOperation(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered for AlbumSyncOperation on the options wins over everything in
            // this block. In that case the converter-based metadata is returned, and only the
            // resolver is set on it.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>(options, out JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation?> jsonTypeInfo))
            {
                // The property initializer lambda ignores its argument and reuses the options
                // passed to this method, so property metadata is bound to the same options as the
                // object. The constructor attribute lookup matches the exact parameter types,
                // including the nullable DateTimeOffset.
                JsonObjectInfoValues<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation> objectInfo = new JsonObjectInfoValues<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>
                {
                    // With no parameterless creator, instances come only from the five-argument
                    // constructor. Its args are filled by position as listed in
                    // AlbumSyncOperationCtorParamInit, so index 0 is Kind and index 4 is Keys.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind)args[0], (string?)args[1], (global::System.DateTimeOffset?)args[2], (global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>?)args[3], (global::System.Collections.Generic.IReadOnlyList<string>?)args[4]),
                    PropertyMetadataInitializer = _ => AlbumSyncOperationPropInit(options),
                    ConstructorParameterMetadataInitializer = AlbumSyncOperationCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] {
typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind),
typeof(string),
typeof(global::System.DateTimeOffset?),
typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>),
typeof(global::System.Collections.Generic.IReadOnlyList<string>)}, null),
                    SerializeHandler = AlbumSyncOperationSerializeHandler,
                };

                // CreateObjectInfo combines the callbacks above with the options to form the
                // type's metadata, including the direct SerializeHandler.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation>(options, objectInfo);
                // Null number handling leaves the reading and writing of numbers to whatever the
                // options specify.
                jsonTypeInfo.NumberHandling = null;
            }
            // Set on both branches, including the converter-based one, so the metadata records
            // this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds one property description per AlbumSyncOperation property, in constructor order:
        /// Kind, Name, AlbumCreatedAt, Items, Keys. The serializer pairs properties with
        /// constructor parameters by name. Because of that pairing, a JSON member for Name reaches
        /// the constructor argument instead of the setter, which throws.
        /// </summary>
        private static JsonPropertyInfo[] AlbumSyncOperationPropInit(JsonSerializerOptions options)
        {
            // The array size must equal the number of properties filled below. Five slots hold
            // indices 0 through 4.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];

            JsonPropertyInfoValues<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind> info0 = new JsonPropertyInfoValues<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind>
            {
                // The getter serves writing through metadata. The setter always throws because the
                // property is init-only, so values arrive only as constructor arguments. A null
                // Converter means the enum's converter is resolved from the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation)obj).Kind,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind), [], null),
            };
            // CreatePropertyInfo binds the description to these options. The same call is repeated
            // for each of the other four properties.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Name is a nullable string. A null IgnoreCondition defers to the options' default
            // ignore setting on the metadata path, while the direct handler below omits a null
            // Name in every case.
            JsonPropertyInfoValues<string?> info1 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), [], null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // AlbumCreatedAt is a nullable DateTimeOffset, so both the property type and the
            // reflected lookup type are DateTimeOffset?.
            JsonPropertyInfoValues<global::System.DateTimeOffset?> info2 = new JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation)obj).AlbumCreatedAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AlbumCreatedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation).GetProperty("AlbumCreatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset?), [], null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Items is declared as IReadOnlyList<AlbumSyncItem>. On read, the serializer builds a
            // list instance and passes it as constructor argument 3.
            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>?> info3 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation)obj).Items,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Items",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation).GetProperty("Items", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>), [], null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // Keys is a read-only list of strings. On the direct path it is written by
            // IReadOnlyListStringSerializeHandler.
            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>?> info4 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<string>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation)obj).Keys,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Keys",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation).GetProperty("Keys", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<string>), [], null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            // The array order matches the constructor parameter positions, which keeps the
            // metadata consistent with AlbumSyncOperationCtorParamInit.
            return properties;
        }

        /// <summary>
        /// Writes an AlbumSyncOperation straight to the writer without walking the property
        /// metadata. Kind is always written, and the other four members only when non-null.
        /// Example: Kind set, Name "a" and the rest null gives an object with just the Kind and
        /// Name members.
        /// </summary>
        private void AlbumSyncOperationSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperation? value)
        {
            // A null operation becomes a JSON null, not an empty object, and nothing else is
            // written.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
        
            writer.WriteStartObject();
        
            // Kind is a non-nullable enum, so it has no null check. It goes through the
            // AlbumSyncOperationKind metadata, which honours an enum converter registered on the
            // options.
            writer.WritePropertyName(PropName_kind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Kind, AlbumSyncOperationKind);
        
            {
                // Each member is read once into a local inside its own block. The null check and
                // the write therefore see the same value, and the local name __value can be reused
                // in the next block.
                var __value = value.Name;
                if (__value != null)
                {
                    // WriteString writes the member name and the string value in one call.
                    writer.WriteString(PropName_name, __value);
                }
            }
        
            {
                // For a DateTimeOffset? the null check tests whether a value is present. The whole
                // nullable is then passed with the NullableDateTimeOffset metadata rather than
                // being unwrapped.
                var __value = value.AlbumCreatedAt;
                if (__value != null)
                {
                    writer.WritePropertyName(PropName_albumCreatedAt);
                    global::System.Text.Json.JsonSerializer.Serialize(writer, __value, NullableDateTimeOffset);
                }
            }
        
            {
                // Lists are handed to their own element handlers after the member name is written.
                // A null list omits the member entirely, while an empty list still writes it.
                var __value = value.Items;
                if (__value != null)
                {
                    writer.WritePropertyName(PropName_items);
                    IReadOnlyListAlbumSyncItemSerializeHandler(writer, __value);
                }
            }
        
            {
                var __value = value.Keys;
                if (__value != null)
                {
                    writer.WritePropertyName(PropName_keys);
                    IReadOnlyListStringSerializeHandler(writer, __value);
                }
            }
        
            // Closes the object opened above. The start and end calls must stay paired for the
            // writer to produce valid JSON.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes the five constructor parameters by name, type and position. Each Position must
        /// match the index the creator lambda in Create_AlbumSyncOperation casts from. Kind records
        /// no default, while the other four default to null. An object missing Name,
        /// AlbumCreatedAt, Items or Keys is therefore still constructed, with those left null.
        /// </summary>
        private static JsonParameterInfoValues[] AlbumSyncOperationCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // The name Kind matches the property Kind, which is how a JSON member is bound to
                // this argument instead of the throwing setter.
                Name = "Kind",
                ParameterType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "AlbumCreatedAt",
                ParameterType = typeof(global::System.DateTimeOffset?),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Items",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncItem>),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Keys",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<string>),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
        };

        /// <summary>
        /// Metadata for the enum, cached in the same way as the AlbumSyncOperation property. The
        /// direct writer above uses it for Kind.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind> AlbumSyncOperationKind
        {
            get => _AlbumSyncOperationKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind>)Options.GetTypeInfo(typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind));
        }

        /// <summary>
        /// Builds value metadata for the enum. Unless a converter registered on the options
        /// overrides it, the default enum converter for these options is used, which writes the
        /// underlying number.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind> Create_AlbumSyncOperationKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind>(options, out JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind> jsonTypeInfo))
            {
                // CreateValueInfo is used instead of object metadata because an enum is a single
                // JSON value with no properties.
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind>(options, JsonMetadataServices.GetEnumConverter<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncOperationKind>(options));
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Metadata for AlbumSyncTransaction, fetched from the options on first access and reused
        /// after that.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction?> AlbumSyncTransaction
        {
            get => _AlbumSyncTransaction ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction?>)Options.GetTypeInfo(typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction));
        }

        /// <summary>
        /// Same shape as Create_AlbumSyncOperation, but for a six-argument constructor taking Id,
        /// Revision, ScopeId, AlbumId, DesiredAlbum and Events in that order.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction?> Create_AlbumSyncTransaction(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction>(options, out JsonTypeInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction?> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction> objectInfo = new JsonObjectInfoValues<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction>
                {
                    // Arguments are cast by position, from 0 for Id to 5 for Events. The Guid and
                    // long slots are unboxed, so each must hold a boxed value of exactly that
                    // type.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction((global::System.Guid)args[0], (long)args[1], (string)args[2], (global::System.Guid)args[3], (global::JalsaLor.Client.Core.Albums.MediaAlbum)args[4], (global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>)args[5]),
                    PropertyMetadataInitializer = _ => AlbumSyncTransactionPropInit(options),
                    ConstructorParameterMetadataInitializer = AlbumSyncTransactionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[] {
typeof(global::System.Guid),
typeof(long),
typeof(string),
typeof(global::System.Guid),
typeof(global::JalsaLor.Client.Core.Albums.MediaAlbum),
typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>)}, null),
                    SerializeHandler = AlbumSyncTransactionSerializeHandler,
                };

                // Combines the constructor, property and handler callbacks with the options into
                // object metadata for the transaction.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction>(options, objectInfo);
                // Number handling is left to the options, which also governs how Revision is read.
                jsonTypeInfo.NumberHandling = null;
            }
            // Records this context as the source, whether or not a runtime converter supplied the
            // metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds six property descriptions in the same order as the constructor arguments: Id,
        /// Revision, ScopeId, AlbumId, DesiredAlbum, Events.
        /// </summary>
        private static JsonPropertyInfo[] AlbumSyncTransactionPropInit(JsonSerializerOptions options)
        {
            // The size must equal the six properties filled below.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            // Id is a Guid value type. Its getter feeds the metadata write path, and its setter
            // throws because values come through the constructor.
            JsonPropertyInfoValues<global::System.Guid> info0 = new JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), [], null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            // Revision is a long. With NumberHandling null here, whether it may be read from a
            // quoted string depends only on the options.
            JsonPropertyInfoValues<long> info1 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction)obj).Revision,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Revision",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction).GetProperty("Revision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), [], null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            // ScopeId is a string that, unlike Name above, is adjusted after creation to be
            // treated as non-nullable.
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction)obj).ScopeId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ScopeId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction).GetProperty("ScopeId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), [], null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Marking both get and set as non-nullable lets options that respect nullable
            // annotations reject a null ScopeId when writing and when reading.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // AlbumId is a second Guid, distinct from Id, and is passed as constructor argument 3.
            JsonPropertyInfoValues<global::System.Guid> info3 = new JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction)obj).AlbumId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AlbumId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction).GetProperty("AlbumId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Guid), [], null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // DesiredAlbum is a MediaAlbum. A null Converter means its metadata is resolved
            // through the options when this property is first used.
            JsonPropertyInfoValues<global::JalsaLor.Client.Core.Albums.MediaAlbum> info4 = new JsonPropertyInfoValues<global::JalsaLor.Client.Core.Albums.MediaAlbum>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction)obj).DesiredAlbum,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DesiredAlbum",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction).GetProperty("DesiredAlbum", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::JalsaLor.Client.Core.Albums.MediaAlbum), [], null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            // Events is a read-only list of AlbumSyncEncodedEvent and is passed as the last
            // constructor argument.
            JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>> info5 = new JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction),
                Converter = null,
                Getter = static obj => ((global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction)obj).Events,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Events",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncTransaction).GetProperty("Events", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::JalsaLor.Client.Core.Albums.Sync.AlbumSyncEncodedEvent>), [], null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            // As with ScopeId, options that respect nullable annotations treat a null Events list
            // as an error in both directions.
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            // Returned in constructor order so that names and positions line up for parameter
            // binding.
            return properties;
        }

        /// <summary>
        /// The Keys member name is encoded once as lower-case "keys", so the direct writer can emit
        /// it on every call without re-encoding. It differs in case from the property name Keys.
        /// </summary>
        private static readonly global::System.Text.Json.JsonEncodedText PropName_keys = global::System.Text.Json.JsonEncodedText.Encode("keys");
    }
}
#nullable restore
#pragma warning restore
