// Stands in for Grasshopper 2 (Grasshopper2.UI.Toolbar): written from the plug-in's call sites, not from Grasshopper's source.
using Grasshopper2.UI.Icon;

namespace Grasshopper2.UI.Toolbar;

/// <summary>How a toolbar item shows itself.</summary>
public enum IconTextStyle
{
    /// <summary>Its icon, when it has one, beside its name.</summary>
    IconAndText,
    /// <summary>Its name.</summary>
    Text,
    /// <summary>Its name and never the icon.</summary>
    TextOnly,
    /// <summary>Its name, never the icon, inside a border.</summary>
    TextOnlyWithBorder
}

/// <summary>An item of a toolbar.</summary>
public abstract class BarItem(Nomen nomen)
{
    public Nomen Nomen { get; } = nomen;
}

/// <summary>A row (or column) of toolbar items.</summary>
public sealed class Bar
{
    private readonly List<BarItem> _elements = new();

    public IEnumerable<BarItem> Elements => _elements;

    /// <summary>Adds a toggle of which one in the bar is on; <paramref name="callback"/> hears it turn on (true) and off (false).</summary>
    public RadioToggle AddRadioToggle(IIcon? icon, Nomen nomen, bool isActive, Action<bool> callback)
    {
        var toggle = new RadioToggle(this, nomen, isActive, callback);
        _elements.Add(toggle);
        return toggle;
    }
}

/// <summary>A toggle of a bar: clicking it turns it on and the bar's other toggles off.</summary>
public sealed class RadioToggle : BarItem
{
    private readonly Bar _bar;
    private readonly Action<bool> _callback;

    internal RadioToggle(Bar bar, Nomen nomen, bool isActive, Action<bool> callback) : base(nomen)
    {
        _bar = bar;
        IsActive = isActive;
        _callback = callback;
    }

    public bool IsActive { get; private set; }

    public IconTextStyle Style { get; set; } = IconTextStyle.IconAndText;

    public bool HasBorder => Style == IconTextStyle.TextOnlyWithBorder;

    /// <summary>What the toggle shows as text.</summary>
    public string Caption => HasBorder ? $"[{Nomen.Name}]" : Nomen.Name;

    public void Click()
    {
        if (IsActive) return;
        foreach (var other in _bar.Elements.OfType<RadioToggle>().Where(t => t.IsActive))
        {
            other.IsActive = false;
            other._callback(false);
        }
        IsActive = true;
        _callback(true);
    }
}
