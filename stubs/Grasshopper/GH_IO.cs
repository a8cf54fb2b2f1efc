// Stands in for GH_IO (Grasshopper's archive library): a plain key/value archive with nested chunks and a text form of
// it for a file, written from the project's call sites and the host's part (examples/GH1Host).
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace GH_IO.Serialization;

/// <summary>An object that writes itself into an archive chunk and reads itself back.</summary>
public interface GH_ISerializable
{
    bool Write(GH_IWriter writer);
    bool Read(GH_IReader reader);
}

public interface GH_IWriter
{
    void SetString(string name, string value);
    void SetBoolean(string name, bool value);
    void SetInt32(string name, int value);
    /// <summary>Adds (or replaces) a named child chunk and returns it for writing.</summary>
    GH_IWriter CreateChunk(string name);
}

public interface GH_IReader
{
    bool ItemExists(string name);
    string GetString(string name);
    bool GetBoolean(string name);
    int GetInt32(string name);
    bool TryGetBoolean(string name, ref bool value);
    bool TryGetInt32(string name, ref int value);
    /// <summary>The named child chunk, or null when there is none.</summary>
    GH_IReader FindChunk(string name);
    IEnumerable<string> ItemNames { get; }
}

/// <summary>One archive node: named items kept as invariant text, and named child chunks.</summary>
public sealed class GH_Chunk : GH_IWriter, GH_IReader
{
    private readonly Dictionary<string, string> _items = new Dictionary<string, string>();
    private readonly Dictionary<string, GH_Chunk> _chunks = new Dictionary<string, GH_Chunk>();

    public IEnumerable<string> ItemNames => _items.Keys;

    public void SetString(string name, string value) => _items[name] = value;
    public void SetBoolean(string name, bool value) => _items[name] = value ? "true" : "false";
    public void SetInt32(string name, int value) => _items[name] = value.ToString(CultureInfo.InvariantCulture);
    public GH_IWriter CreateChunk(string name) => _chunks[name] = new GH_Chunk();

    public bool ItemExists(string name) => _items.ContainsKey(name);
    public string GetString(string name) => _items[name];
    public bool GetBoolean(string name) => _items[name] == "true";
    public int GetInt32(string name) => int.Parse(_items[name], CultureInfo.InvariantCulture);

    public bool TryGetBoolean(string name, ref bool value)
    {
        if (!_items.TryGetValue(name, out var text)) return false;
        value = text == "true";
        return true;
    }

    public bool TryGetInt32(string name, ref int value)
    {
        if (!_items.TryGetValue(name, out var text) || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)) return false;
        value = parsed;
        return true;
    }

    public GH_IReader FindChunk(string name) => _chunks.TryGetValue(name, out var chunk) ? chunk : null;

    /// <summary>
    /// The archive as indented text, for a file: "name = value" per item (backslash, CR and LF escaped), then
    /// "name {" … "}" per child chunk. An item set to null is left out.
    /// </summary>
    public string ToText()
    {
        var text = new StringBuilder();
        AppendText(text, string.Empty);
        return text.ToString();
    }

    private void AppendText(StringBuilder text, string indent)
    {
        foreach (var item in _items)
            if (item.Value != null)
            {
                var value = item.Value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                text.Append(indent).Append(item.Key).Append(" = ").Append(value).Append('\n');
            }
        foreach (var chunk in _chunks)
        {
            text.Append(indent).Append(chunk.Key).Append(" {\n");
            chunk.Value.AppendText(text, indent + "  ");
            text.Append(indent).Append("}\n");
        }
    }

    /// <summary>Reads back what <see cref="ToText"/> wrote.</summary>
    public static GH_Chunk FromText(string text)
    {
        var root = new GH_Chunk();
        var open = new Stack<GH_Chunk>();
        open.Push(root);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimStart();
            int equals = line.IndexOf(" = ", System.StringComparison.Ordinal);
            if (equals >= 0)
                open.Peek()._items[line.Substring(0, equals)] = Regex.Replace(line.Substring(equals + 3), @"\\(.)",
                    m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value);
            else if (line.EndsWith(" {", System.StringComparison.Ordinal))
                open.Push((GH_Chunk)open.Peek().CreateChunk(line.Substring(0, line.Length - 2)));
            else if (line == "}")
                open.Pop();
        }
        return root;
    }
}
