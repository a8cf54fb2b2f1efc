// Stands in for Grasshopper 2 (Grasshopper2.UI.Icon): written from the plug-in's call sites, not from Grasshopper's source.
using Eto.Drawing;

namespace Grasshopper2.UI.Icon;

/// <summary>An icon.</summary>
public interface IIcon
{
}

/// <summary>Icons from a bitmap, an embedded resource or a short text.</summary>
public abstract class AbstractIcon : IIcon
{
    /// <summary>
    /// The embedded PNG named <paramref name="name"/> (".{name}.png" at the end of the manifest resource name) in the
    /// assembly of <paramref name="anchorType"/>, or null when there is none.
    /// </summary>
    public static IIcon? FromResource(string name, Type anchorType) =>
        anchorType.Assembly.GetManifestResourceNames()
            .Any(n => n.EndsWith("." + name + ".png", StringComparison.OrdinalIgnoreCase)) ? new Made() : null;

    public static IIcon FromBitmap(Bitmap bitmap) => new Made();

    /// <summary>An icon showing <paramref name="text"/>, for objects without an icon of their own.</summary>
    internal static IIcon FromText(string text) => new Made();

    private sealed class Made : AbstractIcon
    {
    }
}
