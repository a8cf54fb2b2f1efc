using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;
using System.Linq;

namespace IOComponents
{
    /// <summary>
    /// GH_PersistentParam Extension
    /// </summary>
    public static class GH_PersistentParamExtension
    {
        /// <summary>
        /// Make an empty branch in the persistent data of the paramater
        /// </summary>
        internal static GH_PersistentParam<T> SetEmptyValue<T>(this GH_PersistentParam<T> param) where T : class, IGH_Goo
        {
            // EnsurePath(0) leaves one empty branch at {0} rather than no branches, so the
            // parameter holds a path with zero items.
            param.PersistentData.Clear();
            param.PersistentData.EnsurePath(0);
            return param;
        }

        /// <summary>
        /// Make a default value in the persistent data of the paramater
        /// </summary>
        internal static GH_PersistentParam<T> SetDefaultValue<T>(this GH_PersistentParam<T> param, T value) where T : class, IGH_Goo
        {
            param.PersistentData.Clear();
            param.PersistentData.Append(value);
            return param;
        }

        /// <summary>
        /// Make a default value in the persistent data of the paramater
        /// </summary>
        public static GH_PersistentParam<T> SetDefaultValue<T>(this GH_PersistentParam<T> param, Object value) where T : class, IGH_Goo, new()
        {
            // A value that is already a T is stored as is. Anything else goes through CastFrom on
            // a new T, and a failure throws before the data is cleared.
            var goo = value as T;
            if (goo == null)
            {
                goo = new T();
                if (!goo.CastFrom(value))
                    throw new InvalidCastException();
            }

            param.PersistentData.Clear();
            param.PersistentData.Append(goo);
            return param;
        }

        /// <summary>
        /// Make a default value in the persistent data of the paramater
        /// </summary>
        public static GH_PersistentParam<T> SetDefaultValue<T>(this GH_PersistentParam<T> param, IGH_Goo value) where T : class, IGH_Goo
        {
            // No conversion happens here: a null value or a goo of another type throws
            // InvalidCastException, and the existing data stays as it was.
            var goo = value as T;
            if (goo == null)
                throw new InvalidCastException();

            param.PersistentData.Clear();
            param.PersistentData.Append(goo);
            return param;
        }

        /// <summary>
        /// Make a default value in the persistent data of the paramater
        /// </summary>
        public static GH_PersistentParam<T> SetDefaultValues<T>(this GH_PersistentParam<T> param, params Object[] value) where T : class, IGH_Goo, new()
        {
            // Select is lazy, so the casts run inside AppendRange, after Clear. An unconvertible
            // element throws after the old data is gone and earlier elements may already be
            // appended.
            var results = value.Select(x =>
            {
                var goo = x as T;
                if (goo == null)
                {
                    goo = new T();
                    if (!goo.CastFrom(x))
                        throw new InvalidCastException();
                }
                return goo;
            });

            param.PersistentData.Clear();
            param.PersistentData.AppendRange(results);
            return param;
        }
    }
}
