// Stands in for Grasshopper 2 (Grasshopper2.UI.Icon): written from the plug-in's call sites, not from Grasshopper's source.
using Eto.Drawing;

namespace Grasshopper2.UI.Icon;

/// <summary>An icon; its image is made when it is first drawn.</summary>
public interface IIcon
{
    Image Image { get; }
}

/// <summary>Icons from a bitmap, an embedded resource or a short text.</summary>
public abstract class AbstractIcon : IIcon
{
    private Image? _image;

    public Image Image => _image ??= Create();

    protected abstract Image Create();

    /// <summary>
    /// The embedded PNG named <paramref name="name"/> (".{name}.png" at the end of the manifest resource name) in the
    /// assembly of <paramref name="anchorType"/>, or null when there is none.
    /// </summary>
    public static IIcon? FromResource(string name, Type anchorType)
    {
        var assembly = anchorType.Assembly;
        string? resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith("." + name + ".png", StringComparison.OrdinalIgnoreCase));
        if (resource is null) return null;
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        byte[] bytes = copy.ToArray();
        return new Made(() => new Bitmap(new MemoryStream(bytes)));
    }

    public static IIcon FromBitmap(Bitmap bitmap) => new Made(() => bitmap);

    /// <summary>A 24 pixel icon showing <paramref name="text"/>, for objects without an icon of their own.</summary>
    internal static IIcon FromText(string text) => new Made(() =>
    {
        var bitmap = new Bitmap(24, 24, PixelFormat.Format32bppRgba);
        using var graphics = new Graphics(bitmap);
        graphics.DrawText(SystemFonts.Default(), Colors.Black, 1, 4, text);
        return bitmap;
    });

    private sealed class Made(Func<Image> create) : AbstractIcon
    {
        protected override Image Create() => create();
    }
}
