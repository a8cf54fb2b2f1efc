// Stands in for Grasshopper 2 (Grasshopper2.Components): written from the plug-in's call sites, not from Grasshopper's source.
using System.Globalization;
using Grasshopper2.Data;
using Grasshopper2.Data.Meta;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;

namespace Grasshopper2.Components;

/// <summary>What one call of a component's Process reads and writes.</summary>
public interface IDataAccess
{
    /// <summary>The solution this call belongs to.</summary>
    Solution Solution { get; }

    /// <summary>The number of this call among the component's calls in the solution.</summary>
    int Index { get; }

    /// <summary>The input's item for this call; false, with the default value, when it is missing, null or of another type.</summary>
    bool GetItem<T>(int index, out T value);

    /// <summary>The input's twig for this call; false when the input has no data.</summary>
    bool GetTwig<T>(int index, out Twig<T>? twig);

    void SetItem<T>(int index, T value);

    void SetTwig<T>(int index, IEnumerable<T> items);

    void SetTwig<T>(int index, Twig<T> twig);

    /// <summary>Sets the items, and null where <paramref name="nulls"/> says so; no meta data is kept here.</summary>
    void SetTwig<T>(int index, T[] items, MetaData?[]? meta, bool[] nulls);

    void AddRemark(string title, string details);

    void AddWarning(string title, string details);

    void AddError(string title, string details);
}

internal sealed class DataAccess(Component component, Solution solution, AbstractParameter[] inputs, Twig?[] twigs,
    List<Twig>[] outputs, int branch, int item, int index) : IDataAccess
{
    public Solution Solution { get; } = solution;

    public int Index { get; } = index;

    /// <summary>Whether the input has data for this call: a twig with items, or for item access a non-null item.</summary>
    internal bool Has(int input) =>
        twigs[input] is { ItemCount: > 0 } twig && (inputs[input].Access == Access.Twig || ItemOf(input, twig) is not null);

    public bool GetItem<T>(int index, out T value)
    {
        value = default!;
        if (twigs[index] is not { ItemCount: > 0 } twig) return false;
        object? found = inputs[index].Access == Access.Item ? ItemOf(index, twig) : twig.ItemAt(0);
        if (found is T typed) value = typed;
        else if (found is null) return false;
        else
        {
            try { value = (T)Convert.ChangeType(found, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception e) when (e is InvalidCastException or FormatException or OverflowException) { return false; }
        }
        return true;
    }

    public bool GetTwig<T>(int index, out Twig<T>? twig)
    {
        twig = null;
        if (twigs[index] is not { } found) return false;
        var items = inputs[index].Access == Access.Item ? new[] { ItemOf(index, found) } : found.All;
        twig = new Twig<T>(items.Select(i => i is T ? i : null));
        return true;
    }

    public void SetItem<T>(int index, T value) => Output(index).Add(value);

    public void SetTwig<T>(int index, IEnumerable<T> items)
    {
        var twig = Output(index);
        foreach (var i in items) twig.Add(i);
    }

    public void SetTwig<T>(int index, Twig<T> twig) => SetTwig(index, twig.All.Select(i => (object?)i));

    public void SetTwig<T>(int index, T[] items, MetaData?[]? meta, bool[] nulls)
    {
        var twig = Output(index);
        for (int i = 0; i < items.Length; i++)
            twig.Add(i < nulls.Length && nulls[i] ? null : items[i]);
    }

    public void AddRemark(string title, string details) => component.AddMessage(RuntimeMessageLevel.Remark, title, details);

    public void AddWarning(string title, string details) => component.AddMessage(RuntimeMessageLevel.Warning, title, details);

    public void AddError(string title, string details) => component.AddMessage(RuntimeMessageLevel.Error, title, details);

    private object? ItemOf(int input, Twig twig) => twig.ItemAt(Math.Min(item, twig.ItemCount - 1));

    /// <summary>The output's twig for this call's branch.</summary>
    private Twig Output(int index)
    {
        var twigsOut = outputs[index];
        while (twigsOut.Count <= branch) twigsOut.Add(new Twig(Array.Empty<object?>()));
        return twigsOut[branch];
    }
}
