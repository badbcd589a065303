/*
 * Parses the command line, builds the ArtNet and MTC outputs, the timecode engine and the command
 * server, then parks the main thread on a shared event. Every shutdown trigger (the server's
 * ShutdownRequested, Ctrl+C, a POSIX signal, or the host watchdog) only sets ShutdownEvent, so
 * teardown always runs here on the main thread. After the wait, the engine is stopped and both
 * outputs are closed. The using declarations then dispose server, engine, MTC output and ArtNet
 * output, in reverse order of creation. The watchdog is armed only once the server is listening,
 * and the bound port is printed to stderr as "PORT:n".
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using LanbeMex.Engine;
using LanbeMex.Output;
using LanbeMex.Server;

namespace LanbeMex
{
    public class Program
    {
        // Set (possibly from a signal handler thread) whenever any shutdown path
        // — a Shutdown command, Ctrl+C, SIGTERM/SIGINT/SIGHUP, or the host
        // watchdog — asks the process to exit.
        private static readonly ManualResetEventSlim ShutdownEvent = new ManualResetEventSlim(false);
        /// <summary>
        /// Keeps every created registration referenced for the life of the process; nothing
        /// disposes the list, so the handlers stay registered until exit.
        /// </summary>
        private static readonly List<PosixSignalRegistration> SignalRegistrations = new List<PosixSignalRegistration>();

        /// <summary>
        /// Exit code 1 means an invalid --port value or a server that failed to start; 0 means a
        /// normal shutdown after the event was set.
        /// </summary>
        public static int Main(string[] args)
        {
            var port = 9877;
            var logLevel = "info";
            var hostPid = 0;

            // Unknown arguments are ignored. A repeated option overwrites the earlier value, so
            // with "--debug --no-debug" the last one wins and debugging stays off.
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port":
                        // A trailing "--port" with no value keeps 9877, while "--port abc" exits
                        // with 1. TryParse does not check the range, so "--port 70000" gets past
                        // here and fails later inside server.Start, which also returns 1.
                        if (i + 1 < args.Length && !int.TryParse(args[++i], out port))
                        {
                            Console.Error.WriteLine("Invalid port number.");
                            return 1;
                        }
                        break;
                    case "--host-pid":
                        // Best-effort: an invalid value simply leaves the watchdog
                        // disabled rather than refusing to start.
                        if (i + 1 < args.Length)
                        {
                            // Zero or negative values parse successfully, but HostWatchdog.Start
                            // treats any value <= 0 as "no PID".
                            if (int.TryParse(args[++i], out var parsedPid))
                            {
                                hostPid = parsedPid;
                            }
                            else
                            {
                                Console.Error.WriteLine("Invalid --host-pid, parent-death detection disabled.");
                                hostPid = 0;
                            }
                        }
                        break;
                    case "--log-level":
                        if (i + 1 < args.Length)
                        {
                            logLevel = args[++i].ToLowerInvariant();
                        }
                        break;
                    case "--debug":
                        DebugLog.Enabled = true;
                        break;
                    case "--no-debug":
                        DebugLog.Enabled = false;
                        break;
                }
            }

            // Runs before anything else logs, so an oversized debug file from a
            // previous run is cleared first.
            DebugLog.StartSession(args);

            // The debug file path is printed even when logging is off, because Path is computed
            // lazily and does not depend on Enabled.
            Console.Error.WriteLine($"LanbeMex starting (port={port}, log-level={logLevel}, hostPid={hostPid}, debug={DebugLog.Enabled} -> {DebugLog.Path})");

            using var artNetOutput = new ArtNetOutput();
            using var mtcOutput = new MtcOutput();
            // The engine receives both outputs and the server receives all three, so construction
            // has to follow this order.
            using var engine = new TimecodeEngine(artNetOutput, mtcOutput);
            using var server = new CommandServer(engine, artNetOutput, mtcOutput);

            server.ShutdownRequested += () =>
            {
                Console.Error.WriteLine("Shutdown requested.");
                ShutdownEvent.Set();
            };

            // Setting e.Cancel stops the runtime from ending the process at once, so control
            // returns to Main and the cleanup after Wait can run.
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                Console.Error.WriteLine("Ctrl+C received, shutting down...");
                ShutdownEvent.Set();
            };

            // Registration failures are logged and ignored, so the helper still
            // runs where a signal is not supported.
            RegisterSignal(PosixSignal.SIGTERM);
            // SIGINT and Ctrl+C can both fire for the same keypress; setting the event twice is
            // harmless.
            RegisterSignal(PosixSignal.SIGINT);
            RegisterSignal(PosixSignal.SIGHUP);

            try
            {
                // A bind failure, such as a port already in use or out of range, throws here and
                // exits before the watchdog is armed.
                server.Start(port);
                // ActualPort is read back from the listener, so a requested port 0 reports the
                // port the OS actually assigned.
                Console.Error.WriteLine($"PORT:{server.ActualPort}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to start server: {ex.Message}");
                return 1;
            }

            // The return value is ignored. If the host is already gone, the callback runs
            // synchronously inside Start, and the Wait below returns immediately.
            HostWatchdog.Start(hostPid, () =>
            {
                Console.Error.WriteLine("Host process is gone - shutting down.");
                ShutdownEvent.Set();
            });

            ShutdownEvent.Wait();

            Console.Error.WriteLine("LanbeMex shutting down...");
            // Outputs are closed explicitly before the using scope disposes them, so sending stops
            // before the server tears down its clients.
            engine.Stop();
            artNetOutput.Close();
            mtcOutput.Close();
            Console.Error.WriteLine("LanbeMex stopped.");

            return 0;
        }

        private static void RegisterSignal(PosixSignal signal)
        {
            try
            {
                SignalRegistrations.Add(PosixSignalRegistration.Create(signal, context =>
                {
                    // Cancelling the default action keeps the signal from terminating the process,
                    // so Main still reaches its cleanup.
                    context.Cancel = true;
                    Console.Error.WriteLine($"{signal} received, shutting down...");
                    DebugLog.Write($"Signal {signal} received");
                    ShutdownEvent.Set();
                }));
            }
            catch (Exception ex)
            {
                DebugLog.Write($"Signal {signal} not registered: {ex.GetType().Name}");
            }
        }
    }
}
