// Stands in for Grasshopper 1 (Grasshopper, Grasshopper.GUI, Grasshopper.Kernel.Special): the component server that
// loads a plug-in assembly, the settings and the drawing helpers the project calls, written from its call sites.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_ComponentServer ComponentServer { get; } = new GH_ComponentServer();
    }

    public static class CentralSettings
    {
        private static bool _canvasFullNames;

        /// <summary>Whether the canvas shows full names instead of nicknames; a change raises <see cref="CanvasFullNamesChanged"/>.</summary>
        public static bool CanvasFullNames
        {
            get => _canvasFullNames;
            set
            {
                if (_canvasFullNames == value) return;
                _canvasFullNames = value;
                CanvasFullNamesChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static event EventHandler CanvasFullNamesChanged;
    }

    /// <summary>A document object type the server can create: its GUID and display name.</summary>
    public sealed class GH_ObjectProxy
    {
        internal GH_ObjectProxy(IGH_DocumentObject prototype)
        {
            Guid = prototype.ComponentGuid;
            Name = prototype.Name;
            Type = prototype.GetType();
        }

        public Guid Guid { get; }
        public string Name { get; }
        public Type Type { get; }
    }

    public sealed class GH_ComponentServer
    {
        public List<GH_AssemblyInfo> Libraries { get; } = new List<GH_AssemblyInfo>();
        public List<GH_ObjectProxy> ObjectProxies { get; } = new List<GH_ObjectProxy>();
        public Dictionary<Guid, IGH_UpgradeObject> Upgraders { get; } = new Dictionary<Guid, IGH_UpgradeObject>();
        public Dictionary<string, Bitmap> CategoryIcons { get; } = new Dictionary<string, Bitmap>();
        public Dictionary<string, char> CategorySymbolNames { get; } = new Dictionary<string, char>();
        public Dictionary<string, string> CategoryShortNames { get; } = new Dictionary<string, string>();

        /// <summary>
        /// Loads a plug-in: runs its GH_AssemblyPriority classes first (an Abort stops the load), then records its
        /// GH_AssemblyInfo, every public document object by GUID and every upgrader by the GUID it upgrades from.
        /// </summary>
        public bool LoadAssembly(Assembly assembly)
        {
            var types = assembly.GetExportedTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            foreach (var type in types.Where(typeof(GH_AssemblyPriority).IsAssignableFrom))
                if (((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad() == GH_LoadingInstruction.Abort) return false;
            foreach (var type in types)
            {
                if (typeof(GH_AssemblyInfo).IsAssignableFrom(type))
                    Libraries.Add((GH_AssemblyInfo)Activator.CreateInstance(type));
                else if (typeof(IGH_DocumentObject).IsAssignableFrom(type))
                    ObjectProxies.Add(new GH_ObjectProxy((IGH_DocumentObject)Activator.CreateInstance(type)));
                else if (typeof(IGH_UpgradeObject).IsAssignableFrom(type))
                {
                    var upgrader = (IGH_UpgradeObject)Activator.CreateInstance(type);
                    Upgraders[upgrader.UpgradeFrom] = upgrader;
                }
            }
            return true;
        }

        /// <summary>A new instance of the object type with this GUID, or null.</summary>
        public IGH_DocumentObject EmitObject(Guid id)
        {
            var proxy = ObjectProxies.FirstOrDefault(p => p.Guid == id);
            return proxy == null ? null : (IGH_DocumentObject)Activator.CreateInstance(proxy.Type);
        }

        public void AddCategoryIcon(string category, Bitmap icon) => CategoryIcons[category] = icon;
        public void AddCategorySymbolName(string category, char symbol) => CategorySymbolNames[category] = symbol;
        public void AddCategoryShortName(string category, string shortName) => CategoryShortNames[category] = shortName;
    }
}

namespace Grasshopper.GUI
{
    public static class GH_GraphicsUtil
    {
        /// <summary>The stand-in draws at 100 %.</summary>
        public static float UiScale => 1f;
    }

    public static class GH_FontServer
    {
        public static Font Standard { get; } = new Font(FontFamily.GenericSansSerif, 8.25f);

        public static int StringWidth(string text, Font font) => TextRenderer.MeasureText(text, font).Width;
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_Timer
    {
        /// <summary>While true, timers and scheduled components do not trigger solutions.</summary>
        public static bool GlobalTimerBlock { get; set; }
    }
}
