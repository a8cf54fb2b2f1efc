using System.Diagnostics;
using Xunit;

namespace Firefly2.Library.Tests;

/// <summary>
/// Runs the board stand-in (stubs/Board, built with the solution) on a fresh pseudo-terminal path
/// and kills it on Dispose. Everything it prints is kept, so a test can see what reached the board.
/// </summary>
internal sealed class BoardStandIn : IDisposable
{
    private readonly string _directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "firefly-board-" + Guid.NewGuid().ToString("N"));
    private readonly List<string> _log = new();
    private readonly Process _process;

    public BoardStandIn(string mode, string options)
    {
        var dll = FindDll();
        Directory.CreateDirectory(_directory);
        Path = System.IO.Path.Combine(_directory, "board");
        var start = new ProcessStartInfo("dotnet", $"\"{dll}\" {mode} {Path} {options}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_log) _log.Add(e.Data); };
        _process.BeginOutputReadLine();
        if (!WaitFor(() => Logged("linked at " + Path)))
        {
            Dispose();
            throw new InvalidOperationException("The board stand-in did not start.");
        }
    }

    /// <summary>The link the port is opened by.</summary>
    public string Path { get; }

    /// <summary>A line on the stand-in's standard input, e.g. "a0=700".</summary>
    public void Type(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    public bool Logged(string line)
    {
        lock (_log) return _log.Contains(line) || _log.Exists(l => l.EndsWith(line, StringComparison.Ordinal));
    }

    /// <summary>How many times the stand-in printed exactly <paramref name="line"/>.</summary>
    public int Count(string line)
    {
        lock (_log) return _log.Count(l => l == line);
    }

    /// <summary>Waits for the condition; on a timeout the test fails with everything the board said and heard.</summary>
    public void Expect(Func<bool> condition, string what)
    {
        if (WaitFor(condition)) return;
        lock (_log) Assert.Fail(what + " did not happen. The board's log:\n" + string.Join("\n", _log));
    }

    public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > timeoutMs) return false;
            Thread.Sleep(10);
        }
        return true;
    }

    public void Dispose()
    {
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.WaitForExit(5000);
        _process.Dispose();
        try { Directory.Delete(_directory, true); } catch (IOException) { }
    }

    private static string FindDll()
    {
        var directory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(System.IO.Path.Combine(directory.FullName, "Firefly2.sln"))) directory = directory.Parent!;
        return Directory.GetFiles(System.IO.Path.Combine(directory.FullName, "stubs", "Board", "bin"), "Board.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
    }
}
