// Stands in for Grasshopper 1 (Grasshopper.Kernel.Parameters, Grasshopper.Rhinoceros.Params): the primitive
// parameters the project registers, written from its call sites.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Integer : GH_PersistentParam<GH_Integer>
    {
        private readonly List<KeyValuePair<string, int>> _namedValues = new List<KeyValuePair<string, int>>();

        public Param_Integer() : base(new GH_InstanceDescription("Integer", "Int", "Integer numbers.", "Params", "Primitive")) { }

        /// <summary>
        /// This stub gives each primitive parameter a GUID of its own, not the one Grasshopper
        /// uses, so EmitObject and saved data here only match these GUIDs.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5f4a6c0e-3a5b-4f11-9d0c-2b7e1a6c9d01");

        public void ClearNamedValues() => _namedValues.Clear();
        public void AddNamedValue(string name, int value) => _namedValues.Add(new KeyValuePair<string, int>(name, value));

        /// <summary>Each named value is a menu item that stores its value; the stored one is checked.</summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            if (_namedValues.Count == 0) return;
            Menu_AppendSeparator(menu);
            var current = PersistentData.AllData(true).OfType<GH_Integer>().Select(g => (int?)g.Value).FirstOrDefault();
            foreach (var named in _namedValues)
            {
                int value = named.Value;
                Menu_AppendItem(menu, named.Key, (s, e) => SetFromMenu(new[] { new GH_Integer(value) }), SourceCount == 0, current == value);
            }
        }
    }

    public class Param_Number : GH_PersistentParam<GH_Number>
    {
        public Param_Number() : base(new GH_InstanceDescription("Number", "Num", "Floating point numbers.", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("5f4a6c0e-3a5b-4f11-9d0c-2b7e1a6c9d02");
    }

    public class Param_Boolean : GH_PersistentParam<GH_Boolean>
    {
        public Param_Boolean() : base(new GH_InstanceDescription("Boolean", "Bool", "Boolean values.", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("5f4a6c0e-3a5b-4f11-9d0c-2b7e1a6c9d03");
    }

    public class Param_String : GH_PersistentParam<GH_String>
    {
        public Param_String() : base(new GH_InstanceDescription("Text", "Txt", "Text.", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("5f4a6c0e-3a5b-4f11-9d0c-2b7e1a6c9d04");
    }
}

namespace Grasshopper.Rhinoceros.Params
{
    /// <summary>A text pattern; <see cref="MatchText"/> matches by wildcard (* any run of characters, ? one character).</summary>
    public class Param_MatchText : GH_PersistentParam<GH_String>
    {
        public Param_MatchText() : base(new GH_InstanceDescription("Match Text", "Match", "A text pattern.", "Params", "Primitive")) { }

        public override Guid ComponentGuid => new Guid("5f4a6c0e-3a5b-4f11-9d0c-2b7e1a6c9d05");

        public bool MatchText(string value, string pattern, bool ignoreCase, CultureInfo culture)
        {
            value ??= string.Empty;
            if (ignoreCase)
            {
                var text = (culture ?? CultureInfo.CurrentCulture).TextInfo;
                value = text.ToLower(value);
                pattern = text.ToLower(pattern);
            }
            return Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.Singleline);
        }
    }
}
