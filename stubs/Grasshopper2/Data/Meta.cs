// Stands in for Grasshopper 2 (Grasshopper2.Data.Meta): written from the plug-in's call sites, not from Grasshopper's source.
namespace Grasshopper2.Data.Meta;

/// <summary>Values attached to one item of a twig.</summary>
public sealed class MetaData
{
}
