using System;
using System.Linq;
using Eto.Forms;
using Firefly2.Serial.Firmata2;
using Grasshopper2.UI.Icon;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino
{
    /// <summary>
    /// The board parameter (indicator pseudonym: <b>Bd</b>). A text input naming
    /// the serial port of a board running the Firefly Firmata 2. Its presets list
    /// the boards currently connected in this session, and it defaults to an empty
    /// item until connected.
    /// </summary>
    [IoId("c25f81d4-0a97-4e36-bd18-73c9f04a6e52")]
    public sealed class Param_Board : Grasshopper2.Parameters.Standard.TextParameter
    {
        public Param_Board() : base(new("Board", "A microcontroller board running the Firefly Firmata 2 over a serial port."))
        {
            UserName = "Bd";
            // An empty item keeps the input from being missing before a board is chosen.
            Set(string.Empty); // default item until connected, like Param_SerialPort's
            RefreshPresets();
        }

        public Param_Board(IReader reader) : base(reader) { }

        protected override IIcon IconInternal =>
            AbstractIcon.FromResource(nameof(Param_Board), typeof(Param_Board)) ?? base.IconInternal;

        // Refresh the boards currently connected as presets each time the
        // control is (re)built — boards appear live.
        public override Control CreateValueControl()
        {
            RefreshPresets();
            return base.CreateValueControl();
        }

        private void RefreshPresets()
        {
            try
            {
                Presets.Clear();
                // Sorted case-insensitively by port so the preset order is stable between
                // rebuilds.
                foreach (var session in BoardSessionManager.ActiveSessions.OrderBy(s => s.PortName, StringComparer.OrdinalIgnoreCase))
                {
                    var id = session.Protocol.Identity;
                    // A null Identity means the session has not yet reported what board it is.
                    string label = id == null ? session.PortName + " (connecting…)" : $"{session.PortName} ({id.DisplayName})";
                    // The preset value is the bare port name; the board name shown is only the
                    // label.
                    Presets.Add(label, "Board currently connected in this session.", session.PortName);
                }
            }
            catch { /* the serial stack failed to load */ }
        }

    }
}
