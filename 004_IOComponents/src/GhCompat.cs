using System.Reflection;
using System.Threading;
using Grasshopper.Kernel;

namespace IOComponents
{
    /// <summary>
    /// Soft-binding shims for properties absent on older Grasshopper builds.
    /// Resolved lazily via reflection so the project builds against either version.
    /// </summary>
    internal static class GhCompat
    {
        #region cached PropertyInfo handles

        /// <summary>
        /// Each handle is null when the running Grasshopper build lacks that property, and every
        /// use below checks for null before touching it.
        /// </summary>
        private static readonly PropertyInfo AbortTokenProperty =
            typeof(GH_Document).GetProperty("AbortToken", BindingFlags.Public | BindingFlags.Instance);

        private static readonly PropertyInfo MinimumProperty =
            typeof(Grasshopper.Kernel.Parameters.Param_Number).GetProperty("Minimum", BindingFlags.Public | BindingFlags.Instance);

        private static readonly PropertyInfo MaximumProperty =
            typeof(Grasshopper.Kernel.Parameters.Param_Number).GetProperty("Maximum", BindingFlags.Public | BindingFlags.Instance);

        private static readonly PropertyInfo ValidateProperty =
            typeof(Grasshopper.Kernel.Parameters.Param_Number).GetProperty("Validate", BindingFlags.Public | BindingFlags.Instance);

        #endregion

        #region soft bindings

        /// <summary>Returns <c>document.AbortToken</c> where the property exists, otherwise <see cref="CancellationToken.None"/>.</summary>
        public static CancellationToken GetAbortToken(GH_Document document)
        {
            // A null document, an absent property or a non-token value all fall back to None,
            // which is never cancelled.
            if (document != null && AbortTokenProperty?.GetValue(document) is CancellationToken token)
                return token;
            return CancellationToken.None;
        }

        /// <summary>
        /// Copies the Minimum / Maximum / Validate settings from one Number param to another.
        /// No-op where the properties are absent.
        /// </summary>
        public static void CopyNumberConstraints(
            Grasshopper.Kernel.Parameters.Param_Number source,
            Grasshopper.Kernel.Parameters.Param_Number target)
        {
            // The presence of Minimum gates the whole copy. Maximum and Validate are still
            // null-checked one by one. Source and target must both be non-null once the properties
            // exist.
            if (MinimumProperty == null) return;

            MinimumProperty.SetValue(target, MinimumProperty.GetValue(source));
            MaximumProperty?.SetValue(target, MaximumProperty.GetValue(source));
            ValidateProperty?.SetValue(target, ValidateProperty.GetValue(source));
        }

        #endregion
    }
}
