/*
 * Finds the first embedded PNG resource whose name ends with the requested class name, decodes it,
 * and remembers the result per name under one lock, so repeat calls for a name never rescan the
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace Firefly2.GH1;

/// <summary>
/// Loads icons from embedded PNG resources, matching the manifest resource
/// name on its ".&lt;className&gt;.png" suffix. Results, misses included, are cached.
/// </summary>
internal static class ComponentIcons
{
    private static readonly object _gate = new();
    /// <summary>
    /// Keys ignore case, so "component_deadband" and "Component_Deadband" share one entry; a null
    /// value records a name with no usable icon.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> _cache = new(StringComparer.OrdinalIgnoreCase);

    public static Bitmap? Load(string className)
    {
        lock (_gate)
        {
            if (_cache.TryGetValue(className, out Bitmap? hit)) return hit;

            Bitmap? bitmap = null;
            try
            {
                Assembly assembly = typeof(ComponentIcons).Assembly;
                string suffix = "." + className + ".png";
                foreach (string id in assembly.GetManifestResourceNames())
                {
                    // The leading dot keeps "Foo.XDeadband.png" from matching a request for
                    // "Deadband".
                    if (!id.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) continue;
                    using Stream? stream = assembly.GetManifestResourceStream(id);
                    if (stream is not null) bitmap = new Bitmap(stream);
                    // Stops at the first match even if its stream is null, so later resources with
                    // the same suffix are never tried.
                    break;
                }
            }
            catch { }

            // A thrown decode leaves bitmap null, and that null is stored too.
            _cache[className] = bitmap;
            return bitmap;
        }
    }
}
