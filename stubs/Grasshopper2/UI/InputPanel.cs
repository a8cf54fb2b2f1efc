// Stands in for Grasshopper 2 (Grasshopper2.UI.InputPanel): written from the plug-in's call sites, not from Grasshopper's source.
using Grasshopper2.UI.Toolbar;

namespace Grasshopper2.UI.InputPanel;

/// <summary>The panel of a selected object: named categories, each holding value controls and toolbars.</summary>
public sealed class InputPanel
{
    private readonly List<InputCategory> _categories = new();
    private InputCategory? _current;

    public IReadOnlyList<InputCategory> Categories => _categories;

    /// <summary>Starts a category; what is added until the result is disposed goes into it.</summary>
    public IDisposable BeginCategory(string name)
    {
        var outer = _current;
        _current = new InputCategory(name);
        _categories.Add(_current);
        return new End(() => _current = outer);
    }

    public Bar AddBar(bool vertical = false)
    {
        var bar = new Bar();
        Current.Items.Add(bar);
        return bar;
    }

    public void AddControl(Eto.Forms.Control control) => Current.Items.Add(control);

    private InputCategory Current
    {
        get
        {
            if (_current is null) BeginCategory(string.Empty);
            return _current!;
        }
    }

    private sealed class End(System.Action end) : IDisposable
    {
        public void Dispose() => end();
    }
}

/// <summary>A named part of an input panel; its items are <see cref="Bar"/>s and Eto controls.</summary>
public sealed class InputCategory(string name)
{
    public string Name { get; } = name;

    public List<object> Items { get; } = new();
}
