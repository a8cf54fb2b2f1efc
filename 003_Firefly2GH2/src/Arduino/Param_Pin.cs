using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Firefly2.Serial.Firmata2;
using Grasshopper2.Doc;
using Grasshopper2.UI.Icon;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino
{
    /// <summary>
    /// The pins parameter (indicator pseudonym: <b>Pn</b>). Its value panel shows
    /// one checkbox per pin that the connected board's capability report lists for
    /// the required mode (or one per motor slot for the "m" prefix). Pins already
    /// used elsewhere are shown disabled and marked "(in use)".
    ///
    /// With multi-select, ticked pins are used in the order they were ticked and,
    /// when more than one is ticked, carry a pick-order badge. With single-select,
    /// ticking a pin clears the others. Picks persist with the parameter and are
    /// set as its value; integers can also be wired in.
    /// </summary>
    [IoId("7d40e9b6-3f15-48c2-a8d9-b62f01c74a3e")]
    public sealed class Param_Pin : Grasshopper2.Parameters.Standard.IntegerParameter
    {
        private const string ModeKey  = "FireflyRequiredMode";
        private const string PrefixKey = "FireflyPinPrefix";    // "d" | "m"
        /// <summary>
        /// Stored as text because the pick order matters and CustomValues holds one value per key.
        /// </summary>
        private const string PicksKey = "FireflyPickedPins";    // comma-separated pins, in pick order
        private const string MultiKey = "FireflyMultiSelect";   // multi-select checkboxes vs. single-select only

        /// <param name="requiredMode">Hardware mode a pin must support, as named in the board's capability report.</param>
        /// <param name="pinPrefix">"d" for board pins, "m" for motor slots.</param>
        /// <param name="multiSelect">
        /// True (default) for multi-select checkboxes with pick-order badges;
        /// false for single-select, where ticking a pin clears the others.
        /// </param>
        public Param_Pin(string requiredMode, string pinPrefix, bool multiSelect = true)
            : base(new("Pins", "The board pin(s) to use. Tick pins in the value panel (they are used in the order you tick them), or wire in integers."), Grasshopper2.Parameters.Access.Twig)
        {
            UserName = "Pn";
            // Mode, prefix and selection style are stored in CustomValues so they survive save and
            // reload via the reader constructor.
            CustomValues.Set(ModeKey, requiredMode);
            CustomValues.Set(PrefixKey, pinPrefix);
            CustomValues.Set(MultiKey, multiSelect);
        }

        public Param_Pin(IReader reader) : base(reader) { }

        public string RequiredMode => CustomValues.Get(ModeKey, "dout");
        public string PinPrefix    => CustomValues.Get(PrefixKey, "d");
        public bool MultiSelect    => CustomValues.Get(MultiKey, true);

        protected override IIcon IconInternal =>
            AbstractIcon.FromResource(nameof(Param_Pin), typeof(Param_Pin)) ?? base.IconInternal;

        // Replace the value control with the pins checklist; fall back to the
        // base control if the checklist cannot be built.
        public override Control CreateValueControl()
        {
            // Any failure while reading the board falls back to the plain integer control.
            try { return CreateChecklist(); }
            catch { return base.CreateValueControl(); }
        }

        private Control CreateChecklist()
        {
            var session = FindSession(out bool boardChosen);
            if (!boardChosen)
                return Frame(new Label { Text = "Connect a board to the Board input first." });
            if (session is null)
                return Frame(new Label { Text = "The board is not connected." });

            var capabilities = session.Protocol.Capabilities;
            if (capabilities is null)
                return Frame(new Label { Text = "Connecting to the board…" });

            var picked = PickedPins();
            var stack = new StackLayout { Orientation = Orientation.Vertical, Spacing = 2 };
            var boxes = new List<(CheckBox Box, int Pin, Label Badge)>();

            foreach (var entry in capabilities.Supporting(RequiredMode))
            {
                string name = entry.Name;
                // Accepts only names of the prefix followed by a digit and an integer, e.g. "d13"
                // gives 13; other capability entries are skipped.
                if (name.Length <= PinPrefix.Length
                    || !name.StartsWith(PinPrefix, StringComparison.Ordinal)
                    || name[PinPrefix.Length] < '0' || name[PinPrefix.Length] > '9'
                    || !int.TryParse(name.Substring(PinPrefix.Length), out int pin))
                    continue;

                bool isPicked = picked.Contains(pin);
                // Picked pins are never marked in use, so the user can always untick their own
                // pins; the parent component's own claims never count against it.
                bool inUse = !isPicked && session.WouldConflict((ParentObject as Grasshopper2.Components.Component)?.InstanceId ?? Guid.Empty, name, RequiredMode);
                var box = new CheckBox
                {
                    Text = inUse ? entry.DisplayName + "  (in use)" : entry.DisplayName,
                    Checked = isPicked,
                    Enabled = !inUse
                };
                var badge = new Label();
                boxes.Add((box, pin, badge));
                stack.Items.Add(new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Items = { box, badge }
                });
            }

            if (boxes.Count == 0)
                return Frame(new Label
                {
                    Text = PinPrefix == "m" ? "This board has no motor slots." : "This board has no " + RequiredMode + "-capable pins."
                });

            var available = new HashSet<int>(boxes.Select(b => b.Pin));
            // Drops saved picks the current board does not offer, so badges number only visible
            // pins.
            var order = PickedPinsOrdered().Where(available.Contains).ToList();

            // Give every badge the width of the widest possible one so rows line up.
            if (MultiSelect)
            {
                // Only enabled boxes can be picked, so the widest badge is the one at their count.
                var badges = boxes.Where(b => b.Box.Enabled).Select(b => b.Badge).ToList();
                if (badges.Count > 1)
                {
                    var font = SystemFonts.Default();
                    int width = 0;
                    for (int i = 0; i < badges.Count; i++)
                        width = Math.Max(width, (int)Math.Ceiling(font.MeasureString(PickBadge(i)).Width));
                    foreach (var badge in badges)
                        badge.Width = width;
                }
            }

            void RefreshBadges()
            {
                foreach (var (_, pin, badge) in boxes)
                {
                    int position = order.IndexOf(pin);
                    // Badges appear only with two or more picks; one pick needs no order.
                    badge.Text = position >= 0 && MultiSelect && order.Count > 1 ? PickBadge(position) : string.Empty;
                }
            }

            RefreshBadges();
            // Guards against the recursive CheckedChanged events raised while unticking the others
            // in single-select.
            bool adjusting = false;

            foreach (var (box, pin, _) in boxes)
            {
                box.CheckedChanged += (sender, e) =>
                {
                    if (adjusting)
                        return;
                    if (!MultiSelect && box.Checked == true)
                    {
                        adjusting = true;
                        foreach (var other in boxes)
                            if (other.Box != box)
                                other.Box.Checked = false;
                        adjusting = false;
                        // In single-select the order is cleared so only the newly ticked pin
                        // remains.
                        order.Clear();
                    }
                    // Removing then re-adding moves a re-ticked pin to the end, keeping the list
                    // in tick order.
                    order.Remove(pin);
                    if (box.Checked == true)
                        order.Add(pin);
                    RefreshBadges();
                    ApplyPicks(order);
                };
            }

            return Frame(stack);
        }

        // Outlined like the enabled Board control so the two read as the same
        // active face: a 1px ControlText-blended border over an all-sides
        // padded panel.
        private static Control Frame(Control content)
        {
            var inner = new Panel
            {
                Content = content,
                Padding = 6,
                BackgroundColor = SystemColors.Control
            };
            // The outer panel's 1px padding shows its colour as the border around the inner panel.
            return new Panel
            {
                Content = inner,
                Padding = 1,
                BackgroundColor = Blend(SystemColors.Control, SystemColors.ControlText, 0.55f)
            };
        }

        private static Color Blend(Color a, Color b, float t)
            => new Color(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, 1f);

        // The session comes from the parent component's Board input. When that
        // input is not wired, its own text names the board; when it is wired,
        // the single live session is used (several live sessions are ambiguous).
        private Firefly2.Serial.Firmata2.BoardSession? FindSession(out bool boardChosen)
        {
            boardChosen = false;
            Grasshopper2.Parameters.AbstractParameter? portParam = null;
            if (ParentObject is Grasshopper2.Components.Component comp)
            {
                for (int i = 0; i < comp.Parameters.InputCount; i++)
                    if (comp.Parameters.Input(i) is Param_Board)
                    { portParam = comp.Parameters.Input(i); break; }
            }
            if (portParam is null)
                return null;

            string? typed = FirstPersistentText(portParam);
            // A wired input's value is unknown until solved, so its typed text is ignored.
            bool wired = portParam.Inputs.Count > 0;

            if (!wired && !string.IsNullOrWhiteSpace(typed))
            {
                boardChosen = true;
                return BoardSessionManager.Find(typed, (ParentObject as Grasshopper2.Components.Component)?.Document);
            }
            if (!wired)
                return null;
            boardChosen = true;

            // Wired input: with exactly one live session the board is unambiguous.
            var live = BoardSessionManager.ActiveSessions;
            // Zero or several live sessions return null, shown as "not connected".
            if (live.Count != 1)
                return null;
            return live[0];
        }

        private static string? FirstPersistentText(Grasshopper2.Parameters.AbstractParameter parameter)
        {
            try
            {
                // Returns the first non-blank text in any twig; a read failure is treated as no
                // text.
                foreach (var twig in parameter.PersistentDataWeak.AllTwigs)
                    for (int i = 0; i < twig.ItemCount; i++)
                        if (twig.ItemAt(i) is string s && !string.IsNullOrWhiteSpace(s))
                            return s;
            }
            catch { }
            return null;
        }

        // ① … ⑨ for the first nine picks, then (10), (11), …
        private static string PickBadge(int position)
            => position < "①②③④⑤⑥⑦⑧⑨".Length ? "①②③④⑤⑥⑦⑧⑨"[position].ToString() : $"({position + 1})";

        // Persist the picks in order, set them as the value, then Solve so the
        // change registers right away.
        private void ApplyPicks(List<int> order)
        {
            var pins = order.ToArray();
            // Saved as comma-separated text, e.g. picks 5 then 3 give "5,3".
            CustomValues.Set(PicksKey, string.Join(",", pins));
            Set(pins);
            Expire();
            // Starts a solution so the new picks take effect without another edit.
            Document?.Solution.Start(SolutionMode.Default);
        }

        private HashSet<int> PickedPins() => new HashSet<int>(PickedPinsOrdered());
        private List<int> PickedPinsOrdered()
        {
            var set = new List<int>();
            // Blank or unparsable tokens and duplicates are dropped, keeping the first
            // occurrence's order.
            foreach (var token in CustomValues.Get(PicksKey, string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                if (int.TryParse(token, out var pin) && !set.Contains(pin))
                    set.Add(pin);
            return set;
        }
    }
}
