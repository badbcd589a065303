using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using CPMissingMediaManager.Models;

namespace CPMissingMediaManager.Services;

/// <summary>
/// Every public entry point catches its own failures and reports them through diagnostics or probe
/// detail, so callers never see an exception from a native tool.
/// </summary>
public static class IndexedSearchService
{
    // Defensive ceiling on how long a native indexed search may run.
    private const int ProcessTimeoutMs = 30000;

    // Cap on rejected-path samples kept in diagnostics, so a noisy index can't bloat the
    // report; the truncation flag records that more existed.
    private const int MaxDroppedSamples = 15;

    // Cap on the accumulated stderr of a native search tool, so a runaway tool must not
    // exhaust memory.
    private const int StdErrCapBytes = 8192;

    /// <summary>
    /// These tool names are serialized into diagnostics and compared against Diagnostics.Tool, so
    /// renaming one changes the report format and the scoped-retry branch choice.
    /// </summary>
    public const string ToolMdfind = "mdfind";
    public const string ToolEverything = "everything";
    public const string ToolWindowsSearchAdodb = "windows-search-adodb";
    public const string ToolNone = "none";
    public const string ToolUnsupported = "unsupported-platform";

    // Overall (not per-scope) ceiling on the scoped retries for one filename, so a pathological
    // scan targeting thousands of distinct directories cannot spend minutes spawning native
    // search processes.
    private const int MaxScopedRetries = 6;

    /// <summary>
    /// Native found-path search by filename, used as a Stage 2 candidate source. Never uses
    /// an app-maintained media index. Returns only paths that exist on disk right now, so a
    /// stale index entry for a removed volume cannot produce a bogus AVAILABLE record.
    ///
    /// When <paramref name="scopeHints"/> are supplied, telemetry is enabled and the global
    /// query found nothing, the sidecar also runs short scoped retries against each distinct
    /// existing directory. A scan that ran before an index finished bootstrapping can leave
    /// the global query empty, and the scoped retries show whether the files were there.
    /// The global result is never altered.
    /// </summary>
    public static IndexSearchOutcome SearchByFilename(
        string filename,
        IEnumerable<string>? scopeHints = null)
    {
        IndexSearchOutcome outcome;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            outcome = SearchSpotlight(filename);
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            outcome = SearchWindowsIndex(filename);
        }
        else
        {
            outcome = new IndexSearchOutcome();
            outcome.Diagnostics.Tool = ToolUnsupported;
            outcome.Diagnostics.Error =
                "No indexed-search backend for " + RuntimeInformation.OSDescription;
            return outcome;
        }

        // Scoped retries run only on an empty global result, so a partial global hit list is never
        // second-guessed.
        if (Telemetry.Enabled && outcome.Results.Count == 0 && scopeHints != null)
            RunScopedRetries(filename, scopeHints, outcome);

        return outcome;
    }

    /// <summary>
    /// Diagnostic-only scoped retry pass (one level above <see cref="SearchByFilename"/>).
    /// Runs the same platform backend confined to each distinct existing hint directory,
    /// up to <see cref="MaxScopedRetries"/> scopes. Hits are recorded in
    /// diagnostics; the global results/shadow list are deliberately left untouched so the
    /// normal candidate-verification path stays authoritative.
    /// </summary>
    private static void RunScopedRetries(
        string filename,
        IEnumerable<string> scopeHints,
        IndexSearchOutcome outcome)
    {
        var diagnostics = outcome.Diagnostics;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var hint in scopeHints)
        {
            // The cap counts recorded retries, including failed ones, so at most six native
            // processes are spawned per filename no matter how many hints arrive.
            if (diagnostics.ScopedRetry.Count >= MaxScopedRetries)
                break;
            if (string.IsNullOrWhiteSpace(hint))
                continue;

            string full;
            // A hint that GetFullPath rejects is skipped silently and does not count toward the
            // retry cap.
            try { full = Path.GetFullPath(hint); } catch { continue; }

            // Dedup runs on the normalized path, case-insensitively, so "C:\Shows" and "c:/shows/"
            // cost one retry, not two.
            if (!seen.Add(full))
                continue;
            if (!Directory.Exists(full))
                continue; // a vanished hint cannot yield a live path

            var retry = new ScopedIndexRetry { Scope = full };
            // Retry output goes into a throwaway outcome so its Results never leak into the global
            // candidate list.
            var scoped = new IndexSearchOutcome();
            var sw = Stopwatch.StartNew();

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // mdfind restricts the search to a file hierarchy when -onlyin is given;
                    // the [c] flag keeps it case-insensitive, matching the global query.
                    RunLineTool("/usr/bin/mdfind", new[]
                    {
                        "-onlyin",
                        full,
                        "kMDItemFSName == '" + EscapeForMdfind(filename) + "'c"
                    }, scoped);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // The retry reuses the backend the global search picked; Everything is chosen
                    // only if the global pass resolved its executable.
                    if (diagnostics.Tool == ToolEverything && diagnostics.ToolPath != null)
                    {
                        // -path restricts matches to a given parent folder.
                        RunLineTool(diagnostics.ToolPath, new[]
                        {
                            "-nologo", "-u",
                            "-path", full,
                            filename
                        }, scoped);
                    }
                    else
                    {
                        // SystemIndex collates System.FileName case-insensitively on the Search
                        // provider (same as the global ADODB query). The scope predicate is the
                        // colon variant "file:" + path with forward slashes.
                        string sql = "SELECT System.ItemPathDisplay FROM SystemIndex WHERE " +
                                     "System.FileName = '" + EscapeForSearchSql(filename) +
                                     "' AND SCOPE = 'file:" + EscapeForSearchSql(full.Replace('\\', '/')) + "'";
                        RunLineTool("powershell.exe", new[]
                        {
                            "-NoProfile", "-NonInteractive", "-Command",
                            BuildAdodbScript(sql, emitRows: true)
                        }, scoped);
                    }
                }
            }
            catch (Exception ex)
            {
                // RunLineTool catches its own exceptions, so this mainly records failures from
                // building the arguments.
                retry.Error = ex.GetType().Name + ": " + ex.Message;
            }

            sw.Stop();
            retry.ElapsedMs = sw.ElapsedMilliseconds;
            retry.RawLines = scoped.Diagnostics.RawLines;
            retry.Accepted = scoped.Results.Count;
            // An exception caught here wins; otherwise a tool error, then stderr text, explains a
            // retry that found nothing.
            retry.Error ??= scoped.Diagnostics.Error ?? scoped.Diagnostics.StdErr;
            foreach (var path in scoped.Results)
            {
                // Only five sample paths per scope are kept, while Accepted still counts every
                // hit.
                if (retry.SamplePaths.Count >= 5)
                    break;
                retry.SamplePaths.Add(path);
            }
            // One accepted hit in any scope sets the flag, and it is never reset within a call.
            if (retry.Accepted > 0)
                diagnostics.ScopedRetryFoundWhatGlobalMissed = true;

            diagnostics.ScopedRetry.Add(retry);
        }
    }

    /// <summary>
    /// Names the backend and resolved executable without running a search, for telemetry.
    /// The executable is reported even when missing — turning an opaque "index search
    /// returned 0" into a named, actionable environment problem is the whole point.
    /// </summary>
    public static (string Tool, string? ToolPath) DescribeBackend()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            string mdfind = "/usr/bin/mdfind";
            // The tool-path slot carries the "MISSING:" note instead of null so the telemetry
            // names the absent executable.
            return (ToolMdfind, File.Exists(mdfind) ? mdfind : "MISSING: " + mdfind + " not present");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            string? cli = FindEverythingCli();
            return cli != null
                ? (ToolEverything, cli)
                : (ToolWindowsSearchAdodb, "Windows Search SystemIndex via ADODB. NOTE: " +
                    "SystemIndex covers only locations added to Indexing Options — by default " +
                    "the user profile. Secondary drives, external/removable media and network " +
                    "shares are NOT indexed by default, so media on a show drive is invisible " +
                    "here and the only remaining coverage is the explicit search_paths.");
        }

        return (ToolUnsupported, RuntimeInformation.OSDescription);
    }

    private static IndexSearchOutcome SearchSpotlight(string filename)
    {
        var outcome = new IndexSearchOutcome();
        var d = outcome.Diagnostics;
        d.Tool = ToolMdfind;
        d.ToolPath = "/usr/bin/mdfind";

        // [c] makes the comparison case-insensitive. Without it a file named with different
        // capitalisation is never returned even though the media checker (absolute path on a
        // case-insensitive volume) streams it fine.
        string query = "kMDItemFSName == '" + EscapeForMdfind(filename) + "'c";
        d.Query = query;
        // The query is passed as a single ArgumentList element, so no shell quoting is involved;
        // only mdfind's own string syntax needs escaping.
        RunLineTool(d.ToolPath, new[] { query }, outcome);
        return outcome;
    }

    private static IndexSearchOutcome SearchWindowsIndex(string filename)
    {
        var outcome = new IndexSearchOutcome();
        var d = outcome.Diagnostics;
        string? everythingCli = FindEverythingCli();

        if (everythingCli != null)
        {
            // Everything CLI matches FileName case-insensitively by default.
            d.Tool = ToolEverything;
            d.ToolPath = everythingCli;
            d.Query = filename;
            // -u is passed to the Everything CLI with every query, global and scoped alike.
            RunLineTool(everythingCli, new[] { "-nologo", "-u", filename }, outcome);
            return outcome;
        }

        // Windows: File Explorer's SystemIndex, queried through ADODB, matched
        // case-insensitively on FileName. If the index is disabled or the service is
        // stopped, the script reports the failure on stderr.
        d.Tool = ToolWindowsSearchAdodb;
        d.ToolPath = "powershell.exe";
        d.Query = "SELECT System.ItemPathDisplay FROM SystemIndex WHERE System.FileName = '" +
                  EscapeForSearchSql(filename) + "'";
        // d.Query holds the readable SQL; the query actually executed travels Base64-encoded
        // inside the PowerShell script.
        RunLineTool("powershell.exe", BuildWindowsSearchArgs(filename), outcome);
        return outcome;
    }

    // Runs an external search tool and harvests its stdout as candidate paths. Paths are
    // filtered through File.Exists rather than trusted: stale index entries are normal and
    // are never treated as found. Always fills diagnostics; rejected-path samples are kept
    // only when telemetry is enabled. Stderr is drained and surfaced for failure notes.
    private static void RunLineTool(
        string fileName,
        IEnumerable<string> arguments,
        IndexSearchOutcome outcome)
    {
        var d = outcome.Diagnostics;
        var sw = Stopwatch.StartNew();
        var stderr = new StringBuilder();
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in arguments)
                startInfo.ArgumentList.Add(arg);

            using var process = new Process();
            process.StartInfo = startInfo;
            // Stderr is read asynchronously while stdout is read on this thread; reading both
            // synchronously could deadlock when one pipe buffer fills.
            process.ErrorDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (stderr)
                {
                    // The cap is checked before appending, so stderr stays under StdErrCapBytes
                    // and later lines are dropped, not the earliest.
                    if (stderr.Length + e.Data.Length + 1 <= StdErrCapBytes)
                        stderr.AppendLine(e.Data);
                    else
                        d.StdErrTruncated = true;
                }
            };
            process.Start();
            // Launched is set only after Start returns, so it stays false when the executable
            // cannot be started.
            d.Launched = true;
            process.BeginErrorReadLine();

            // Read stdout until EOF rather than polling HasExited, filtering as we go.
            string? line;
            // This loop blocks until the tool closes stdout, so the watchdog below only bounds the
            // wait after EOF, not a tool that hangs while still writing.
            while ((line = process.StandardOutput.ReadLine()) != null)
            {
                d.RawLines++;
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                string candidate = line.Trim();
                // Lines are trimmed first; a path with real leading or trailing spaces cannot
                // match on disk and is counted as dropped.
                if (File.Exists(candidate))
                {
                    outcome.Results.Add(candidate);
                    d.Accepted++;
                }
                else
                {
                    d.DroppedNotExisting++;
                    if (Telemetry.Enabled)
                    {
                        if (d.DroppedSamples.Count < MaxDroppedSamples)
                            d.DroppedSamples.Add(candidate);
                        else
                            d.DroppedSamplesTruncated = true;
                    }
                }
            }
            // Watchdog, not timeout: a tool that wrote hits and then hangs at exit is still
            // a success. TimedOut means WE killed a still-running tool.
            if (!process.WaitForExit(ProcessTimeoutMs))
            {
                d.TimedOut = true;
                // Kill failures are ignored because the process may exit between the timeout and
                // the kill.
                try { process.Kill(entireProcessTree: true); } catch { }
            }
            else
            {
                // ExitCode is read only after a confirmed exit; on timeout it stays null.
                d.ExitCode = process.ExitCode;
            }
        }
        catch (Exception ex)
        {
            // Failure here must not look like an empty result.
            d.Error = ex.GetType().Name + ": " + ex.Message;
            // An exception leaves Results as collected up to that point, with Error set to show
            // the list may be incomplete.
            Console.Error.WriteLine("Index search error (" + fileName + "): " + d.Error);
        }
        sw.Stop();
        d.ElapsedMs = sw.ElapsedMilliseconds;
        // The lock guards against a late ErrorDataReceived callback still appending while the text
        // is read.
        lock (stderr)
        {
            if (stderr.Length > 0) d.StdErr = stderr.ToString().TrimEnd();
        }
    }

    /// <summary>
    /// One-shot probe of whether a direct path lies inside an index scope. Deliberately NOT
    /// routed through RunLineTool/IndexSearchDiagnostics, so it leaves no search diagnostics.
    /// </summary>
    public static IndexScopeProbe ProbeIndexScope(string path)
    {
        var probe = new IndexScopeProbe { Path = path };
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string volume = ResolveMacVolume(path);
                probe.Volume = volume;
                string? tool = File.Exists("/usr/bin/mdutil") ? "/usr/bin/mdutil"
                             : File.Exists("/usr/sbin/mdutil") ? "/usr/sbin/mdutil" : null;
                if (tool == null)
                {
                    probe.Detail = "mdutil not found in /usr/bin or /usr/sbin";
                    return probe;
                }
                string output = RunCapture(tool, new[] { "-s", volume });
                probe.Detail = output.Trim();
                // Server search is checked before "Indexing enabled" because that output can
                // mention both, and the network-volume caveat must not be lost.
                if (output.Contains("Server search enabled", StringComparison.OrdinalIgnoreCase))
                {
                    // Server search (network volume): searchable only through an explicitly
                    // scoped query; an unscoped mdfind returns nothing for it.
                    probe.Indexed = true;
                    probe.Detail = "SERVER SEARCH (network volume): searchable only via an " +
                        "explicitly scoped query; an unscoped mdfind will NOT return files " +
                        "here. | " + output.Trim();
                }
                else if (output.Contains("Indexing enabled", StringComparison.OrdinalIgnoreCase))
                {
                    probe.Indexed = true;
                }
                else if (output.Contains("Indexing disabled", StringComparison.OrdinalIgnoreCase)
                    || output.Contains("No index", StringComparison.OrdinalIgnoreCase)
                    || output.Contains("not supported", StringComparison.OrdinalIgnoreCase))
                {
                    probe.Indexed = false;
                }
                // Anything else (e.g. a one-off "Error: unknown indexing state") leaves probe.Indexed null.
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                string output = RunCapture("powershell.exe", BuildWindowsScopeProbeArgs(path));
                probe.Detail = output.Trim();
                // Unverifiable (provider error, timeout, marker missing) deliberately
                // stays Indexed=null, same as macOS's "Error: unknown indexing state".
                if (output.Contains("SCOPE_HAS_ROWS", StringComparison.Ordinal))
                {
                    probe.Indexed = true;
                }
                else if (output.Contains("SCOPE_EMPTY", StringComparison.Ordinal))
                {
                    probe.Indexed = false;
                }
            }
        }
        catch (Exception ex)
        {
            probe.Detail = ex.GetType().Name + ": " + ex.Message;
        }
        return probe;
    }

    /// <summary>
    /// Resolves the file's own mount/volume root (what mdutil's -s flag examines): "/Volumes/NAME"
    /// for files under /Volumes, otherwise "/" (internal/APFS volume, including Data volume files).
    /// </summary>
    private static string ResolveMacVolume(string path)
    {
        try
        {
            string full = Path.GetFullPath(path);
            if (full.StartsWith("/Volumes/", StringComparison.Ordinal))
            {
                string rest = full.Substring("/Volumes/".Length);
                int slash = rest.IndexOf('/');
                // Example: "/Volumes/Media/Show/a.mov" yields "/Volumes/Media"; "/Volumes/Media"
                // alone, with no trailing slash, is returned whole.
                return slash < 0 ? full : "/Volumes/" + rest.Substring(0, slash);
            }
            return "/";
        }
        catch
        {
            return "/";
        }
    }

    private static string RunCapture(string fileName, IEnumerable<string> arguments)
    {
        var sb = new StringBuilder();
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = fileName,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in arguments)
                startInfo.ArgumentList.Add(arg);

            using var process = new Process();
            process.StartInfo = startInfo;
            process.Start();
            // Both pipes are read asynchronously, so neither can fill and stall the probe, and a
            // tool that hangs with its pipes open still meets this 15-second limit.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(15000))
            {
                // mdutil on a network mount can hang; don't wait for it forever.
                try { process.Kill(entireProcessTree: true); } catch { }
                // This text is returned as the probe output and matches no state string, so the
                // caller leaves Indexed null.
                return "probe timed out";
            }
            sb.Append(stdoutTask.GetAwaiter().GetResult());
            string stderr = stderrTask.GetAwaiter().GetResult();
            if (!string.IsNullOrWhiteSpace(stderr)) sb.AppendLine().Append("stderr: ").Append(stderr);
        }
        catch (Exception ex)
        {
            sb.Append(ex.GetType().Name).Append(": ").Append(ex.Message);
        }
        return sb.ToString();
    }

    private static string? FindEverythingCli()
    {
        try
        {
            // Only these three fixed install locations are checked; an es.exe elsewhere on PATH is
            // not found, and the ADODB backend is used instead.
            string[] candidates = new[]
            {
                @"C:\Program Files\Everything\es.exe",
                @"C:\Program Files (x86)\Everything\es.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Everything\es.exe")
            };
            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch
        {
            // Environment lookup can fail in locked-down contexts; treat as not found.
        }
        return null;
    }

    private static string[] BuildWindowsSearchArgs(string filename)
    {
        string sql = "SELECT System.ItemPathDisplay FROM SystemIndex WHERE System.FileName = '" +
                     EscapeForSearchSql(filename) + "'";

        return new[]
        {
            "-NoProfile",
            "-NonInteractive",
            "-Command",
            BuildAdodbScript(sql, emitRows: true)
        };
    }

    private static string[] BuildWindowsScopeProbeArgs(string path)
    {
        // The SCOPE predicate takes forward slashes, for example "D:\Shows" becomes
        // "file:D:/Shows".
        string scopePath = path.Replace('\\', '/');
        string sql = "SELECT TOP 1 System.ItemPathDisplay FROM SystemIndex WHERE " +
                     "SCOPE = 'file:" + EscapeForSearchSql(scopePath) + "'";
        return new[]
        {
            "-NoProfile",
            "-NonInteractive",
            "-Command",
            BuildAdodbScript(sql, emitRows: false)
        };
    }

    // emitRows=true: single System.ItemPathDisplay column, one path per output line.
    // emitRows=false: emit only the SCOPE_HAS_ROWS / SCOPE_EMPTY marker.
    private static string BuildAdodbScript(string sql, bool emitRows)
    {
        // The query travels Base64-encoded so no character in it can end the script's string.
        string encodedSql = Convert.ToBase64String(Encoding.Unicode.GetBytes(sql));
        var sb = new StringBuilder();
        // Stop turns non-terminating COM errors into exceptions so the catch can emit the
        // WINDOWS_SEARCH_FAILED marker on stderr.
        sb.Append("$ErrorActionPreference='Stop'; ");
        sb.Append("try { ");
        sb.Append("$c = New-Object -ComObject ADODB.Connection; ");
        sb.Append("$c.Open('Provider=Search.CollatorDSO;Extended Properties=\"Application=Windows\";'); ");
        sb.Append("$sql = [System.Text.Encoding]::Unicode.GetString([System.Convert]::FromBase64String('").Append(encodedSql).Append("')); ");
        sb.Append("$rs = $c.Execute($sql); ");
        if (emitRows)
        {
            sb.Append("while (-not $rs.EOF) { $rs.Fields.Item('System.ItemPathDisplay').Value; $rs.MoveNext() } ");
        }
        else
        {
            // Callers match these exact markers ordinally; renaming them here silently turns every
            // probe result into null.
            sb.Append("if ($rs.EOF) { 'SCOPE_EMPTY' } else { 'SCOPE_HAS_ROWS' } ");
        }
        sb.Append("$rs.Close(); $c.Close() ");
        sb.Append("} catch { Write-Error (\"WINDOWS_SEARCH_FAILED: \" + $_.Exception.Message) }");
        return sb.ToString();
    }

    private static string EscapeForSearchSql(string value)
    {
        // Only single quotes are doubled, enough to keep the value inside a SQL string literal.
        return value.Replace("'", "''");
    }

    private static string EscapeForMdfind(string value)
    {
        // Backslashes are escaped before quotes; in the other order the backslash added for a
        // quote would be doubled again. A null value becomes an empty query string.
        return (value ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
    }
}
