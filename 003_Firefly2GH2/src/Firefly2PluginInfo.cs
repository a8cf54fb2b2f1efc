using System;
using System.IO;
using System.Reflection;
using Eto.Drawing;
using Firefly2.Serial;
using Grasshopper2.Framework;
using Grasshopper2.UI.Icon;

namespace Firefly2.GH2;

/// <summary>
/// The Firefly 2 Grasshopper plugin — anchors Grasshopper's assembly scan and
/// load lifecycle, supplies the plugin logo and installs the bundled Arduino sketch.
/// </summary>
public sealed class Firefly2PluginInfo : Plugin
{
    // This plugin's component + docs logo, cached once. Firefly2Logo.png is embedded
    // and resolved straight from the assembly's manifest resources.
    public Firefly2PluginInfo() => Icon = LoadLogo();

    public override IIcon? Icon { get; }

    /// <summary>
    /// Tries the named icon resource first and falls back to any embedded PNG. Returns null when
    /// neither is found or any step throws.
    /// </summary>
    private static IIcon? LoadLogo()
    {
        try
        {
            IIcon? icon = AbstractIcon.FromResource("Firefly2Logo", typeof(Firefly2PluginInfo));
            if (icon is not null) return icon;

            // Fallback: a single embedded PNG stretched to every size.
            Assembly assembly = typeof(Firefly2PluginInfo).Assembly;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                // The leading dot matches the file name exactly after its namespace prefix,
                // ignoring case, so a resource merely ending in "…Firefly2Logo.png" is skipped.
                if (!name.EndsWith(".Firefly2Logo.png", StringComparison.OrdinalIgnoreCase)) continue;
                using Stream? stream = assembly.GetManifestResourceStream(name);
                if (stream is not null) return AbstractIcon.FromBitmap(new Bitmap(stream));
            }
        }
        catch
        {
            // A missing logo must never keep the plugin from loading.
        }

        return null;
    }

    public override void OnLoaded()
    {
        // The base load handling runs before the sketch install.
        base.OnLoaded();

        // Install/update the bundled Firefly 2 sketch into the Arduino IDE's sketchbook.
        ArduinoSketchInstaller.EnsureInstalled(typeof(Firefly2PluginInfo).Assembly);
    }
}
