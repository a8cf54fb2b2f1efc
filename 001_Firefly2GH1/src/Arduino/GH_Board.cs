/*
 * Wraps a serial port name as Grasshopper data. A board is valid only when the name is not blank,
 * and ToString checks for a live session on that port to describe it. Write and Read persist just
 * the name, under the "port" key.
 */
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Firefly2.Serial.Firmata2;

namespace Firefly2.GH1.Arduino
{
  /// <summary>
  /// A microcontroller board running the Firefly Firmata 2, identified by the name of its serial port.
  /// </summary>
  public sealed class GH_Board : GH_Goo<string>
  {
    /// <summary>An empty board: no port selected.</summary>
    public GH_Board()
    {
      Value = string.Empty;
    }

    public GH_Board(string portName)
    {
      // A null name becomes empty, so the constructors never leave Value null.
      Value = portName ?? string.Empty;
    }

    public override bool IsValid => !string.IsNullOrWhiteSpace(Value);
    public override string TypeName => "Board";
    public override string TypeDescription => "A microcontroller board running the Firefly Firmata 2 over a serial port.";

    public override IGH_Goo Duplicate() => new GH_Board(Value);

    public override string ToString()
    {
      if (!IsValid) return "No board";
      var session = BoardSessionManager.Find(Value, null);
      // The text shows whether a session exists for this port at the moment ToString runs.
      return session != null ? Value + " - " + session.DescribeShort() : Value + " (not connected)";
    }

    public override bool Write(GH_IWriter writer)
    {
      writer.SetString("port", Value ?? string.Empty);
      return true;
    }

    public override bool Read(GH_IReader reader)
    {
      // A missing key gives an empty board, which IsValid then reports as invalid.
      Value = reader.ItemExists("port") ? reader.GetString("port") : string.Empty;
      return true;
    }
  }
}
