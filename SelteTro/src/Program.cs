/*
 * Runs the player host: it reads command-line options, loads libmpv, creates four MpvSlot players
 * and serves them on loopback through a CommandServer for JSON control and a ClockServer for
 * binary time telemetry. Once both servers have started, it prints their bound ports for the
 * launching process. It then blocks until a Shutdown command, Ctrl-C or the exit of the --host-pid
 * process ends the wait. Exit code is 2 when libmpv cannot load, 3 when a server fails to start,
 * and 0 otherwise.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelteTro.Native;
using SelteTro.Player;
using SelteTro.Server;

namespace SelteTro;

internal static class Log
{
    /// <summary>
    /// Gates only Debug output; Info, Warn and Error always write.
    /// </summary>
    public static bool Verbose;
    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("WARN", msg);
    public static void Error(string msg) => Write("ERR ", msg);
    public static void Debug(string msg) { if (Verbose) Write("DBG ", msg); }

    /// <summary>
    /// Serializes lines coming from the accept, client, tick and main threads so they do not
    /// interleave on stderr.
    /// </summary>
    private static readonly object s_lock = new();
    private static void Write(string level, string msg)
    {
        lock (s_lock)
            Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {msg}");
    }
}

internal class Program
{
    static int Main(string[] args)
    {
        // A port of 0 lets the OS pick a free port, read back later through Port; a host pid of 0
        // turns off the host-process check.
        int port = 0, clockPort = 0, hostPid = 0;
        string? libmpvPath = null;

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--clock-port": clockPort = int.Parse(args[++i]); break;
                case "--host-pid": hostPid = int.Parse(args[++i]); break;
                case "--libmpv": libmpvPath = args[++i]; break;
                case "--verbose": Log.Verbose = true; break;
                case "--help":
                case "-h":
                    Console.WriteLine("SelteTro --port N --clock-port N --host-pid PID [--libmpv path] [--verbose]");
                    return 0;
                default:
                    Log.Warn("ignoring unknown argument: " + args[i]);
                    break;
            }
        }

        LibMpv.Configure(libmpvPath);
        try
        {
            // The version packs major in the high 16 bits and minor in the low 16, so 0x20003 logs
            // as 2.3.
            ulong ver = LibMpv.mpv_client_api_version();
            Log.Info($"libmpv client API {ver >> 16}.{ver & 0xFFFF}");
        }
        catch (Exception e)
        {
            Log.Error("libmpv could not be loaded: " + e.Message);
            // The marker goes to both streams so the parent sees it whichever one it reads.
            Console.Out.WriteLine("ERROR:libmpv not found");
            Console.Error.WriteLine("ERROR:libmpv not found");
            return 2;
        }

        var slots = new MpvSlot[4];
        for (int i = 0; i < slots.Length; i++)
            slots[i] = new MpvSlot(i);

        var quit = new ManualResetEventSlim(false);
        CommandServer? cmd = null;
        ClockServer? clock = null;
        try
        {
            cmd = new CommandServer(port, slots, () => quit.Set());
            clock = new ClockServer(clockPort, () => slots);
            cmd.Start();
            clock.Start();
        }
        catch (Exception e)
        {
            Log.Error("failed to start servers: " + e.Message);
            return 3;
        }

        // Ports are printed after Start because only then do they hold the bound values; flushing
        // makes them visible at once through a pipe.
        Console.Out.WriteLine("PORT:" + cmd.Port);
        Console.Out.WriteLine("CLOCK_PORT:" + clock.Port);
        Console.Out.Flush();
        Console.Error.WriteLine("PORT:" + cmd.Port);
        Console.Error.WriteLine("CLOCK_PORT:" + clock.Port);
        Console.Error.Flush();
        Log.Info($"ready: control {cmd.Port}, clock {clock.Port}, host pid {hostPid}");

        // Cancelling the event keeps the process alive so the cleanup below still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Set(); };

        // Wait for Shutdown command, Ctrl-C, or the host process dying.
        while (!quit.Wait(2000))
        {
            if (hostPid > 0)
            {
                try
                {
                    // GetProcessById throws ArgumentException when no process with that id is
                    // running, which is treated the same as an exited host.
                    using var p = Process.GetProcessById(hostPid);
                    if (p.HasExited) { Log.Warn("host process has exited - shutting down"); break; }
                }
                catch (ArgumentException) { Log.Warn("host process is gone - shutting down"); break; }
            }
        }

        Log.Info("shutting down");
        // Each Dispose is guarded so one failure does not skip the rest, and the servers are
        // stopped before the slots they drive.
        try { cmd.Dispose(); } catch { }
        try { clock.Dispose(); } catch { }
        foreach (var s in slots) { try { s.Dispose(); } catch { } }
        Log.Info("bye");
        return 0;
    }
}
