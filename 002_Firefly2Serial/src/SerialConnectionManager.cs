using System.Collections.Generic;
using System.IO.Ports;

namespace Firefly2.Serial;

/// <summary>
/// A managed serial connection that can be shared by multiple plugin instances.
/// The underlying port is opened when first acquired and closed when the last
/// holder releases it (see <see cref="SerialConnectionManager.Open"/>).
/// </summary>
public sealed class SerialConnection : IDisposable
{
    private readonly SerialPortExtension _port;
    private int _refCount;
    private bool _disposed;

    public string PortName { get; }
    public int BaudRate { get; private set; }
    public bool IsOpen => !_disposed && _port.IsOpen;

    /// <summary>
    /// Changes the port speed on the open port. The port keeps its data
    /// buffer across the change.
    /// </summary>
    public void ChangeBaudRate(int baudRate)
    {
        if (BaudRate == baudRate) return;
        // Setting BaudRate on an open port applies the new speed immediately. The recorded value
        // is updated only after that succeeds.
        _port.BaudRate = baudRate;
        BaudRate = baudRate;
    }

    /// <summary>Raised on the serial receive thread for every received chunk.</summary>
    public event EventHandler<DataReceivedArgs>? DataReceived;

    internal SerialConnection(string portName, int baudRate)
    {
        PortName = portName;
        BaudRate = baudRate;
        _port = new SerialPortExtension(portName, baudRate, Parity.None, 8, StopBits.One);
        _port.DataReceived += OnPortDataReceived;
    }

    internal void Open()
    {
        if (_port.IsOpen) return;
        _port.Open();
        // The read thread is started only after the port is open, because Read on a closed port
        // throws and would end the loop at once.
        _port.StartAsyncSerialReading();
    }

    private void OnPortDataReceived(object? sender, DataReceivedArgs e) => DataReceived?.Invoke(this, e);

    public void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);

    public void Write(string text) => _port.Write(text);

    /// <summary>
    /// The reference count is changed only under SerialConnectionManager's gate, never
    /// concurrently.
    /// </summary>
    internal int AddRef() => ++_refCount;

    internal int Release() => --_refCount;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The handler is detached first, so a chunk arriving while closing is not forwarded to
        // subscribers.
        _port.DataReceived -= OnPortDataReceived;
        try
        {
            if (_port.IsOpen) _port.Close();
        }
        catch
        {
            // Ignore errors while closing.
        }
        // Disposing the port also clears _reading in SerialPortExtension, so the read thread exits
        // within one read timeout.
        _port.Dispose();
    }
}
/// <summary>
/// Shares serial connections between plugin instances so several instances
/// can use the same port. A port opens on first acquire and closes when the
/// last holder releases it.
/// </summary>
public static class SerialConnectionManager
{
    private static readonly object _gate = new();
    private static readonly Dictionary<string, SerialConnection> _connections = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Acquires a connection to <paramref name="portName"/>, opening it if
    /// this is the first holder. The caller must pair this with
    /// <see cref="Close"/>. Subsequent callers get the same instance, which
    /// keeps the baud rate it was first opened with.
    /// </summary>
    public static SerialConnection Open(string portName, int baudRate)
    {
        if (string.IsNullOrWhiteSpace(portName))
            throw new ArgumentException("Port name is null or empty.", nameof(portName));
        // The plugin list shows enriched names ("COM5 (Arduino Leonardo)",
        // "ttyACM0 (Pico)"); the port itself is opened by its plain name.
        portName = SerialPortInfo.StripDisplaySuffix(portName);

        lock (_gate)
        {
            // A later call with a different baud rate still receives the existing connection at
            // its original speed.
            if (!_connections.TryGetValue(portName, out var connection))
            {
                connection = new SerialConnection(portName, baudRate);
                try
                {
                    connection.Open();
                }
                catch
                {
                    // The failed connection is never added to the dictionary, so the next Open
                    // retries with a fresh port.
                    connection.Dispose();
                    throw;
                }
                // Registered only after a successful open, so the dictionary never holds an
                // unopened connection.
                _connections[portName] = connection;
            }

            connection.AddRef();
            return connection;
        }
    }

    /// <summary>
    /// Releases one reference to <paramref name="connection"/>; the port is
    /// closed and forgotten once the last reference is released.
    /// </summary>
    public static void Close(SerialConnection? connection)
    {
        if (connection is null) return;

        lock (_gate)
        {
            // Calling Close more than once for one acquire drives the count to zero or below and
            // closes the port for every holder.
            if (connection.Release() <= 0)
            {
                // Removal uses the plain name that Open stored, so it matches the same key.
                _connections.Remove(connection.PortName);
                connection.Dispose();
            }
        }
    }

    /// <summary>Serial port names, excluding the non-functional /dev/tty.* macOS entries.</summary>
    public static string[] GetPortNames()
    {
        // These are dropped because each macOS device also appears as /dev/cu.*, which is the
        // entry listed.
        return Array.FindAll(SerialPort.GetPortNames(), n => !n.StartsWith("/dev/tty.", StringComparison.Ordinal));
    }
}
