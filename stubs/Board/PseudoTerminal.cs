// Stands in for a board running the firmware: this half is the board's USB serial port, a
// pseudo-terminal set raw and linked at the path the project opens as its serial port.
namespace Firefly2.Stubs.Board;

using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// A raw pseudo-terminal whose slave side is linked at a path; the board reads and writes its
/// master side. The slave stays open here too, so the master keeps working between the host's
/// opens and closes.
/// </summary>
internal sealed class PseudoTerminal : IDisposable
{
    private const int O_RDWR = 2;
    private const int O_NOCTTY = 0x100;
    private const int TCSANOW = 0;
    private const int EINTR = 4;
    private const uint TCGETS2 = 0x802C542A;

    private readonly int _master;
    private readonly int _slave;
    private readonly object _writeLock = new();

    private PseudoTerminal(int master, int slave, string device, string link)
    {
        _master = master;
        _slave = slave;
        Device = device;
        Link = link;
    }

    /// <summary>The device the link points at, e.g. /dev/pts/3.</summary>
    public string Device { get; }

    public string Link { get; }

    public static PseudoTerminal Open(string link)
    {
        var master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
        {
            throw new IOException("Cannot open a pseudo-terminal (errno " + Marshal.GetLastWin32Error() + ").");
        }

        var device = Marshal.PtrToStringAnsi(ptsname(master))!;
        var slave = open(device, O_RDWR | O_NOCTTY);
        // cfmakeraw fills in a struct termios; 256 bytes hold it on every Linux architecture.
        var termios = new byte[256];
        if (slave < 0 || tcgetattr(slave, termios) != 0)
        {
            throw new IOException("Cannot open " + device + " (errno " + Marshal.GetLastWin32Error() + ").");
        }
        cfmakeraw(termios);
        tcsetattr(slave, TCSANOW, termios);

        // A link left behind by a run that was killed is replaced.
        File.Delete(link);
        File.CreateSymbolicLink(link, device);
        return new PseudoTerminal(master, slave, device, link);
    }

    /// <summary>The line speed the host set on the port in bits per second, read as Linux's struct termios2.</summary>
    public int Baud
    {
        get
        {
            var termios2 = new byte[44];
            return ioctl(_slave, TCGETS2, termios2) == 0 ? BitConverter.ToInt32(termios2, 40) : 0;
        }
    }

    /// <summary>Blocks until the host writes; returns the byte count, or 0 or less on an error.</summary>
    public int Read(byte[] buffer) => (int)read(_master, buffer, buffer.Length);

    public void Write(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        lock (_writeLock)
        {
            // A write may take only part of the line, or be interrupted before it takes any.
            while (bytes.Length > 0)
            {
                var written = (int)write(_master, bytes, bytes.Length);
                if (written > 0) bytes = bytes[written..];
                else if (Marshal.GetLastWin32Error() != EINTR) return;
            }
        }
    }

    public void Dispose()
    {
        try { File.Delete(Link); } catch (IOException) { }
        close(_slave);
        close(_master);
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int when, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int ioctl(int fd, nuint request, byte[] argument);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
}
