using System;
using Eto.Drawing;
using Eto.Forms;
using Firefly2.Serial;
using Grasshopper2.Doc;
using Grasshopper2.Undo;
using Grasshopper2.UI.Icon;
using Grasshopper2.UI.InputPanel;
using Grasshopper2.UI.Toolbar;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino
{
    /// <summary>
    /// An optional value's text filter. The input panel gets a toolbar of radio
    /// toggles for how values (serial port names, board names, …) are matched to
    /// the filter text:
    ///   Wildcard — glob: <c>*</c> any run of characters, <c>?</c> exactly one (the
    ///   default — so <c>*Arduino*</c> matches names containing "Arduino").
    ///   Contains / Starts / Ends — literal substring checks.
    ///   Regex — the filter text as a .NET regular expression.
    ///   Equals — the whole value must match the filter exactly.
    ///
    /// The method is persisted with the parameter and consumers match with
    /// <see cref="Matches"/>.
    /// </summary>
    [IoId("c4e1f0a2-3b56-4d89-9a1c-7e2b64d5f083")]
    public sealed class Param_MatchText : Grasshopper2.Parameters.Standard.TextParameter
    {
        private const string ModeKey = "FireflyMatchMode";

        public Param_MatchText()
            : base(new("Name", "An optional text filter. Empty matches everything; otherwise matched by the method chosen in the input panel (wildcard by default — use * and ?)."))
        {
            UserName = "Nm";
        }

        public Param_MatchText(IReader reader) : base(reader) { }

        /// <summary>The active match method. Defaults to Wildcard when unset.</summary>
        public TextMatchMode Mode
        {
            // Stored as an int under ModeKey so the method persists with the parameter; unset
            // reads as Wildcard.
            get => (TextMatchMode)CustomValues.Get(ModeKey, (int)TextMatchMode.Wildcard);
            set
            {
                // The early return avoids an Expire and a new solution when the same method is
                // chosen again.
                if (Mode == value)
                    return;
                CustomValues.Set(ModeKey, (int)value);
                // Expire makes downstream consumers rematch with the new method.
                Expire();
            }
        }

        /// <summary>True when <paramref name="value"/> matches this filter as <paramref name="pattern"/>.</summary>
        public bool Matches(string? value, string? pattern)
            => TextMatch.Matches(Mode, value, pattern, true);

        private static string Label(TextMatchMode mode) => mode switch
        {
            TextMatchMode.Wildcard => "Wildcard",
            TextMatchMode.Contains => "Contains",
            TextMatchMode.Regex => "Regex",
            TextMatchMode.Equals => "Equals",
            TextMatchMode.StartsWith => "Starts",
            TextMatchMode.EndsWith => "Ends",
            _ => mode.ToString()
        };

        private static string Hint(TextMatchMode mode) => mode switch
        {
            TextMatchMode.Wildcard => "Glob match: * is any run of characters, ? is one (e.g. *Arduino*).",
            TextMatchMode.Contains => "Match values that contain the text anywhere.",
            TextMatchMode.Regex => "Match with a .NET regular expression.",
            TextMatchMode.Equals => "Match the whole value exactly.",
            TextMatchMode.StartsWith => "Match values that begin with the text.",
            TextMatchMode.EndsWith => "Match values that end with the text.",
            _ => string.Empty
        };

        public override void AppendToInputPanel(InputPanel panel)
        {
            base.AppendToInputPanel(panel);
            using (panel.BeginCategory("Match Method"))
            {
                // Six methods split into two bars of three.
                AddBar(panel, TextMatchMode.Wildcard, TextMatchMode.Contains, TextMatchMode.Regex);
                AddBar(panel, TextMatchMode.Equals, TextMatchMode.StartsWith, TextMatchMode.EndsWith);
            }
        }

        private void AddBar(InputPanel panel, params TextMatchMode[] modes)
        {
            var bar = panel.AddBar(true);
            foreach (var mode in modes)
            {
                bar.AddRadioToggle(null, new(Label(mode), Hint(mode), "Method", "Match"), Mode == mode, state =>
                {
                    // Radio toggles also fire when they are switched off; only the newly chosen
                    // one acts.
                    if (!state)
                        return; // only act when this radio is chosen
                    if (Mode == mode)
                        return;
                    // The undo record must be added before Mode changes so it captures the old
                    // value.
                    AddUndoRecord(new VerbNoun("Match", "Method"), new Grasshopper2.Undo.Actions.PropertyAction(this, nameof(Mode), Effects.DocumentObject, true));
                    Mode = mode;
                    // Starts a solution right away so results follow the click without other
                    // edits.
                    Document?.Solution.Start(SolutionMode.Default);
                });
            }
            // show the method names as text (not just icons)
            foreach (var item in bar.Elements)
                ((RadioToggle)item).Style = IconTextStyle.TextOnly;
        }
    }
}
