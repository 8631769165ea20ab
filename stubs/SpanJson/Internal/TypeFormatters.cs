// Stand-in for the SpanJson package (not served): formatters for any type, made by reflection from
// its public properties and fields ([DataMember(Name)] names, [IgnoreDataMember] left out,
// [JsonCustomSerializer] and [JsonType(Formatter)] formatters applied), under a resolver's rules.
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using SpanJson.Helpers;
using SpanJson.Serialization;

namespace SpanJson.Internal;

public sealed class TypeFormatters<TSymbol> where TSymbol : struct
{
    private static readonly TypeFormatters<TSymbol>?[] Sets = new TypeFormatters<TSymbol>?[4];

    private readonly bool _excludeNulls;
    private readonly bool _camelCase;
    private readonly ConcurrentDictionary<Type, ValueFormatter> _cache = new();

    private TypeFormatters(bool excludeNulls, bool camelCase)
    {
        _excludeNulls = excludeNulls;
        _camelCase = camelCase;
    }

    internal static TypeFormatters<TSymbol> For(bool excludeNulls, bool camelCase)
    {
        var index = (excludeNulls ? 1 : 0) + (camelCase ? 2 : 0);
        lock (Sets) return Sets[index] ??= new TypeFormatters<TSymbol>(excludeNulls, camelCase);
    }

    internal IJsonFormatter<T, TSymbol> GetFormatter<T>() => new Typed<T>(Get(typeof(T)));

    private ValueFormatter Get(Type type) => _cache.GetOrAdd(type, Create);

    /// <summary>The formatter of the value's own type where the declared one says little (object,
    /// interface, abstract class).</summary>
    private ValueFormatter ForValue(Type declared, ValueFormatter formatter, object? value) =>
        value is not null && value.GetType() != declared && (declared == typeof(object) || declared.IsInterface || declared.IsAbstract)
            ? Get(value.GetType())
            : formatter;

    private delegate object? ReadFn(ref JsonReader<TSymbol> reader);

    private delegate void WriteFn(ref JsonWriter<TSymbol> writer, object value);

    private abstract class ValueFormatter
    {
        public abstract object? Read(ref JsonReader<TSymbol> reader);

        public abstract void Write(ref JsonWriter<TSymbol> writer, object? value);
    }

    private sealed class Typed<T>(ValueFormatter formatter) : IJsonFormatter<T, TSymbol>
    {
        public void Serialize(ref JsonWriter<TSymbol> writer, T value) => formatter.Write(ref writer, value);

        /// <summary>
        /// A JSON null read into a non-nullable value type gives that type's default here (0 for an
        /// int), unlike SpanJson, which throws a JsonParserException.
        /// </summary>
        public T Deserialize(ref JsonReader<TSymbol> reader) => formatter.Read(ref reader) is T value ? value : default!;
    }

    /// <summary>Reads and writes through a formatter that the code names.</summary>
    private sealed class Custom<TValue>(IJsonFormatter<TValue, TSymbol> formatter) : ValueFormatter
    {
        public override object? Read(ref JsonReader<TSymbol> reader) => formatter.Deserialize(ref reader);

        public override void Write(ref JsonWriter<TSymbol> writer, object? value) =>
            formatter.Serialize(ref writer, value is TValue typed ? typed : default!);
    }

    /// <summary>Null reads and writes as null; anything else goes to the functions.</summary>
    private sealed class Simple(ReadFn read, WriteFn write) : ValueFormatter
    {
        public override object? Read(ref JsonReader<TSymbol> reader) => reader.ReadIsNull() ? null : read(ref reader);

        public override void Write(ref JsonWriter<TSymbol> writer, object? value)
        {
            if (value is null) writer.WriteNull();
            else write(ref writer, value);
        }
    }

    private static ValueFormatter CustomFormatter(Type formatterType, object? arguments)
    {
        var instance = formatterType.GetField("Default", BindingFlags.Public | BindingFlags.Static)?.GetValue(null)
                       ?? Activator.CreateInstance(formatterType, true)!;
        if (arguments is not null) formatterType.GetProperty("Arguments")?.SetValue(instance, arguments);
        var contract = formatterType.GetInterfaces().FirstOrDefault(i =>
                           i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IJsonFormatter<,>) &&
                           i.GetGenericArguments()[1] == typeof(TSymbol))
                       ?? throw new InvalidOperationException($"{formatterType} does not format {typeof(TSymbol)} JSON.");
        return (ValueFormatter)Activator.CreateInstance(
            typeof(Custom<>).MakeGenericType(typeof(TSymbol), contract.GetGenericArguments()[0]), instance)!;
    }

    /// <summary>The formatter that [JsonCustomSerializer] (either form) names on a member or type.</summary>
    private static ValueFormatter? CustomOf(MemberInfo info)
    {
        if (info.GetCustomAttribute<JsonCustomSerializerAttribute>() is { } custom) return CustomFormatter(custom.Type, custom.Arguments);
        foreach (var attribute in info.GetCustomAttributes())
            if (attribute.GetType() is { IsGenericType: true } type && type.GetGenericTypeDefinition() == typeof(JsonCustomSerializerAttribute<>))
                return CustomFormatter(type.GetGenericArguments()[0], null);
        return null;
    }

    private ValueFormatter Create(Type type)
    {
        if (CustomOf(type) is { } custom) return custom;
        if (type.GetCustomAttribute<JsonTypeAttribute>()?.Formatter is { } formatter)
            return CustomFormatter(formatter, null);
        if (Nullable.GetUnderlyingType(type) is { } underlying) return Get(underlying);
        if (type.IsEnum) return EnumFormatter(type);
        if (Primitive(type) is { } primitive) return primitive;
        if (type == typeof(object)) return new Simple(ReadAny, (ref JsonWriter<TSymbol> w, object v) => WriteEmptyOrValue(ref w, v));
        if (type.IsArray) return new Collection(this, type, type.GetElementType()!);
        if ((Generic(type, typeof(IDictionary<,>)) ?? Generic(type, typeof(IReadOnlyDictionary<,>))) is { } dictionary)
            return new Dictionary(this, type, dictionary[0], dictionary[1]);
        if (Generic(type, typeof(IEnumerable<>)) is { } element) return new Collection(this, type, element[0]);
        return new ObjectFormatter(this, type);
    }

    private void WriteEmptyOrValue(ref JsonWriter<TSymbol> writer, object value)
    {
        if (value.GetType() == typeof(object))
        {
            writer.WriteBeginObject();
            writer.WriteEndObject();
        }
        else Get(value.GetType()).Write(ref writer, value);
    }

    private static Type[]? Generic(Type type, Type definition)
    {
        if (type.IsGenericType && type.GetGenericTypeDefinition() == definition) return type.GetGenericArguments();
        return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == definition)?.GetGenericArguments();
    }

    private static ValueFormatter? Primitive(Type type)
    {
        var c = CultureInfo.InvariantCulture;
        if (type == typeof(string)) return new Simple((ref JsonReader<TSymbol> r) => r.ReadString(), (ref JsonWriter<TSymbol> w, object v) => w.WriteString((string)v));
        if (type == typeof(bool)) return new Simple((ref JsonReader<TSymbol> r) => r.ReadBoolean(), (ref JsonWriter<TSymbol> w, object v) => w.WriteBoolean((bool)v));
        if (type == typeof(decimal)) return new Simple((ref JsonReader<TSymbol> r) => r.ReadDecimal(), (ref JsonWriter<TSymbol> w, object v) => w.WriteDecimal((decimal)v));
        if (type == typeof(double)) return new Simple((ref JsonReader<TSymbol> r) => r.ReadDouble(), (ref JsonWriter<TSymbol> w, object v) => w.WriteDouble((double)v));
        if (type == typeof(float)) return new Simple((ref JsonReader<TSymbol> r) => (float)r.ReadDouble(), (ref JsonWriter<TSymbol> w, object v) => w.WriteDouble((float)v));
        if (type == typeof(long)) return new Simple((ref JsonReader<TSymbol> r) => r.ReadInt64(), (ref JsonWriter<TSymbol> w, object v) => w.WriteInt64((long)v));
        if (type == typeof(int)) return new Simple((ref JsonReader<TSymbol> r) => r.ReadInt32(), (ref JsonWriter<TSymbol> w, object v) => w.WriteInt32((int)v));
        if (type == typeof(ulong)) return new Simple((ref JsonReader<TSymbol> r) => decimal.ToUInt64(r.ReadDecimal()), (ref JsonWriter<TSymbol> w, object v) => w.WriteDecimal((ulong)v));
        if (type == typeof(uint) || type == typeof(short) || type == typeof(ushort) || type == typeof(byte) || type == typeof(sbyte))
            return new Simple((ref JsonReader<TSymbol> r) => Convert.ChangeType(r.ReadInt64(), type, c), (ref JsonWriter<TSymbol> w, object v) => w.WriteInt64(Convert.ToInt64(v, c)));
        if (type == typeof(char)) return new Simple((ref JsonReader<TSymbol> r) => r.ReadString() is [var first, ..] ? first : '\0', (ref JsonWriter<TSymbol> w, object v) => w.WriteString(v.ToString()));
        if (type == typeof(DateTime))
            return new Simple((ref JsonReader<TSymbol> r) => DateTime.Parse(r.ReadString()!, c, DateTimeStyles.RoundtripKind), (ref JsonWriter<TSymbol> w, object v) => w.WriteString(((DateTime)v).ToString("O", c)));
        if (type == typeof(DateTimeOffset))
            return new Simple((ref JsonReader<TSymbol> r) => DateTimeOffset.Parse(r.ReadString()!, c, DateTimeStyles.RoundtripKind), (ref JsonWriter<TSymbol> w, object v) => w.WriteString(((DateTimeOffset)v).ToString("O", c)));
        if (type == typeof(TimeSpan))
            return new Simple((ref JsonReader<TSymbol> r) => TimeSpan.Parse(r.ReadString()!, c), (ref JsonWriter<TSymbol> w, object v) => w.WriteString(((TimeSpan)v).ToString("c", c)));
        if (type == typeof(Guid))
            return new Simple((ref JsonReader<TSymbol> r) => Guid.Parse(r.ReadString()!), (ref JsonWriter<TSymbol> w, object v) => w.WriteString(((Guid)v).ToString()));
        return null;
    }

    /// <summary>Enums are written by name ([EnumMember(Value)] where given) and read from a name or a number.</summary>
    private static ValueFormatter EnumFormatter(Type type)
    {
        var byName = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var toName = new Dictionary<object, string>();
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            var name = field.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? field.Name;
            var value = field.GetValue(null)!;
            byName.TryAdd(name, value);
            byName.TryAdd(field.Name, value);
            toName.TryAdd(value, name);
        }

        return new Simple(
            (ref JsonReader<TSymbol> r) =>
            {
                if (r.ReadNextToken() == JsonToken.Number) return Enum.ToObject(type, r.ReadInt64());
                var text = r.ReadString()!;
                return byName.TryGetValue(text, out var value) ? value : Enum.Parse(type, text, true);
            },
            (ref JsonWriter<TSymbol> w, object v) => w.WriteString(toName.TryGetValue(v, out var name) ? name : v.ToString()));
    }

    /// <summary>Any JSON value as plain objects: Dictionary&lt;string, object&gt;, List&lt;object&gt;,
    /// string, bool, long or decimal (double where decimal cannot hold it); an object's or array's
    /// text (ToString) is its JSON, as SpanJson's dynamic values give it.</summary>
    private object? ReadAny(ref JsonReader<TSymbol> reader)
    {
        switch (reader.ReadNextToken())
        {
            case JsonToken.BeginObject:
                var map = new AnyObject();
                reader.ReadBeginObjectOrThrow();
                var members = 0;
                while (!reader.TryReadIsEndObjectOrValueSeparator(ref members))
                {
                    var name = reader.ReadEscapedName();
                    map[name] = reader.ReadIsNull() ? null : ReadAny(ref reader);
                }

                return map;
            case JsonToken.BeginArray:
                var list = new AnyArray();
                reader.ReadBeginArrayOrThrow();
                var items = 0;
                while (!reader.TryReadIsEndArrayOrValueSeparator(ref items)) list.Add(reader.ReadIsNull() ? null : ReadAny(ref reader));
                return list;
            case JsonToken.String:
                return reader.ReadString();
            case JsonToken.True or JsonToken.False:
                return reader.ReadBoolean();
            case JsonToken.Number:
                var copy = reader;
                try
                {
                    return reader.ReadInt64();
                }
                catch (JsonParserException)
                {
                    reader = copy;
                }

                try
                {
                    return reader.ReadDecimal();
                }
                catch (JsonParserException)
                {
                    reader = copy;
                    return reader.ReadDouble();
                }
            default:
                throw new JsonParserException("Expected value", reader.Position);
        }
    }

    private sealed class AnyObject : Dictionary<string, object?>
    {
        public override string ToString() => JsonSerializer.Generic.Utf16.Serialize<object>(this);
    }

    private sealed class AnyArray : List<object?>
    {
        public override string ToString() => JsonSerializer.Generic.Utf16.Serialize<object>(this);
    }

    /// <summary>Arrays and anything else that enumerates its elements (lists, sets, queues).</summary>
    private sealed class Collection(TypeFormatters<TSymbol> set, Type type, Type elementType) : ValueFormatter
    {
        private ValueFormatter? _element;

        private ValueFormatter Element => _element ??= set.Get(elementType);

        public override object? Read(ref JsonReader<TSymbol> reader)
        {
            if (reader.ReadIsNull()) return null;
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
            reader.ReadBeginArrayOrThrow();
            var count = 0;
            while (!reader.TryReadIsEndArrayOrValueSeparator(ref count)) list.Add(Element.Read(ref reader));
            if (type.IsInstanceOfType(list)) return list;
            if (type.IsArray)
            {
                var array = Array.CreateInstance(elementType, list.Count);
                list.CopyTo(array, 0);
                return array;
            }

            var withItems = type.GetConstructor([typeof(IEnumerable<>).MakeGenericType(elementType)]);
            if (withItems is not null) return withItems.Invoke([list]);
            var result = Activator.CreateInstance(type)!;
            var add = type.GetMethod("Add", [elementType]) ?? throw new NotSupportedException($"Cannot fill {type}.");
            foreach (var item in list) add.Invoke(result, [item]);
            return result;
        }

        public override void Write(ref JsonWriter<TSymbol> writer, object? value)
        {
            if (value is null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteBeginArray();
            var first = true;
            foreach (var item in (IEnumerable)value)
            {
                if (!first) writer.WriteValueSeparator();
                first = false;
                set.ForValue(elementType, Element, item).Write(ref writer, item);
            }

            writer.WriteEndArray();
        }
    }

    /// <summary>Dictionaries as objects; keys as their invariant text.</summary>
    private sealed class Dictionary(TypeFormatters<TSymbol> set, Type type, Type keyType, Type valueType) : ValueFormatter
    {
        private ValueFormatter? _value;

        private ValueFormatter Value => _value ??= set.Get(valueType);

        private object Key(string text)
        {
            var key = Nullable.GetUnderlyingType(keyType) ?? keyType;
            if (key == typeof(string)) return text;
            if (key.IsEnum) return Enum.Parse(key, text, true);
            return TypeDescriptor.GetConverter(key).ConvertFromInvariantString(text)!;
        }

        public override object? Read(ref JsonReader<TSymbol> reader)
        {
            if (reader.ReadIsNull()) return null;
            var concrete = type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(keyType, valueType) : type;
            var result = (IDictionary)Activator.CreateInstance(concrete)!;
            reader.ReadBeginObjectOrThrow();
            var count = 0;
            while (!reader.TryReadIsEndObjectOrValueSeparator(ref count))
            {
                var key = Key(reader.ReadEscapedName());
                result[key] = Value.Read(ref reader);
            }

            return result;
        }

        public override void Write(ref JsonWriter<TSymbol> writer, object? value)
        {
            if (value is null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteBeginObject();
            var first = true;
            foreach (var pair in (IEnumerable)value)
            {
                object key, item;
                if (pair is DictionaryEntry entry) (key, item) = (entry.Key, entry.Value!);
                else
                {
                    var pairType = pair!.GetType();
                    key = pairType.GetProperty("Key")!.GetValue(pair)!;
                    item = pairType.GetProperty("Value")!.GetValue(pair)!;
                }

                if (!first) writer.WriteValueSeparator();
                first = false;
                writer.WriteName(Convert.ToString(key, CultureInfo.InvariantCulture));
                set.ForValue(valueType, Value, item).Write(ref writer, item);
            }

            writer.WriteEndObject();
        }
    }

    private sealed class Member(string name, MemberInfo info, Type type, ValueFormatter? custom)
    {
        public readonly string Name = name;
        public readonly MemberInfo Info = info;
        public readonly Type Type = type;
        public ValueFormatter? Formatter = custom;

        public bool CanWrite => Info is FieldInfo { IsInitOnly: false } or PropertyInfo { SetMethod: not null };

        public object? GetValue(object target) => Info is FieldInfo field ? field.GetValue(target) : ((PropertyInfo)Info).GetValue(target);

        public void SetValue(object target, object? value)
        {
            if (Info is FieldInfo field) field.SetValue(target, value);
            else ((PropertyInfo)Info).SetValue(target, value);
        }
    }

    /// <summary>Objects as JSON objects of their public properties and fields.</summary>
    private sealed class ObjectFormatter(TypeFormatters<TSymbol> set, Type type) : ValueFormatter
    {
        private Member[]? _members;
        private Dictionary<string, Member>? _byName;

        private Member[] Members
        {
            get
            {
                if (_members is not null) return _members;
                var members = new List<Member>();
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
                foreach (var info in type.GetProperties(flags).Where(p => p.GetMethod is { IsPublic: true } && p.GetIndexParameters().Length == 0)
                             .Cast<MemberInfo>().Concat(type.GetFields(flags)))
                {
                    // A member hidden by a derived one ('new') is left out.
                    if (info.IsDefined(typeof(IgnoreDataMemberAttribute)) || members.Any(m => m.Info.Name == info.Name)) continue;
                    var name = info.GetCustomAttribute<DataMemberAttribute>()?.Name ??
                               (set._camelCase ? Escaping.ToCamelCase(info.Name) : info.Name);
                    var memberType = info is PropertyInfo property ? property.PropertyType : ((FieldInfo)info).FieldType;
                    members.Add(new Member(name, info, memberType, CustomOf(info)));
                }

                _byName = members.GroupBy(m => m.Name, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                return _members = members.ToArray();
            }
        }

        private ValueFormatter FormatterOf(Member member) => member.Formatter ??= set.Get(member.Type);

        public override object? Read(ref JsonReader<TSymbol> reader)
        {
            if (reader.ReadIsNull()) return null;
            _ = Members;
            var values = new List<(Member Member, object? Value)>();
            reader.ReadBeginObjectOrThrow();
            var count = 0;
            while (!reader.TryReadIsEndObjectOrValueSeparator(ref count))
            {
                var name = reader.ReadEscapedName();
                if (_byName!.TryGetValue(name, out var member)) values.Add((member, FormatterOf(member).Read(ref reader)));
                else reader.SkipNextSegment();
            }

            var target = Construct(values, out var passed);
            foreach (var (member, value) in values)
            {
                if (passed.Contains(member)) continue;
                if (member.CanWrite)
                {
                    if (value is not null || !member.Type.IsValueType || Nullable.GetUnderlyingType(member.Type) is not null)
                        member.SetValue(target, value);
                }
                else if (value is not null && member.GetValue(target) is { } existing)
                {
                    // A get-only collection is filled in place.
                    if (existing is IDictionary map && value is IDictionary read)
                        foreach (DictionaryEntry entry in read) map[entry.Key] = entry.Value;
                    else if (existing is IList list && !list.IsFixedSize && value is IEnumerable items)
                        foreach (var item in items) list.Add(item);
                }
            }

            return target;
        }

        /// <summary>The parameterless constructor where there is one (for a struct: where every member
        /// read can be set), else the widest public one with its parameters matched to members by name.</summary>
        private object Construct(List<(Member Member, object? Value)> values, out HashSet<Member> passed)
        {
            var used = passed = [];
            // A struct whose members are read-only is built through its constructor.
            if (type.IsValueType ? values.All(v => v.Member.CanWrite) || type.GetConstructors().Length == 0
                    : type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) is not null)
                return Activator.CreateInstance(type, true)!;
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault()
                              ?? throw new NotSupportedException($"{type} has no public constructor.");
            var arguments = constructor.GetParameters().Select(parameter =>
            {
                foreach (var (member, value) in values)
                    if (string.Equals(member.Info.Name, parameter.Name, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(member.Name, parameter.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        used.Add(member);
                        return value;
                    }

                return parameter.HasDefaultValue ? parameter.DefaultValue :
                    parameter.ParameterType.IsValueType ? Activator.CreateInstance(parameter.ParameterType) : null;
            }).ToArray();
            return constructor.Invoke(arguments);
        }

        public override void Write(ref JsonWriter<TSymbol> writer, object? value)
        {
            if (value is null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteBeginObject();
            var first = true;
            foreach (var member in Members)
            {
                var item = member.GetValue(value);
                if (item is null && set._excludeNulls) continue;
                if (!first) writer.WriteValueSeparator();
                first = false;
                writer.WriteName(member.Name);
                var formatter = member.Formatter ?? set.ForValue(member.Type, FormatterOf(member), item);
                formatter.Write(ref writer, item);
            }

            writer.WriteEndObject();
        }
    }
}
