// Stands in for Grasshopper 2 (GrasshopperIO): written from the plug-in's call sites, not from Grasshopper's source.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GrasshopperIO;

/// <summary>The storable-type id of a document object class: a saved object is rebuilt by the class carrying its id.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class IoIdAttribute : Attribute
{
    public IoIdAttribute(string id) => Id = Guid.Parse(id);

    public Guid Id { get; }

    /// <summary>The id on <paramref name="type"/>, or null when it carries none.</summary>
    public static Guid? Of(Type type) =>
        (GetCustomAttribute(type, typeof(IoIdAttribute), false) as IoIdAttribute)?.Id;
}

/// <summary>Writes an object's state as named values (bool, int, long, double, string, Guid) and named chunks.</summary>
public interface IWriter
{
    void Write(string key, object value);

    IWriter CreateChunk(string name);
}

/// <summary>Reads what an <see cref="IWriter"/> wrote; an object's (IReader) constructor rebuilds it from its chunk.</summary>
public interface IReader
{
    IEnumerable<string> Keys { get; }

    bool TryRead(string key, out object? value);

    IReader? Chunk(string name);
}

/// <summary>Typed reads with a fallback.</summary>
public static class ReaderExtensions
{
    public static T Read<T>(this IReader? reader, string key, T fallback) =>
        reader is not null && reader.TryRead(key, out var value) && value is T typed ? typed : fallback;
}

/// <summary>
/// A plain archive: values and chunks by name, both writer and reader, saved as JSON text in which
/// every value is written as "type:text" (b, i, l, d, s, g).
/// </summary>
public sealed class Archive : IWriter, IReader
{
    private readonly Dictionary<string, object> _values = new();
    private readonly Dictionary<string, Archive> _chunks = new();

    public IEnumerable<string> Keys => _values.Keys;

    public void Write(string key, object value) => _values[key] = value;

    public IWriter CreateChunk(string name) => _chunks[name] = new Archive();

    public bool TryRead(string key, out object? value)
    {
        value = _values.TryGetValue(key, out var found) ? found : null;
        return value is not null;
    }

    public IReader? Chunk(string name) => _chunks.TryGetValue(name, out var chunk) ? chunk : null;

    public string ToText() => ToJson().ToJsonString(new JsonSerializerOptions { WriteIndented = true });

    public static Archive FromText(string text) => FromJson(JsonNode.Parse(text)!.AsObject());

    private JsonObject ToJson()
    {
        var json = new JsonObject();
        foreach (var (key, value) in _values) json[key] = Encode(value);
        foreach (var (name, chunk) in _chunks) json[name] = chunk.ToJson();
        return json;
    }

    private static Archive FromJson(JsonObject json)
    {
        var archive = new Archive();
        foreach (var (key, node) in json)
        {
            if (node is JsonObject chunk) archive._chunks[key] = FromJson(chunk);
            else if (node is not null) archive._values[key] = Decode(node.GetValue<string>());
        }
        return archive;
    }

    private static string Encode(object value) => value switch
    {
        bool b => "b:" + (b ? "true" : "false"),
        int i => "i:" + i.ToString(CultureInfo.InvariantCulture),
        long l => "l:" + l.ToString(CultureInfo.InvariantCulture),
        double d => "d:" + d.ToString("R", CultureInfo.InvariantCulture),
        Guid g => "g:" + g.ToString(),
        string s => "s:" + s,
        _ => throw new NotSupportedException($"An archive cannot hold a {value.GetType().Name}.")
    };

    private static object Decode(string text)
    {
        string body = text.Substring(2);
        return text[0] switch
        {
            'b' => body == "true",
            'i' => int.Parse(body, CultureInfo.InvariantCulture),
            'l' => long.Parse(body, CultureInfo.InvariantCulture),
            'd' => double.Parse(body, CultureInfo.InvariantCulture),
            'g' => Guid.Parse(body),
            _ => body
        };
    }
}
