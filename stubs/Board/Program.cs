// Stands in for a board running the firmware the project talks to (no board is attached here).
// It plays Firefly Firmata 2, the legacy read stream or plain text on a pseudo-terminal linked at
// the path given on its command line, and prints every line it receives ("<") and sends (">") and
// the line speed the host sets ("~ 115200 baud").
namespace Firefly2.Stubs.Board;

using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>Starts the stand-in; see <see cref="Usage"/>.</summary>
public static class Program
{
    private const string Usage = "usage: Board firmata2|legacy|text PATH [a0=512 d2=1 ...] [--fw firefly2] [--ver 2.0.0]"
        + " [--board uno] [--mcu atmega328p] [--volts 5] [--max-speed 4000] [--every 50] [--ready]";

    private static PosixSignalRegistration[]? s_signals;

    public static int Main(string[] args)
    {
        var mode = args.Length >= 2 ? args[0] : string.Empty;
        var options = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["fw"] = "firefly2", ["ver"] = "2.0.0", ["board"] = "uno", ["mcu"] = "atmega328p",
            ["volts"] = "5", ["max-speed"] = "4000", ["every"] = "50",
        };
        var inputs = new Dictionary<string, int>(StringComparer.Ordinal);
        var valid = mode is "firmata2" or "legacy" or "text";
        for (var i = 2; valid && i < args.Length; i++)
        {
            if (args[i] == "--ready")
                options["ready"] = "yes";
            else if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length && options.ContainsKey(args[i][2..]))
                options[args[i][2..]] = args[++i];
            else
                valid = Firmware.TryParseInputs(args[i], inputs);
        }
        if (!valid)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        var port = PseudoTerminal.Open(args[1]);
        // Ctrl+C and kill remove the link on their way out.
        s_signals = new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM, PosixSignal.SIGHUP }
            .Select(signal => PosixSignalRegistration.Create(signal, _ => port.Dispose())).ToArray();

        Action<string> send = line =>
        {
            Console.WriteLine("> " + line);
            port.Write(line + "\r\n");
        };
        var firmware = new Firmware(options, inputs, send);
        // The line speed the host sets when it opens the port or changes its baud.
        Start(() =>
        {
            for (var baud = port.Baud; ; Thread.Sleep(100))
            {
                if (port.Baud == baud) continue;
                baud = port.Baud;
                Console.WriteLine($"~ {baud} baud");
            }
        });
        Start(() => ReadLines(port, line =>
        {
            Console.WriteLine("< " + line);
            if (mode == "firmata2") firmware.Receive(line);
        }));
        if (mode == "legacy")
        {
            var every = int.Parse(options["every"], CultureInfo.InvariantCulture);
            Start(() => { while (true) { send(firmware.LegacyLine()); Thread.Sleep(every); } });
        }
        else if (mode == "firmata2")
        {
            Start(() => { while (true) { firmware.Tick(); Thread.Sleep(5); } });
        }

        Console.WriteLine($"board {mode} on {port.Device}, linked at {port.Link}");

        // Text mode sends each typed line; the other modes take pin inputs such as "a0=700 d2=1".
        string? typed;
        while ((typed = Console.ReadLine()) != null)
        {
            if (mode == "text") send(typed);
            else if (!firmware.SetInputs(typed)) Console.WriteLine("? expected pin=value, e.g. a0=700 d2=1");
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static void Start(ThreadStart loop) => new Thread(loop) { IsBackground = true }.Start();

    private static void ReadLines(PseudoTerminal port, Action<string> received)
    {
        var buffer = new byte[1024];
        var pending = new StringBuilder();
        while (true)
        {
            var count = port.Read(buffer);
            if (count <= 0)
            {
                Thread.Sleep(50);
                continue;
            }
            pending.Append(Encoding.ASCII.GetString(buffer, 0, count));
            int end;
            while ((end = pending.ToString().IndexOf('\n')) >= 0)
            {
                var line = pending.ToString(0, end).TrimEnd('\r');
                pending.Remove(0, end + 1);
                received(line);
            }
        }
    }
}

/// <summary>
/// The firmware's side of Firefly Firmata 2 (and the values of the legacy stream): its pin table,
/// what the host configured, the report subscription and the motors.
/// </summary>
internal sealed class Firmware
{
    private static readonly int[] PwmPins = { 3, 5, 6, 9, 10, 11 };
    private static readonly string[] DacBoards = { "due", "unor4", "unor4wifi", "unor4minima", "esp32" };
    private static readonly string[] LegacyPins = { "a0", "a1", "a2", "a3", "a4", "a5", "d2", "d4", "d7" };

    private readonly object _lock = new();
    private readonly Dictionary<string, string> _options;
    private readonly Dictionary<string, int> _values;
    private readonly Action<string> _send;
    private readonly Dictionary<string, string[]> _table = new(StringComparer.Ordinal);
    private readonly List<string> _capRows = new();
    private readonly Dictionary<string, string> _configured = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _claimedBy = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Motor> _motors = new(StringComparer.Ordinal);
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _lastTick;
    private string[]? _reportPins;
    private int _reportEvery;
    private int? _reportDelta;
    private long _nextReport;
    private Dictionary<string, int>? _reported;
    private bool _booting;

    private sealed class Motor
    {
        public double Position;
        public long Target;
        public int Speed = 1;
        public bool Moving;
    }

    public Firmware(Dictionary<string, string> options, Dictionary<string, int> inputs, Action<string> send)
    {
        _options = options;
        _values = inputs;
        _send = send;
        // --ready: the port's opening has just restarted the board, so the first line is lost to its boot.
        _booting = options.ContainsKey("ready");
        for (var d = 2; d <= 13; d++)
        {
            var pwm = Array.IndexOf(PwmPins, d) >= 0;
            AddRow("d" + d, pwm ? "din,dout,pwm,servo,tone" : "din,dout,servo,tone", pwm ? " pwm=8" : string.Empty);
        }
        for (var a = 0; a <= 5; a++) AddRow("a" + a, "ain,din,dout", " ain=10");
        if (Array.IndexOf(DacBoards, options["board"]) >= 0) AddRow("dac0", "dac", " dac=12");
        AddRow("m1", "stepper", string.Empty);
        AddRow("m2", "stepper", string.Empty);
    }

    private string Identity => $"fw={_options["fw"]} ver={_options["ver"]} board={_options["board"]} mcu={_options["mcu"]} volts={_options["volts"]}";

    private void AddRow(string name, string modes, string resolution)
    {
        _table[name] = modes.Split(',');
        _capRows.Add($"cap {name} modes={modes}{resolution}");
    }

    /// <summary>Reads "a0=700 d2=1" into <paramref name="values"/>; false if a token is not pin=integer.</summary>
    public static bool TryParseInputs(string text, Dictionary<string, int> values)
    {
        foreach (var token in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = token.Split('=', 2);
            if (pair.Length != 2 || pair[0].Length == 0 || !int.TryParse(pair[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
                return false;
            values[pair[0].ToLowerInvariant()] = value;
        }
        return true;
    }

    public bool SetInputs(string text)
    {
        lock (_lock) return TryParseInputs(text, _values);
    }

    /// <summary>A0–A5, D2, D4, D7 as the legacy read stream sends them.</summary>
    public string LegacyLine()
    {
        lock (_lock) return string.Join(",", LegacyPins.Select(p => _values.GetValueOrDefault(p)));
    }

    public void Receive(string line)
    {
        var t = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (t.Length == 0) return;
        lock (_lock)
        {
            if (_booting)
            {
                _booting = false;
                Reset();
                _send("!ready " + Identity);
                return;
            }
            switch (t[0])
            {
                case "hello": _send("ok hello " + Identity); break;
                case "caps?":
                    foreach (var row in _capRows) _send(row);
                    _send("ok caps?");
                    break;
                case "reset": Reset(); _send("ok reset"); break;
                case "cfg": _send(Configure(t)); break;
                case "report": _send(Report(t)); break;
                case "set": _send(Set(t)); break;
                case "beep": _send(Beep(t)); break;
                case "move" or "moveto" or "stop" or "zero": Motion(t); break;
                default: _send("err " + t[0] + " unknown"); break;
            }
        }
    }

    private void Reset()
    {
        _configured.Clear();
        _claimedBy.Clear();
        _reportPins = null;
        // Motors stop where they are and keep their position (and zero).
        foreach (var motor in _motors.Values)
        {
            motor.Moving = false;
            motor.Target = (long)Math.Round(motor.Position);
        }
    }

    private static int MaxValue(string mode) => mode switch
    {
        "pwm" => 255, "servo" => 180, "tone" => 20000, "dac" => 4095, "ain" => 1023, _ => 1,
    };

    private static bool TryParseLong(string token, out long value)
        => long.TryParse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);

    private string Configure(string[] t)
    {
        if (t.Length < 3) return "err cfg malformed";
        var target = t[1];
        if (!_table.TryGetValue(target, out var modes)) return $"err cfg {target} " + (target[0] == 'm' ? "noslots" : "unknown");
        if (Array.IndexOf(modes, t[2]) < 0) return $"err cfg {target} unsupported";
        if (_claimedBy.ContainsKey(target)) return $"err cfg {target} claimed";
        if (t[2] != "stepper")
        {
            _configured[target] = t[2];
            return $"ok cfg {target}";
        }

        var settings = t.Skip(3).Select(a => a.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        var pins = settings.TryGetValue("pins", out var list) ? list.Split(',')
            : new[] { settings.GetValueOrDefault("step", string.Empty), settings.GetValueOrDefault("dir", string.Empty) };
        if (pins.Any(p => !_table.ContainsKey(p))) return $"err cfg {target} malformed";
        if (pins.Any(p => _claimedBy.GetValueOrDefault(p, target) != target)) return $"err cfg {target} claimed";
        foreach (var pin in _claimedBy.Where(c => c.Value == target).Select(c => c.Key).ToArray()) _claimedBy.Remove(pin);
        foreach (var pin in pins)
        {
            _claimedBy[pin] = target;
            _configured.Remove(pin);
        }

        TryParseLong(settings.GetValueOrDefault("speed", "1"), out var speed);
        var maxSpeed = int.Parse(_options["max-speed"], CultureInfo.InvariantCulture);
        if (!_motors.TryGetValue(target, out var motor)) _motors[target] = motor = new Motor();
        motor.Speed = (int)Math.Clamp(speed, 1, maxSpeed);
        _configured[target] = "stepper";
        return speed > maxSpeed ? $"wrn cfg {target} speed={maxSpeed}" : $"ok cfg {target}";
    }

    private string Report(string[] t)
    {
        if (t.Length == 2 && t[1] == "none")
        {
            _reportPins = null;
            return "ok report";
        }
        long every = 0, delta = 0;
        var wellFormed = (t.Length == 4 || (t.Length == 6 && t[4] == "delta" && TryParseLong(t[5], out delta)))
            && t[2] == "every" && TryParseLong(t[3], out every);
        if (!wellFormed) return "err report malformed";
        var pins = t[1].Split(',');
        var unknown = pins.FirstOrDefault(p => !_table.ContainsKey(p));
        if (unknown != null) return $"err report {unknown} unknown";
        _reportPins = pins;
        _reportEvery = (int)Math.Max(10, every);
        _reportDelta = t.Length == 6 ? (int)delta : null;
        _reported = null;
        _nextReport = 0;
        return "ok report";
    }

    private string Set(string[] t)
    {
        var applied = new List<(string Pin, int Value, bool Clamped)>();
        foreach (var token in t.Skip(1))
        {
            var pair = token.Split('=', 2);
            if (pair.Length != 2 || !TryParseLong(pair[1], out var value)) return $"err set {token} malformed";
            if (!_configured.TryGetValue(pair[0], out var mode)) return $"err set {pair[0]} unconfigured";
            if (mode is "din" or "ain" or "stepper") return $"err set {pair[0]} unsupported";
            var clamped = (int)Math.Clamp(value, 0, MaxValue(mode));
            applied.Add((pair[0], clamped, clamped != value));
        }
        if (applied.Count == 0) return "err set malformed";
        // All or none: only a line that passed every check changes the pins.
        foreach (var (pin, value, _) in applied) _values[pin] = value;
        return applied.Any(a => a.Clamped)
            ? "wrn set " + string.Join(" ", applied.Where(a => a.Clamped).Select(a => $"{a.Pin}={a.Value}"))
            : "ok set " + string.Join(" ", applied.Select(a => $"{a.Pin}={a.Value}"));
    }

    private string Beep(string[] t)
    {
        if (t.Length != 4 || !TryParseLong(t[2], out var hz) || !TryParseLong(t[3], out _)) return "err beep malformed";
        if (_configured.GetValueOrDefault(t[1]) != "tone") return $"err beep {t[1]} unconfigured";
        return hz > 20000 ? $"wrn beep {t[1]} 20000" : $"ok beep {t[1]}";
    }

    private void Motion(string[] t)
    {
        var verb = t[0];
        var name = t.Length > 1 ? t[1] : string.Empty;
        long value = 0;
        if (_configured.GetValueOrDefault(name) != "stepper" || !_motors.TryGetValue(name, out var motor))
        {
            _send($"err {verb} {name} unconfigured");
            return;
        }
        if (verb is "move" or "moveto" && (t.Length != 3 || !TryParseLong(t[2], out value)))
        {
            _send($"err {verb} {name} malformed");
            return;
        }

        var here = (long)Math.Round(motor.Position);
        motor.Target = verb switch { "move" => here + value, "moveto" => value, "zero" => 0, _ => here };
        motor.Position = verb is "stop" or "zero" ? motor.Target : motor.Position;
        motor.Moving = verb is "move" or "moveto";
        _send($"ok {verb} {name}");
        if (verb == "stop") _send($"!done {name} pos={motor.Target}");
    }

    /// <summary>Runs the motors at their speed and sends the subscribed report when it is due.</summary>
    public void Tick()
    {
        lock (_lock)
        {
            var now = _clock.ElapsedMilliseconds;
            var seconds = (now - _lastTick) / 1000.0;
            _lastTick = now;
            foreach (var (name, motor) in _motors)
            {
                if (!motor.Moving) continue;
                var left = motor.Target - motor.Position;
                if (Math.Abs(left) <= motor.Speed * seconds)
                {
                    motor.Position = motor.Target;
                    motor.Moving = false;
                    _send($"!done {name} pos={motor.Target}");
                }
                else
                {
                    motor.Position += Math.Sign(left) * motor.Speed * seconds;
                }
            }

            if (_reportPins == null || now < _nextReport) return;
            _nextReport = now + _reportEvery;
            var values = _reportPins.ToDictionary(p => p, p => _values.GetValueOrDefault(p));
            // With a delta, a report goes out only once some pin moved at least that far from the last one sent.
            if (_reported != null && _reportDelta is int delta && !values.Any(v => Math.Abs(v.Value - _reported[v.Key]) >= delta)) return;
            _reported = values;
            _send("!r " + string.Join(" ", values.Select(v => $"{v.Key}={v.Value}")));
        }
    }
}
