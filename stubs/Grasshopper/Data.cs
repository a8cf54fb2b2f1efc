// Stands in for Grasshopper 1 (Grasshopper.Kernel.Data): data trees as branches of items keyed by paths, written
// from the project's call sites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data;

/// <summary>The address of a branch, e.g. {0;2}.</summary>
public sealed class GH_Path : IEquatable<GH_Path>
{
    private readonly int[] _indices;

    public GH_Path(params int[] indices) => _indices = indices;

    public GH_Path AppendElement(int index) => new GH_Path(_indices.Concat(new[] { index }).ToArray());

    public bool Equals(GH_Path other) => other != null && _indices.SequenceEqual(other._indices);
    public override bool Equals(object obj) => Equals(obj as GH_Path);
    public override int GetHashCode() => _indices.Aggregate(17, (hash, index) => hash * 31 + index);
    public override string ToString() => "{" + string.Join(";", _indices) + "}";

    public static GH_Path Parse(string text)
        => new GH_Path(text.Trim('{', '}').Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray());
}

public interface IGH_Structure
{
    IList<GH_Path> Paths { get; }
    int PathCount { get; }
    int DataCount { get; }
    IEnumerable<IGH_Goo> AllData(bool skipNulls);
    IList get_Branch(GH_Path path);
}

public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
{
    /// <summary>
    /// Paths stay in the order they were first added in this stub, while Grasshopper keeps a
    /// structure's paths sorted. So Paths, AllData and the "last branch" that Append uses can come
    /// out in a different order here.
    /// </summary>
    private readonly List<GH_Path> _paths = new List<GH_Path>();
    private readonly List<List<T>> _branches = new List<List<T>>();

    public IList<GH_Path> Paths => _paths.AsReadOnly();
    public int PathCount => _paths.Count;
    public int DataCount => _branches.Sum(b => b.Count);

    public void Clear()
    {
        _paths.Clear();
        _branches.Clear();
    }

    public List<T> EnsurePath(int index) => EnsurePath(new GH_Path(index));

    public List<T> EnsurePath(GH_Path path)
    {
        int at = _paths.IndexOf(path);
        if (at >= 0) return _branches[at];
        _paths.Add(path);
        _branches.Add(new List<T>());
        return _branches[_branches.Count - 1];
    }

    /// <summary>Appends to the last branch, or to {0} when there is none.</summary>
    public void Append(T data) => Append(data, _paths.Count > 0 ? _paths[_paths.Count - 1] : new GH_Path(0));
    public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
    public void AppendRange(IEnumerable<T> data) => AppendRange(data, _paths.Count > 0 ? _paths[_paths.Count - 1] : new GH_Path(0));
    public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

    public IEnumerable<IGH_Goo> AllData(bool skipNulls)
        => _branches.SelectMany(b => b).Where(item => !skipNulls || item != null).Cast<IGH_Goo>();

    public IList get_Branch(GH_Path path)
    {
        int at = _paths.IndexOf(path);
        return at >= 0 ? _branches[at] : null;
    }
}
