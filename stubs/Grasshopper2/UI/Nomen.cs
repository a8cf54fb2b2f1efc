// Stands in for Grasshopper 2 (Grasshopper2.UI): written from the plug-in's call sites, not from Grasshopper's source.
namespace Grasshopper2.UI;

/// <summary>Where an object is listed among its toolbar section's objects: the ranks in the order declared here.</summary>
public enum Rank
{
    Main,
    PreChoice,
    Normal,
    Level21
}

/// <summary>The names of an object or a toolbar item: its name and description, and where it is listed.</summary>
public sealed class Nomen
{
    public Nomen(string name, string info, string chapter = "", string section = "", int order = 0, Rank rank = Rank.Normal)
    {
        Name = name;
        Info = info;
        Chapter = chapter;
        Section = section;
        Order = order;
        Rank = rank;
    }

    public string Name { get; }
    public string Info { get; }
    /// <summary>The toolbar tab.</summary>
    public string Chapter { get; }
    /// <summary>The panel within the tab.</summary>
    public string Section { get; }
    public int Order { get; }
    public Rank Rank { get; }

    internal Nomen WithName(string name, string info) => new(name, info, Chapter, Section, Order, Rank);

    public override string ToString() => Name;
}
