using System.Drawing;
using System.Reflection;

namespace IOComponents
{
    /// <summary>
    /// Loads image resources from the assembly's embedded manifest.
    /// </summary>
    internal static class CoreResources
    {
        #region icon fields

        /// <summary>
        /// Each cache holds a bitmap only after a successful load; a null result is never stored,
        /// so a missing resource is searched for again on every access.
        /// </summary>
        private static Bitmap _insertParameter;
        private static Bitmap _removeParameter;
        private static Bitmap _useTasksOn;
        private static Bitmap _useTasksOff;

        #endregion

        #region icon loader

        /// <summary>
        /// Returns null when the assembly has no embedded resource with that name, so every icon
        /// property can yield null.
        /// </summary>
        private static Bitmap Load(string name)
        {
            using var stream = typeof(CoreResources).Assembly
                .GetManifestResourceStream($"Firefly2.Core.Resources.{name}.png");
            if (stream == null) return null;
            // A bitmap reads its stream for as long as it lives, so a copy that needs no stream is returned.
            using var image = new Bitmap(stream);
            return new Bitmap(image);
        }

        #endregion

        #region exposed icons

        public static Bitmap InsertParameter_24x24 => _insertParameter ?? (_insertParameter = Load("InsertParameter_24x24"));
        public static Bitmap RemoveParameter_24x24 => _removeParameter ?? (_removeParameter = Load("RemoveParameter_24x24"));
        public static Bitmap Object_UseTasks_On_20x20 => _useTasksOn ?? (_useTasksOn = Load("Object_UseTasks_On_20x20"));
        public static Bitmap Object_UseTasks_Off_20x20 => _useTasksOff ?? (_useTasksOff = Load("Object_UseTasks_Off_20x20"));

        #endregion
    }
}
