// Stands in for Grasshopper 2 (Grasshopper2.Data): written from the plug-in's call sites, not from Grasshopper's source.
using System.Globalization;

namespace Grasshopper2.Data;

/// <summary>How <see cref="Twig{T}.ToItemArray(ToArrayMethod)"/> treats the twig's null items.</summary>
public enum ToArrayMethod
{
    /// <summary>Every item, a null one as the default value.</summary>
    Copy,
    /// <summary>Only the items that are not null.</summary>
    SkipNulls,
    /// <summary>A null item repeats the last value measured before it (the first value for leading nulls).</summary>
    MeasuredRepeat,
    /// <summary>Leading and trailing nulls dropped, inner nulls as the default value.</summary>
    TrimAll,
    /// <summary>A null item takes the first value of the twig, its reference.</summary>
    ReferenceFirst
}

/// <summary>One branch of data: a list of items, any of which may be null.</summary>
public class Twig
{
    private protected readonly List<object?> Items = new();

    internal Twig(IEnumerable<object?> items) => Items.AddRange(items);

    public int ItemCount => Items.Count;

    public object? ItemAt(int index) => Items[index];

    internal void Add(object? item) => Items.Add(item);

    internal IEnumerable<object?> All => Items;
}

/// <summary>A twig whose items are all of type <typeparamref name="T"/> (or null).</summary>
public sealed class Twig<T> : Twig
{
    internal Twig(IEnumerable<object?> items) : base(items) { }

    public T[] ToItemArray() => ToItemArray(ToArrayMethod.SkipNulls);

    public T[] ToItemArray(ToArrayMethod method)
    {
        var present = Items.Select(i => i is T).ToArray();
        int first = Array.IndexOf(present, true), last = Array.LastIndexOf(present, true);
        if (method == ToArrayMethod.SkipNulls || first < 0)
            return Items.OfType<T>().ToArray();
        if (method == ToArrayMethod.TrimAll)
            return Items.Skip(first).Take(last - first + 1).Select(i => i is T t ? t : default!).ToArray();
        var result = new T[Items.Count];
        T held = (T)Items[first]!;
        for (int i = 0; i < result.Length; i++)
        {
            if (Items[i] is T value) held = value;
            result[i] = Items[i] is T item ? item : method switch
            {
                ToArrayMethod.MeasuredRepeat => held,
                ToArrayMethod.ReferenceFirst => (T)Items[first]!,
                _ => default!
            };
        }
        return result;
    }
}

/// <summary>Makes twigs.</summary>
public static class Garden
{
    public static Twig<T> TwigFromList<T>(IEnumerable<T> items) => new(items.Cast<object?>());
}

/// <summary>The data of a parameter, untyped: its twigs in order.</summary>
public sealed class DataTree(IReadOnlyList<Twig> twigs)
{
    public IReadOnlyList<Twig> AllTwigs { get; } = twigs;
}

/// <summary>Values by key that an object keeps and saves with itself.</summary>
public sealed class KeyedValues
{
    private readonly Dictionary<string, object> _values = new();

    public T Get<T>(string key, T fallback)
    {
        lock (_values)
        {
            if (!_values.TryGetValue(key, out var value)) return fallback;
            if (value is T typed) return typed;
            try { return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException) { return fallback; }
        }
    }

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>; null removes the key.</summary>
    public void Set<T>(string key, T value)
    {
        lock (_values)
        {
            if (value is null) _values.Remove(key);
            else _values[key] = value;
        }
    }

    public bool TryGet(string key, out object? value)
    {
        lock (_values)
        {
            value = _values.TryGetValue(key, out var found) ? found : null;
            return value is not null;
        }
    }

    public IReadOnlyList<string> Keys
    {
        get { lock (_values) return _values.Keys.ToArray(); }
    }
}
