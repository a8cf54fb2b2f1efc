/*
 * Opens and holds one board session for a serial port and baud rate, and publishes it as a board
 * reference plus a description tree. Process acquires a session whenever none is held or the port
 * or baud changes, and releases it when disabled or given no port. Session Changed events and open
 * failures set a refresh flag and arm a one-shot timer. The timer's Tick re-solves at most every
 * 250 ms and keeps re-arming until a solve clears the flag. Removing the component from its
 * document or making it inactive also releases the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Firefly2.Serial;
using Firefly2.Serial.Firmata2;
using Grasshopper2.Components;
using Grasshopper2.Doc;
using Grasshopper2.Parameters;
using Grasshopper2.UI;
using GrasshopperIO;

namespace Firefly2.GH2.Arduino;

/// <summary>
/// Connects to a microcontroller board and holds the link open.
/// </summary>
[IoId("f2a90b3c-7e51-4b8f-a6d4-91c3e57d20ab")]
public sealed class Component_ConnectBoard : ModularComponent
{
    /// <summary>
    /// Held between solves; the port and baud it was acquired with are stored alongside it so a
    /// change can be detected.
    /// </summary>
    BoardSession? _session;
    int _acquiredBaud;             // 0 = none held
    readonly Timer _timer;
    /// <summary>
    /// Set by session changes and open failures and cleared by Process; volatile since the timer
    /// callback runs on a thread-pool thread.
    /// </summary>
    volatile bool _refreshQueued;
    long _lastSolveTick;       // Environment.TickCount64 at the last description refresh
    const int MinRefreshMs = 250; // throttle for description refreshes
    string _acquiredPort = string.Empty;

    public Component_ConnectBoard() : base(new Nomen("Connect Board",
        "Connect to a microcontroller board running the Firefly Firmata 2.",
        "Firefly 2", "Serial", 1, Rank.Normal))
    {
        _timer = new Timer(Tick);
        DocumentChanged += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    public Component_ConnectBoard(IReader reader) : base(reader)
    {
        _timer = new Timer(Tick);
        DocumentChanged += OnDocumentChanged;
        ActivityChanged += OnActivityChanged;
    }

    protected override void AddInputs(ModularInputAdder inputs)
    {
        inputs.RegularAdder.AddBoolean("Enable", "En",
            "Open the serial port and connect to the board. Set to false to disconnect and close the port.",
            Access.Item, Requirement.MustExist).Set(true);
        inputs.RegularAdder.Add(new Param_SerialPort(), Requirement.MustExist);
        var baud = inputs.AddHiddenInteger("Baud", "Bd",
            "The baud rate in bits per second. Leave at 115200 unless you changed BAUD in the Firefly Firmata sketch.", "Serial", Swatch.Yellow4,
            Access.Item, Requirement.MustExist).Set(Firmata2Protocol.BaudRate);
        foreach (var rate in new[] { 9600, 19200, 38400, 57600, 115200, 230400, 250000, 1000000 })
            baud.Presets.Add(rate.ToString(), $"{rate} bits per second.", rate);
        // Index 2 is the hidden Baud input added above.
        inputs[2].CustomValues.Set("__icon", "BaudRate");
    }

    protected override void AddOutputs(ModularOutputAdder outputs)
    {
        outputs.RegularAdder.Add(new Param_Board());
        outputs.RegularAdder.AddText("Description", "Dc", "The board's identity and status, then a description of each pin/resource with its capabilities.", Access.Twig);
    }

    protected override void Process(IDataAccess access)
    {
        access.GetItem(0, out bool enabled);
        access.GetItem(1, out string port);
        access.GetItem(2, out int baud);
        // Cleared before any other work, so the periodic Tick stops once this solve has taken its
        // snapshot.
        _refreshQueued = false;       // a fresh description is taken in this branch

        if (!enabled)
        {
            ReleaseSession();
            access.SetItem(0, string.Empty);
            return;
        }

        if (string.IsNullOrWhiteSpace(port))
        {
            ReleaseSession();
            access.SetItem(0, string.Empty);
            access.AddWarning("No serial port specified.", "Provide a port name (e.g. COM3), or pick one of the Port input presets.");
            return;
        }

        // Ports are compared ignoring case, so "com3" after "COM3" keeps the session, while any
        // baud change reopens it.
        if (_session is null || _acquiredBaud != baud || !string.Equals(_acquiredPort, port, StringComparison.OrdinalIgnoreCase))
        {
            ReleaseSession();
            try
            {
                _session = BoardSessionManager.Acquire(port, baud, Document);
                // Changed is hooked only after a successful Acquire, and ReleaseSession unhooks
                // it.
                _session.Changed += OnSessionChanged;
                _acquiredPort = port;
                _acquiredBaud = baud;
            }
            catch (Exception error)
            {
                access.SetItem(0, string.Empty);
                access.AddError("Could not open serial port.", SerialPortUtility.DescribeOpenError(port, error));
                // The session was released before the attempt, so the retry solve tries Acquire
                // again.
                _refreshQueued = true;       // retry in ~1 s
                _timer.Change(TimeSpan.FromMilliseconds(1000), Timeout.InfiniteTimeSpan);
                return;
            }
        }

        if (_session.Protocol.State == SessionState.Incompatible)
            access.AddError("Incompatible device.", _session.Describe());

        var boardWarning = _session.LastBoardWarning;
        if (boardWarning is not null)
            access.AddWarning("Board warning.", boardWarning);

        if (_session.FirmwareUpdateAvailable)
            access.AddRemark("Firmware update available.",
                $"This board runs Firefly Firmata {_session.Protocol.Identity?.Version}; this version of Firefly ships 2.0.0. " +
                "Open Documents/Arduino/Firefly_Firmata_2 in the Arduino IDE and upload it to update.");

        access.SetItem(0, $"{_session.PortName} - {_session.DescribeShort()}");
        access.SetTwig(1, DescribeBoard(_session).ToArray());
    }

    static IEnumerable<string> DescribeBoard(BoardSession session)
    {
        // Detail lines come first; capability lines follow only once the device has reported them.
        foreach (var line in session.DescribeDetails())
            yield return line;

        var capabilities = session.Protocol.Capabilities;
        if (capabilities is null) yield break;         // pending, or nothing known

        // one entry per resource the device reported
        foreach (var entry in capabilities.Entries)
            yield return Firmata2Messages.DescribeCapability(entry);
    }

    void OnSessionChanged(object sender, EventArgs e)
    {
        _refreshQueued = true;
        ArmRefresh();
    }

    // Rate-limited description refresh while bytes arrive.
    void ArmRefresh()
    {
        // With the last solve at tick 10,000 and now at 10,100, the due time is 150 ms; at 10,400
        // it would be -150, raised to the 10 ms floor.
        var due = Math.Max(10L, _lastSolveTick + MinRefreshMs - Environment.TickCount64);
        _timer.Change(TimeSpan.FromMilliseconds(due), Timeout.InfiniteTimeSpan);
    }

    void Tick(object? state)
    {
        if (!_refreshQueued) return;
        var document = Document;
        if (document is null) return;

        var now = Environment.TickCount64;
        // An early tick re-arms for the remaining time instead of solving, which keeps solves at
        // least 250 ms apart.
        if (now - _lastSolveTick < MinRefreshMs)
        {
            ArmRefresh();     // too soon; re-evaluate shortly
            return;
        }
        _lastSolveTick = now;
        ReSolveCoordinator.For(document).Request(this);

        // New messages may have arrived after this solve took the snapshot;
        // re-check periodically until quiet, so the description is not stuck
        // one refresh behind the bytes.
        ArmRefresh();
    }

    void OnDocumentChanged(object sender, ObjectDocumentEventArgs e)
    {
        // Leaving the document drops this component's hold on the port.
        if (e.NewDocument is null)
            ReleaseSession();
    }

    void OnActivityChanged(object sender, ObjectEventArgs e)
    {
        if (Activity == ObjectActivity.Enabled)
        {
            Expire();
            Document?.Solution.Start();
        }
        else
        {
            ReleaseSession();
        }
    }

    void ReleaseSession()
    {
        if (_session is not null)
        {
            _session.Changed -= OnSessionChanged;
            BoardSessionManager.Release(_session);
            _session = null;
        }
        // Baud 0 marks that nothing is held, and dropping the refresh flag makes any pending Tick
        // do nothing.
        _acquiredPort = string.Empty;
        _acquiredBaud = 0;
        _refreshQueued = false;
    }
}
