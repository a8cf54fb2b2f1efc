// Stands in for Grasshopper 2 (document saving): written from the plug-in's call sites, not from Grasshopper's source.
using Grasshopper2.Data;
using Grasshopper2.UI;
using GrasshopperIO;

namespace Grasshopper2.Doc;

/// <summary>How names, custom values and data are laid out in an archive.</summary>
internal static class DocumentIo
{
    public static void WriteNomen(IWriter writer, Nomen nomen)
    {
        writer.Write("name", nomen.Name);
        writer.Write("info", nomen.Info);
        writer.Write("chapter", nomen.Chapter);
        writer.Write("section", nomen.Section);
        writer.Write("order", nomen.Order);
        writer.Write("rank", (int)nomen.Rank);
    }

    public static Nomen ReadNomen(IReader? reader, Nomen? fallback = null) => new(
        reader.Read("name", fallback?.Name ?? string.Empty),
        reader.Read("info", fallback?.Info ?? string.Empty),
        reader.Read("chapter", fallback?.Chapter ?? string.Empty),
        reader.Read("section", fallback?.Section ?? string.Empty),
        reader.Read("order", fallback?.Order ?? 0),
        (Rank)reader.Read("rank", (int)(fallback?.Rank ?? Rank.Normal)));

    public static void WriteValues(IWriter writer, KeyedValues values)
    {
        foreach (var key in values.Keys)
            if (values.TryGet(key, out var value)) writer.Write(key, value!);
    }

    public static void ReadValues(IReader? reader, KeyedValues values)
    {
        if (reader is null) return;
        foreach (var key in reader.Keys)
            if (reader.TryRead(key, out var value)) values.Set(key, value);
    }

    /// <summary>Each twig as a chunk holding its item count and its items that are not null.</summary>
    public static void WriteTwigs(IWriter writer, IReadOnlyList<Twig> twigs)
    {
        writer.Write("count", twigs.Count);
        for (int t = 0; t < twigs.Count; t++)
        {
            var chunk = writer.CreateChunk("twig " + t);
            chunk.Write("count", twigs[t].ItemCount);
            for (int i = 0; i < twigs[t].ItemCount; i++)
                if (twigs[t].ItemAt(i) is { } item) chunk.Write("item " + i, item);
        }
    }

    public static IEnumerable<IEnumerable<object?>> ReadTwigs(IReader? reader)
    {
        int count = reader.Read("count", 0);
        for (int t = 0; t < count; t++)
        {
            var chunk = reader!.Chunk("twig " + t);
            int items = chunk.Read("count", 0);
            yield return Enumerable.Range(0, items)
                .Select(i => chunk is not null && chunk.TryRead("item " + i, out var item) ? item : null).ToArray();
        }
    }
}
