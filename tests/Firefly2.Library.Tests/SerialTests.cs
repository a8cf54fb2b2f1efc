using System.Text;
using Firefly2.Serial;
using Xunit;

namespace Firefly2.Library.Tests;

public class SerialTests
{
    private static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void WriteEncoder_BuildsTheNineCodeLineInPinOrder()
    {
        var writes = new Dictionary<int, (int Value, WritePinMode Mode)>
        {
            [13] = (1, WritePinMode.Digital), [12] = (1, WritePinMode.None), [11] = (300, WritePinMode.Pwm),
            [10] = (90, WritePinMode.Servo), [9] = (-5, WritePinMode.Servo), [8] = (0, WritePinMode.Digital),
            [6] = (128, WritePinMode.Pwm), [5] = (5000, WritePinMode.Dac), [3] = (7, WritePinMode.Digital),
        };
        var codes = UnoWritePins.PinOrder.Select(pin => FirmataWriteEncoder.Encode(writes[pin].Value, writes[pin].Mode)).ToArray();
        Assert.Equal("10001,0,20255,30090,0,10000,20128,44095,10001\n", FirmataWriteEncoder.BuildLine(codes));
    }

    [Theory]
    [InlineData(1, WritePinMode.Digital, 13, "Digital HIGH on Pin 13")]
    [InlineData(0, WritePinMode.Digital, 8, "Digital LOW on Pin 8")]
    [InlineData(300, WritePinMode.Pwm, 11, "PWM 255 on Pin 11")]
    [InlineData(200, WritePinMode.Servo, 10, "Servo 180° on Pin 10")]
    [InlineData(5000, WritePinMode.Dac, 5, "DAC 4095 on Pin 5")]
    [InlineData(5, WritePinMode.None, 12, null)]
    [InlineData(-1, WritePinMode.Pwm, 3, null)]
    public void WriteEncoder_DescribesWhatIsSent(int value, WritePinMode mode, int pin, string? expected)
        => Assert.Equal(expected, FirmataWriteEncoder.Describe(value, mode, pin));

    [Fact]
    public void StreamParser_TakesOnlyCompleteNineIntegerLines()
    {
        var parser = new FirmataStreamParser();
        Assert.True(parser.Append(Bytes("1,2,3,4,5,6,7,8,9\r\n")));
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, parser.Snapshot());

        // A line split across chunks is parsed once complete.
        Assert.False(parser.Append(Bytes("10,20,30,")));
        Assert.True(parser.Append(Bytes("40,50,60,70,80,90\n")));
        Assert.Equal(new[] { 10, 20, 30, 40, 50, 60, 70, 80, 90 }, parser.Snapshot());

        // Bad lines leave the snapshot as it was; extra fields are ignored.
        Assert.False(parser.Append(Bytes("1,2,x,4,5,6,7,8,9\n1,2,3\n\n")));
        Assert.Equal(10, parser.Snapshot()[0]);
        Assert.True(parser.Append(Bytes("9,8,7,6,5,4,3,2,1,0\nbad\n")));
        Assert.Equal(new[] { 9, 8, 7, 6, 5, 4, 3, 2, 1 }, parser.Snapshot());

        // Reset drops pending bytes; the last snapshot is kept by design.
        parser.Append(Bytes("5,5,5,5,5"));
        parser.Reset();
        Assert.Equal(9, parser.Snapshot()[0]);
        Assert.True(parser.Append(Bytes("1,2,3,4,5,6,7,8,9\n")));
        Assert.Equal(new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, parser.Snapshot());
    }

    [Fact]
    public void TextStream_SplitsLinesByEnding_EvenAcrossChunks()
    {
        var stream = new SerialTextStream();
        stream.SetQueueing(true);
        // Default "\n" also strips the "\r" of println.
        Assert.True(stream.Append(Bytes("hello\r\nwor")));
        Assert.Equal("hello", stream.Latest());
        Assert.True(stream.Append(Bytes("ld\n")));
        Assert.Equal(new[] { "hello", "world" }, stream.Drain(out _));

        stream.SetLineEnding("\r\n");
        Assert.False(stream.Append(Bytes("a\r")));
        Assert.True(stream.Append(Bytes("\nb\nc\r\n")));
        Assert.Equal(new[] { "a", "b\nc" }, stream.Drain(out _));

        // Changing the ending drops the partial text.
        stream.Append(Bytes("partial"));
        stream.SetLineEnding(";");
        stream.Append(Bytes("x;"));
        Assert.Equal("x", stream.Latest());

        // Raw mode publishes every chunk whole.
        stream.SetLineEnding("");
        Assert.True(stream.Append(Bytes("p\nq")));
        Assert.Equal("p\nq", stream.Latest());
    }

    [Fact]
    public void TextStream_QueuesOnlyWhenEnabled_DrainsRestoresAndCountsDrops()
    {
        var stream = new SerialTextStream();
        stream.Append(Bytes("early\n"));
        Assert.Empty(stream.Drain(out _));
        stream.SetQueueing(true);
        stream.Append(Bytes("one\ntwo\n"));
        var drained = stream.Drain(out var dropped);
        Assert.Equal(new[] { "one", "two" }, drained);
        Assert.Equal(0, dropped);

        // Restored messages go ahead of newer arrivals.
        stream.Append(Bytes("three\n"));
        stream.Restore(drained);
        Assert.Equal(new[] { "one", "two", "three" }, stream.Drain(out _));

        // Past MaxQueue the oldest are dropped and counted once.
        stream.Append(Bytes(string.Concat(Enumerable.Range(0, SerialTextStream.MaxQueue + 2).Select(i => i + "\n"))));
        var all = stream.Drain(out dropped);
        Assert.Equal(2, dropped);
        Assert.Equal(SerialTextStream.MaxQueue, all.Length);
        Assert.Equal("2", all[0]);
        stream.Drain(out dropped);
        Assert.Equal(0, dropped);

        // Toggling the queue and Reset both discard what is queued, Reset also the partial line and the latest one.
        stream.Append(Bytes("x\n"));
        stream.SetQueueing(false);
        stream.SetQueueing(true);
        Assert.Empty(stream.Drain(out _));
        stream.Append(Bytes("y\nhalf"));
        stream.Reset();
        Assert.Equal(string.Empty, stream.Latest());
        stream.Append(Bytes("z\n"));
        Assert.Equal(new[] { "z" }, stream.Drain(out _));
    }

    [Theory]
    [InlineData(TextMatchMode.Wildcard, "NOSE DETECTED at 5", "*nose detected*", true)]
    [InlineData(TextMatchMode.Wildcard, "temp 30", "*30", true)]
    [InlineData(TextMatchMode.Wildcard, "temp 305", "*30", false)]
    [InlineData(TextMatchMode.Wildcard, "a.bXYZ", "a.b*", true)]
    [InlineData(TextMatchMode.Wildcard, "aXbZ", "a.b*", false)]
    [InlineData(TextMatchMode.Wildcard, "ab", "a?", true)]
    [InlineData(TextMatchMode.Wildcard, "one\ntwo", "*two", true)]
    [InlineData(TextMatchMode.Equals, "OK", "ok", true)]
    [InlineData(TextMatchMode.Equals, "OK!", "ok", false)]
    [InlineData(TextMatchMode.Contains, "xxOKxx", "ok", true)]
    [InlineData(TextMatchMode.StartsWith, "OK go", "ok", true)]
    [InlineData(TextMatchMode.StartsWith, "go OK", "ok", false)]
    [InlineData(TextMatchMode.EndsWith, "go OK", "ok", true)]
    [InlineData(TextMatchMode.Regex, "val=42", @"^VAL=\d+$", true)]
    [InlineData(TextMatchMode.Regex, "val=x", @"^val=\d+$", false)]
    [InlineData(TextMatchMode.Regex, "anything", "([", false)]
    [InlineData(TextMatchMode.Regex, null, "", true)]
    [InlineData(TextMatchMode.Contains, "abc", null, true)]
    public void TextMatch_EveryMode(TextMatchMode mode, string? value, string? pattern, bool expected)
        => Assert.Equal(expected, TextMatch.Matches(mode, value, pattern));

    [Fact]
    public void TextMatch_CaseSensitiveWhenAsked()
    {
        Assert.False(TextMatch.Matches(TextMatchMode.Equals, "OK", "ok", ignoreCase: false));
        Assert.False(TextMatch.Matches(TextMatchMode.Wildcard, "OK", "o*", ignoreCase: false));
        Assert.False(TextMatch.Matches(TextMatchMode.Regex, "OK", "ok", ignoreCase: false));
    }

    [Theory]
    [InlineData(1199, false)]
    [InlineData(1200, true)]
    [InlineData(115200, true)]
    [InlineData(1000000, true)]
    [InlineData(1000001, false)]
    public void PortUtility_BaudRange(int baud, bool valid) => Assert.Equal(valid, SerialPortUtility.IsValidBaudRate(baud));

    [Fact]
    public void PortUtility_UnescapesAndDescribesOpenErrors()
    {
        Assert.Equal("on\r\n\t", SerialPortUtility.Unescape("on\\r\\n\\t"));
        Assert.Equal("", SerialPortUtility.Unescape(null));

        Assert.Contains("'COM9' was not found", SerialPortUtility.DescribeOpenError("COM9", new FileNotFoundException()));
        Assert.Contains("'COM9' is in use or access was denied", SerialPortUtility.DescribeOpenError("COM9", new UnauthorizedAccessException()));
        Assert.Equal("'x y' is not a valid serial port name.", SerialPortUtility.DescribeOpenError("x y", new ArgumentNullException()));
        Assert.Equal("already open", SerialPortUtility.DescribeOpenError("COM9", new InvalidOperationException("already open")));
        Assert.Equal("Could not open serial port 'COM9': boom", SerialPortUtility.DescribeOpenError("COM9", new IOException("boom")));
    }

    [Theory]
    [InlineData(@"USB\VID_2A03&PID_0043\442323735353515061D0", "Arduino Uno")]
    [InlineData(@"USB\VID_2e8a&PID_000a\E660", "Raspberry Pi Pico")]
    [InlineData(@"USB\VID_1234&PID_5678\0", null)]
    [InlineData(@"ACPI\PNP0501\1", null)]
    [InlineData(null, null)]
    public void UsbBoardNames_FromDeviceId(string? deviceId, string? expected)
        => Assert.Equal(expected, UsbBoardNames.LookupFromDeviceId(deviceId));

    [Theory]
    [InlineData("COM5 (Arduino Leonardo)", "COM5")]
    [InlineData("/dev/ttyACM0 (Pico)", "/dev/ttyACM0")]
    [InlineData("COM5", "COM5")]
    [InlineData("(COM5)", "(COM5)")]
    [InlineData("COM5 (x", "COM5 (x")]
    [InlineData(null, null)]
    public void PortInfo_StripsDisplaySuffix(string? display, string? expected)
        => Assert.Equal(expected, SerialPortInfo.StripDisplaySuffix(display));

#if NET
    // Mono caches the home folder, so only .NET can point MyDocuments at a temporary folder
    // (XDG_DOCUMENTS_DIR); the test never runs against the real Documents folder.
    [Fact]
    public void SketchInstaller_CopiesNew_KeepsEdited_RefreshesPristine()
    {
        var library = Path.GetDirectoryName(typeof(ArduinoSketchInstaller).Assembly.Location)!;
        var bundled = Path.Combine(library, "Arduino Sketches");
        var documents = Path.Combine(Path.GetTempPath(), "ff2-docs-" + Guid.NewGuid().ToString("N"));
        var oldXdg = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");
        Assert.False(Directory.Exists(bundled), "a real 'Arduino Sketches' folder sits beside the library");
        try
        {
            void Write(string path, string text)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, text);
            }
            Write(Path.Combine(bundled, "Blink", "Blink.ino"), "blink v2");
            Write(Path.Combine(bundled, "Fade", "Fade.ino"), "fade v2");
            Write(Path.Combine(bundled, "Sweep", "Sweep.ino"), "sweep v2");
            var pristine = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("fade v1")));
            File.WriteAllText(Path.Combine(bundled, "pristine-hashes.txt"), $"# shipped\n{pristine.ToLowerInvariant()} Fade.ino 1.0\n");
            var sketchbook = Path.Combine(documents, "Arduino");
            Write(Path.Combine(sketchbook, "Fade", "Fade.ino"), "fade v1");
            Write(Path.Combine(sketchbook, "Sweep", "Sweep.ino"), "sweep, my edit");

            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", documents);
            Assert.Equal(documents, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            ArduinoSketchInstaller.EnsureInstalled(typeof(SerialTests).Assembly);

            Assert.Equal("blink v2", File.ReadAllText(Path.Combine(sketchbook, "Blink", "Blink.ino")));
            Assert.Equal("fade v2", File.ReadAllText(Path.Combine(sketchbook, "Fade", "Fade.ino")));
            Assert.Equal("sweep, my edit", File.ReadAllText(Path.Combine(sketchbook, "Sweep", "Sweep.ino")));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", oldXdg);
            if (Directory.Exists(bundled)) Directory.Delete(bundled, true);
            if (Directory.Exists(documents)) Directory.Delete(documents, true);
        }
    }
#endif
}
