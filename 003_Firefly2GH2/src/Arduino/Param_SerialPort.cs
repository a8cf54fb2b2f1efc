using Grasshopper2.UI.Icon;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino
{
    /// <summary>
    /// A text input for the Uno read / write components' Port (indicator
    /// pseudonym: <b>Pr</b>). Its presets list the serial ports currently
    /// available on this machine; picking one enters the bare port name.
    /// </summary>
    [IoId("1b8b08a1-6ac3-4cfb-9e33-7c9dd1b21f63")]
    public sealed class Param_SerialPort : Grasshopper2.Parameters.Standard.TextParameter
    {
        public Param_SerialPort() : base(new("Port", "The serial port to communicate with (e.g. COM3 or /dev/cu.usbmodem1101)"))
        {
            UserName = "Pr";
            // An empty item keeps the input present before a port is chosen; Uno Write then warns
            // about the missing port.
            Set(string.Empty); // default item until connected
            RefreshPresets();
        }

        public Param_SerialPort(IReader reader) : base(reader) { }

        protected override IIcon IconInternal =>
            AbstractIcon.FromResource(nameof(Param_SerialPort), typeof(Param_SerialPort)) ?? base.IconInternal;

        // The presets refresh each time the value control is built, so ports
        // plugged in since then show up.
        public override Eto.Forms.Control CreateValueControl()
        {
            // Rebuilding presets here picks up ports attached since the last time the control
            // opened.
            RefreshPresets();
            return base.CreateValueControl();
        }

        private void RefreshPresets()
        {
            try
            {
                Presets.Clear();
                foreach (string display in Firefly2.Serial.SerialPortInfo.GetPortDisplayNames())
                    Presets.Add(display, "Serial port currently available on this machine.",
                                Firefly2.Serial.SerialPortInfo.StripDisplaySuffix(display));
            }
            catch { /* serial stack unavailable: an empty preset list, never a crash */ }
        }
    }
}
