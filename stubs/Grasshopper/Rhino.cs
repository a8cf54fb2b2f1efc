// Stands in for RhinoCommon (Rhino, Rhino.Runtime, Rhino.Geometry), written from the project's call sites.
using System;
using System.Runtime.InteropServices;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>Raised by the host loop (<see cref="Grasshopper.Kernel.GH_Document.RunFor"/>) on its one thread.</summary>
        public static event EventHandler Idle;

        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Rhino.Runtime
{
    public static class HostUtils
    {
        public static bool RunningOnOSX => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        /// <summary>Reports an exception that a callback let escape; the host goes on.</summary>
        public static void ExceptionReport(Exception ex) => Console.Error.WriteLine(ex);
    }
}

namespace Rhino.Geometry
{
    // Three components import this namespace and use nothing from it; the type only makes the namespace exist.
    internal static class NamespaceMarker
    {
    }
}
