using System.IO.Ports;
using System.Runtime.InteropServices;

namespace Firefly2.Serial;

/// <summary>
/// SerialPort with async reading.
/// </summary>
public class SerialPortExtension : SerialPort
{
    /// <summary>
    /// The fixed dylib path resolves only on macOS. This is called only from the IsMacOS branch of
    /// the static constructor.
    /// </summary>
    [DllImport("/usr/lib/libSystem.dylib")]
    private static extern IntPtr dlopen(string path, int mode);

    private const int RTLD_NOW = 2;

    // Short read timeout on <see cref="StartAsyncSerialReading"/>'s
    // dedicated read thread, so that thread can notice the port is closing
    // without blocking forever inside the read.
    private const int ReadTimeoutMs = 100;

    static SerialPortExtension()
    {
        if (OperatingSystem.IsMacOS())
        {
            try
            {
                var pluginDirectory = Path.GetDirectoryName(typeof(SerialPortExtension).Assembly.Location);
                if (pluginDirectory is not null)
                    dlopen(Path.Combine(pluginDirectory, "libSystem.IO.Ports.Native.dylib"), RTLD_NOW);
            }
            catch
            {
            }
        }
    }

    public SerialPortExtension(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
    {
        PortName = portName;
        BaudRate = baudRate;
        DataBits = dataBits;
        Parity = parity;
        StopBits = stopBits;
        Handshake = Handshake.None;
        // DTR is asserted on open. Many USB boards reset when DTR rises, so opening the port can
        // restart the sketch.
        DtrEnable = true;
        NewLine = Environment.NewLine;
        // A high threshold keeps the base class's own event quiet. Data is delivered by ReadLoop
        // instead. Mono raises no such event and its setter throws NotImplementedException.
        try { ReceivedBytesThreshold = 1024; } catch (NotImplementedException) { }
        ReadTimeout = ReadTimeoutMs;
    }

    #region Async Read

    // SerialPort.DataReceived only fires once the buffer holds
    // <see cref="SerialPort.ReceivedBytesThreshold"/> bytes. This dedicated
    // read thread delivers every chunk almost immediately, independent of
    // that threshold or of baud rate, by blocking on the read with a short
    // timeout (<see cref="ReadTimeoutMs"/>) so it can also wind down once the
    // port closes/disposes. It is started explicitly rather than eagerly, so
    // only a port actually in use has a running read thread.
    private Thread? _readThread;
    private volatile bool _reading;

    /// <summary>
    /// Starts a background thread that continuously reads from this port
    /// and raises <see cref="DataReceived"/> for each chunk, regardless of
    /// <c>ReceivedBytesThreshold</c>. Idempotent; the caller is responsible
    /// for opening the port first (<see cref="SerialPort.Open"/>).
    /// </summary>
    public void StartAsyncSerialReading()
    {
        // Not locked, so two concurrent first calls could each start a thread. Callers reach it
        // only under the manager's gate.
        if (_reading) return;
        _reading = true;
        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "Firefly serial read " + PortName };
        _readThread.Start();
    }

    private void ReadLoop()
    {
        var buffer = new byte[4096];
        while (_reading)
        {
            byte[] data;
            try
            {
                var len = Read(buffer, 0, buffer.Length);
                // Copies the bytes into a fresh array, because the 4096-byte buffer is reused on
                // the next read while subscribers may keep the array they received.
                if (len <= 0) continue;
                data = new byte[len];
                Buffer.BlockCopy(buffer, 0, data, 0, len);
            }
            catch (TimeoutException)
            {
                // Normal: no data arrived this ReadTimeoutMs window. Loop
                // again so we can also notice _reading flip to false.
                continue;
            }
            catch (Exception)
            {
                // Port disposed/closed/unplugged out from under us - just wind
                // this down rather than spinning.
                break;
            }
            // A throwing subscriber must not end the read loop, so its exception is swallowed.
            try { OnDataReceived(data); }
            catch { }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Cleared before the base dispose, so the loop sees it once the pending read times out or
        // throws.
        _reading = false;
        base.Dispose(disposing);
    }

    public event EventHandler<DataReceivedArgs>? DataReceived;

    /// <summary>
    /// Raises the <see cref="DataReceived"/> event.
    /// </summary>
    public virtual void OnDataReceived(byte[] data)
    {
        DataReceived?.Invoke(this, new DataReceivedArgs { Data = data });
    }

    /// <summary>
    /// Declared but not used by this class's event, which uses
    /// EventHandler&lt;DataReceivedArgs&gt;.
    /// </summary>
    public delegate void DataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    #endregion Async Read
}

public class DataReceivedArgs : EventArgs
{
    public byte[]? Data
    {
        get;
        set;
    }
}
