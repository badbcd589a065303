using System;
using System.Diagnostics;
using System.Threading;

namespace LanbeMex
{
    /// <summary>
    /// Makes this helper exit when its parent process disappears, without
    /// waiting for an explicit shutdown: the host PID is polled and the
    /// supplied callback runs once the host is no longer alive. The host's
    /// start time is recorded so that a different process reusing the PID
    /// is not mistaken for the host.
    /// </summary>
    internal static class HostWatchdog
    {
        /// <summary>
        /// A dead host is noticed within about one second of exiting.
        /// </summary>
        private const int PollIntervalMs = 1000;

        /// <returns>
        /// <c>true</c> if <paramref name="hostPid"/> was provided and observed at
        /// least once (watchdog armed) or found already gone; <c>false</c> if no PID
        /// was supplied or the process could not be observed at all.
        /// </returns>
        public static bool Start(int hostPid, Action onHostGone)
        {
            // Zero or negative means no PID was given; Main leaves hostPid at 0 when the argument
            // is missing or invalid.
            if (hostPid <= 0)
            {
                Console.Error.WriteLine("Host watchdog: no --host-pid supplied, parent-death detection disabled.");
                DebugLog.Write("HostWatchdog: disabled (no --host-pid)");
                return false;
            }

            // Captured once, for PID-reuse detection: a different process
            // inheriting this PID later must not be mistaken for the real host
            // still being alive.
            DateTime? hostStartedAt = null;
            try
            {
                using var host = Process.GetProcessById(hostPid);
                // A host that is already gone fires the callback synchronously, before Start
                // returns, and no thread is started.
                if (host.HasExited)
                {
                    Console.Error.WriteLine($"Host watchdog: host {hostPid} had already exited at startup.");
                    DebugLog.Write($"HostWatchdog: host {hostPid} already gone at startup");
                    onHostGone();
                    return true;
                }
                try
                {
                    hostStartedAt = host.StartTime;
                }
                catch (Exception ex)
                {
                    // Degrade to PID-only checks rather than disabling the watchdog.
                    DebugLog.Write($"HostWatchdog: StartTime unavailable ({ex.GetType().Name}), PID-reuse check disabled");
                }
            }
            catch (ArgumentException)
            {
                Console.Error.WriteLine($"Host watchdog: host {hostPid} does not exist, exiting.");
                DebugLog.Write($"HostWatchdog: host {hostPid} not found at startup");
                onHostGone();
                return true;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Host watchdog: cannot observe host {hostPid} ({ex.GetType().Name}), watchdog disabled.");
                DebugLog.Write($"HostWatchdog: cannot observe host {hostPid}: {ex}");
                return false;
            }

            // Background thread, so it never keeps the process alive on its own after Main
            // returns.
            var thread = new Thread(() => Watch(hostPid, hostStartedAt, onHostGone))
            {
                IsBackground = true,
                Name = "HostWatchdog",
            };
            thread.Start();

            Console.Error.WriteLine($"Host watchdog: watching host process {hostPid}.");
            DebugLog.Write($"HostWatchdog: armed on host {hostPid} (startTime={hostStartedAt?.ToString("o") ?? "unknown"})");
            return true;
        }

        private static void Watch(int hostPid, DateTime? hostStartedAt, Action onHostGone)
        {
            // Sleeps before the first probe, because Start has just confirmed the host was alive.
            do
            {
                Thread.Sleep(PollIntervalMs);
            }
            while (IsHostAlive(hostPid, hostStartedAt));

            Console.Error.WriteLine($"Host watchdog: host process {hostPid} has exited, shutting down.");
            DebugLog.Write($"HostWatchdog: host {hostPid} gone, requesting shutdown");
            // Runs on the watchdog thread, so the callback must be thread-safe; Main's callback
            // only sets an event.
            onHostGone();
        }

        /// <summary>
        /// Probes liveness by PID and, when known, by start time, so that a
        /// recycled PID counts as the host being gone.
        /// </summary>
        private static bool IsHostAlive(int hostPid, DateTime? hostStartedAt)
        {
            try
            {
                using var process = Process.GetProcessById(hostPid);
                if (process.HasExited)
                    return false;

                if (hostStartedAt.HasValue)
                {
                    try
                    {
                        // Both values come from the same property on the same PID, so equality is
                        // exact unless a different process now holds it.
                        if (process.StartTime != hostStartedAt.Value)
                            return false; // PID reused by a different process
                    }
                    catch
                    {
                        // StartTime unavailable here even though it was at
                        // startup: fall back to the PID-only check rather than
                        // assuming exit.
                    }
                }

                return true;
            }
            catch (ArgumentException)
            {
                return false; // no such process
            }
            catch (Exception ex)
            {
                // Any other poll error is treated as "still alive"; the next
                // poll tries again.
                DebugLog.Write($"HostWatchdog: poll error, assuming host alive: {ex.GetType().Name} {ex.Message}");
                // Erring toward "alive" keeps a transient probe failure from stopping a running
                // show.
                return true;
            }
        }
    }
}
