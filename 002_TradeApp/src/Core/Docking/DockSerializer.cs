using Dock.Model.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TradeApp.Core.Docking;

/// <summary>
/// Writes and reads dock layouts as JSON with type names: interface lists are made as
/// <c>listType</c> (ObservableCollection&lt;&gt;), and an optional binder maps stored type names.
/// </summary>
internal sealed class DockSerializer
{
    private readonly JsonSerializerSettings _settings;

    public DockSerializer(Type listType, ISerializationBinder? binder = null)
    {
        _settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
            NullValueHandling = NullValueHandling.Ignore,
            ContractResolver = new ListContractResolver(listType),
        };
        if (binder is not null)
            _settings.SerializationBinder = binder;
    }

    public string Serialize<T>(T value) => JsonConvert.SerializeObject(value, _settings);

    public T? Deserialize<T>(string text) => JsonConvert.DeserializeObject<T>(text, _settings);

    private sealed class ListContractResolver(Type listType) : DefaultContractResolver
    {
        public override JsonContract ResolveContract(Type type)
            => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IList<>)
                ? base.ResolveContract(listType.MakeGenericType(type.GenericTypeArguments[0]))
                : base.ResolveContract(type);

        // Only the dock model's settable data members make up a layout. Owner is left out, so a
        // dockable is written without walking up the dock tree (the loader sets it again).
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            => base.CreateProperties(type, memberSerialization).Where(property => property.Writable
                && property.PropertyName != nameof(IDockable.Owner)
                && property.AttributeProvider?.GetAttributes(typeof(DataMemberAttribute), true).Count > 0).ToList();
    }
}
