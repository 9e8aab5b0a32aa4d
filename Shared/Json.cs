using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Shared;

/// <summary>The JSON <c>kind</c> a message record travels under (read back by <see cref="Frame.PeekKind"/>).</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class MessageKindAttribute(string kind) : Attribute
{
    public string Kind { get; } = kind;
}

/// <summary>JSON for messages and settings files.</summary>
public static class Json
{
    /// <summary>
    /// camelCase names, read case-insensitively. Objects are populated rather than replaced, so
    /// collections a type creates in its initializers (such as the OrdinalIgnoreCase dictionaries
    /// of the settings) keep their comparer after a load.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        PreferredObjectCreationHandling = JsonObjectCreationHandling.Populate,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter() },
    };

    static readonly ConcurrentDictionary<Type, string?> Kinds = new();

    /// <summary>The kind of a message type, or null for plain data.</summary>
    public static string? KindOf(Type type) =>
        Kinds.GetOrAdd(type, t => t.GetCustomAttribute<MessageKindAttribute>()?.Kind);

    /// <summary>UTF-8 JSON of <paramref name="value"/>; a message record gets its <c>kind</c> as the first property.</summary>
    public static byte[] Serialize<T>(T value)
    {
        var type = value?.GetType() ?? typeof(T);
        if (KindOf(type) is not { } kind) return JsonSerializer.SerializeToUtf8Bytes(value, type, Options);
        var node = JsonSerializer.SerializeToNode(value, type, Options)!.AsObject();
        node.Insert(0, "kind", kind);
        return JsonSerializer.SerializeToUtf8Bytes(node, Options);
    }

    /// <summary>Reads a <typeparamref name="T"/>; throws <see cref="InvalidDataException"/> on invalid JSON or a JSON null.</summary>
    public static T Deserialize<T>(byte[] utf8)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(utf8, Options)
                ?? throw new InvalidDataException(L.T("shared.json.empty", ("type", typeof(T).Name)));
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(L.T("shared.json.invalid", ("type", typeof(T).Name), ("error", ex.Message)), ex);
        }
    }
}
