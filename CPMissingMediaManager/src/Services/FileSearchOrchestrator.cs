using CPMissingMediaManager.Models;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CPMissingMediaManager.Services
{
    /// <summary>
    /// Drives one relinking run: each requested file is searched, evaluated and classified in
    /// request order. When telemetry is off, only the results and summary are returned; the
    /// warnings, environment and request echo are left unset.
    /// </summary>
    public class FileSearchOrchestrator
    {
        // ------------------------------------------------------------------
        // DIAGNOSTICS-ONLY BOUNDS (explicit design decisions, all tunable)
        //
        // These bound what the sidecar RECORDS, never what it SEARCHES.
        // Nothing below changes a single match / status / checksum outcome,
        // and nothing in here gates control flow.
        // ------------------------------------------------------------------

        /// <summary>
        /// Soft ceiling on the SUM of SearchPathDiagnostics entries ACROSS ALL
        /// FILES in one run, not per file. The per-file share is
        /// derived from this and the file count at search time (see
        /// CollapseSearchPaths), so the result stays near this figure however
        /// many files are searched. Truncation is disclosed, never silent.
        /// </summary>
        private const int SearchPathRecordBudget = 240;

        /// <summary>
        /// Absolute ceiling on records kept for any one file, regardless of
        /// file count. This keeps a volume root path (which matches nothing
        /// but exhausts the time budget) from bloating a single file's payload.
        /// </summary>
        private const int MaxSearchPathRecordsPerFile = 12;

        /// <summary>
        /// Floor for the per-file record share. Keeps at least the explicit
        /// roots even in a run with very many files, so RootMatchesSystemRule
        /// and UnusableReason are never starved out.
        /// </summary>
        private const int MinSearchPathRecordsPerFile = 2;

        /// <summary>
        /// Per-file ceiling on returned FileCandidate records. Real matches are
        /// expected to be ≤1, so 25 keeps every plausible "why wasn't this the
        /// answer" candidate while capping pathological index results.
        /// </summary>
        private const int MaxCandidateRecordsPerFile = 25;

        /// <summary>
        /// Number of dropped-candidate paths sampled per file once the
        /// candidate deduplication set proves non-empty. The count is always
        /// exact; only the sample is bounded.
        /// </summary>
        private const int MaxDedupSamples = 10;

        /// <summary>
        /// Per-list ceiling for the request echo. This bounds the search_paths
        /// and filename sample lists.
        /// </summary>
        private const int MaxEchoSamples = 20;

        /// <summary>
        /// Shared by every file in the run. The per-file record share in CollapseSearchPaths is
        /// divided by its Files.Count.
        /// </summary>
        private readonly SearchRequest _request;
        /// <summary>
        /// Receives every human-readable progress line, including the one-line [CPMM-SUMMARY] per
        /// file, so it is called many times per file.
        /// </summary>
        private readonly Action<string> _progressReporter;

        // Probe each distinct directory once per run: a library typically has
        // many files in the same folder.
        private readonly Dictionary<string, IndexScopeProbe> _scopeProbeCache =
            new(StringComparer.OrdinalIgnoreCase);

        public FileSearchOrchestrator(SearchRequest request, Action<string> progressReporter)
        {
            _request = request;
            _progressReporter = progressReporter;
        }

        /// <summary>
        /// Calculate a similarity score between two paths.
        /// Candidates whose parent directory shares components with the original path's
        /// parent directory score higher. This handles CaltaLia / Capture One renames
        /// where the file was moved alongside its new path (e.g. same LUT tree but
        /// different date folder).
        /// </summary>
        private int CalculatePathSimilarity(string candidatePath, string originalPath)
        {
            // No original path means there is nothing to compare against, so every candidate ties
            // at 0 and keeps its incoming order in the stable sort.
            if (string.IsNullOrEmpty(originalPath))
                return 0;

            // A bare filename or a root path yields null here. Coercing it to empty makes the
            // component arrays empty, which returns 0 below.
            var candidateDir = Path.GetDirectoryName(candidatePath) ?? "";
            var originalDir = Path.GetDirectoryName(originalPath) ?? "";

            var candidateComponents = GetPathComponents(candidateDir);
            var originalComponents = GetPathComponents(originalDir);

            // Either side having no folder components means no shared tail can exist.
            if (candidateComponents.Length == 0 || originalComponents.Length == 0)
                return 0;

            // Walk the trailing components from the immediate parent directory
            // outwards, counting how many components match. Components further
            // from the file's immediate folder get diminishing weight.
            var score = 0;
            // Only the shorter depth can be walked from the tail, so a shallow candidate cannot be
            // credited for the extra parents of a deep original.
            var compareLength = Math.Min(candidateComponents.Length, originalComponents.Length);

            // Stops at the first mismatch, so only an unbroken run of equal trailing folders
            // counts. For original /v/2023/LUT/a.mov and candidate /v/2024/LUT/a.mov, LUT scores
            // 100, then 2023 against 2024 breaks, giving 100. If 2023 also matched, the score
            // would be 100 + 50 = 150.
            for (var depth = 0; depth < compareLength; depth++)
            {
                // Index from the end so that depth 0 is the immediate parent on both sides,
                // whatever the absolute depth of each path.
                var candidatePart = candidateComponents[candidateComponents.Length - 1 - depth];
                var originalPart = originalComponents[originalComponents.Length - 1 - depth];

                // Case is ignored, so paths differing only in folder casing still score.
                if (!string.Equals(candidatePart, originalPart, StringComparison.OrdinalIgnoreCase))
                    break;

                // Direct match (depth 0) carries the most weight; closer = higher.
                score += 100 / (depth + 1);
            }

            // The weights run 100, 50, 33, 25 and so on by integer division. A path matching three
            // trailing folders scores 183.
            return score;
        }

        /// <summary>
        /// Accepts both separators so that mixed-separator paths from the host split the same way.
        /// RemoveEmptyEntries drops the empty piece before a leading slash and any doubled
        /// separators.
        /// </summary>
        private string[] GetPathComponents(string path)
        {
            if (string.IsNullOrEmpty(path))
                return Array.Empty<string>();

            return path.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
        }

        public SearchResults Execute()
        {
            var results = new List<FileResult>();
            // Total is the request count. A status string not listed in the switch below still
            // counts toward Total but toward no bucket.
            var summary = new SearchSummary { Total = _request.Files.Count };
            var runClock = Stopwatch.StartNew();
            int filesFallbackToDirectoryDespiteIndex = 0;
            int filesWithNoDirectoryFallback = 0;
            int filesOriginalPathExists = 0;
            int filesWithNearMisses = 0;
            int filesScopedRetryRescued = 0;
            // One-based position for the progress prefix, e.g. "[3/40]".
            int fileNumber = 0;

            foreach (var fileToFind in _request.Files)
            {
                fileNumber++;
                _progressReporter($"[{fileNumber}/{_request.Files.Count}] Searching for: {fileToFind.Filename}");

                // SearchForFile traps its own exceptions into an "error" status, so one bad file
                // does not stop the run.
                var result = SearchForFile(fileToFind);
                results.Add(result);

                // Diagnostics are attached only when telemetry is on. Gating here keeps the
                // counters at zero otherwise, and the warnings below are only built in that case.
                var d = Telemetry.Enabled ? result.Diagnostics : null;
                if (d != null)
                {
                    // These reason strings must match the literals set in SearchForFile exactly;
                    // renaming one side silently zeroes the matching warning.
                    if (d.DirectorySearchSkippedReason == "index_returned_candidates")
                        filesFallbackToDirectoryDespiteIndex++;
                    if (d.DirectorySearchSkippedReason == "no_search_paths")
                        filesWithNoDirectoryFallback++;
                    if (d.OriginalPathExists == true)
                        filesOriginalPathExists++;
                    if (d.NearMisses.Count > 0)
                        filesWithNearMisses++;
                    if (d.Index != null && d.Index.ScopedRetryFoundWhatGlobalMissed)
                        filesScopedRetryRescued++;
                }

                // The cases must match the Status values assigned in SearchForFile.
                switch (result.Status)
                {
                    case FileStatus.Matched: summary.Matched++; break;
                    case FileStatus.FilenameMatched: summary.FilenameMatched++; break;
                    case FileStatus.FallbackCandidates: summary.FallbackCandidates++; break;
                    case FileStatus.NotFound: summary.NotFound++; break;
                    case FileStatus.CloudOnly: summary.CloudOnly++; break;
                    case FileStatus.ChecksumMismatch: summary.ChecksumMismatch++; break;
                    case FileStatus.Error: summary.Errors++; break;
                }
            }

            runClock.Stop();

            var searchResults = new SearchResults
            {
                Results = results,
                Summary = summary
            };

            // Without telemetry the caller gets only Results and Summary.
            if (!Telemetry.Enabled)
                return searchResults;

            searchResults.Warnings = new List<string>();
            searchResults.Environment = BuildEnvironmentInfo();
            searchResults.RequestEcho = BuildRequestEcho();
            searchResults.TotalElapsedMs = runClock.ElapsedMilliseconds;
            // Snapshot of every distinct scope probed during the run. The cache is keyed
            // case-insensitively, so each folder appears once.
            searchResults.IndexScopeProbes = new List<IndexScopeProbe>(_scopeProbeCache.Values);

            // ------------------------------------------------------------------
            // Plain-English explanations of the patterns that account for the
            // reported incident. Each is GENERAL — phrased so that any investigation
            // can act on it, not as a description of any one file or path.
            // ------------------------------------------------------------------
            if (filesFallbackToDirectoryDespiteIndex > 0)
            {
                // Counts are reported as "N of total" so the warning reads the same for a 1-file
                // run and a 500-file run.
                searchResults.Warnings.Add(
                    $"directory_search_short_circuited: for {filesFallbackToDirectoryDespiteIndex} of {_request.Files.Count} file(s) the OS " +
                    $"index returned at least one candidate, so the {_request.SearchPaths?.Count ?? 0} explicit " +
                    "search_path(s) were never scanned. A correct file sitting in one of those folders was not examined.");
            }
            if (filesWithNoDirectoryFallback > 0)
            {
                searchResults.Warnings.Add(
                    $"no_search_paths: {filesWithNoDirectoryFallback} file(s) had no directory-search fallback because search_paths " +
                    "was empty. The OS index was the entire search surface.");
            }
            if (filesOriginalPathExists > 0)
            {
                searchResults.Warnings.Add(
                    $"original_path_readable: {filesOriginalPathExists} file(s) were reported missing by the host but " +
                    "their stored original_path exists and is readable from this process. The file was never missing " +
                    "from the sidecar's point of view — look at the host-side missing test, not at the search.");
            }
            if (filesScopedRetryRescued > 0)
            {
                searchResults.Warnings.Add(
                    $"scoped_index_retry_rescued: for {filesScopedRetryRescued} file(s) the OS index DID hold the file, " +
                    "but only answered when asked with an explicit scope — the unscoped query the search actually uses " +
                    "returned nothing. Media on server / network / removable volumes behaves this way. Fix: query the " +
                    "index per-scope, or stop relying on the unscoped query alone.");
            }
            if (filesWithNearMisses > 0)
            {
                searchResults.Warnings.Add(
                    $"near_misses_present: {filesWithNearMisses} file(s) had a file on disk in a scanned folder whose name " +
                    "was rejected by the matcher (see per-file diagnostics.near_misses). This is direct evidence the file " +
                    "was present and the name comparison is what failed.");
            }

            // Queried again, separately from BuildEnvironmentInfo, only to decide whether the
            // Windows Search coverage warning applies.
            var (backend, backendDetail) = IndexedSearchService.DescribeBackend();
            if (backend == IndexedSearchService.ToolWindowsSearchAdodb)
            {
                searchResults.Warnings.Add(
                    "windows_index_scope: this run used Windows Search (SystemIndex). It indexes only the locations " +
                    "listed in Indexing Options — by default the user profile. Secondary internal drives, external / " +
                    "removable media and network shares are not indexed by default, so media held there cannot be " +
                    "found by the index and is only reachable via search_paths. " + backendDetail);
            }

            return searchResults;
        }

        // ==================================================================
        // Diagnostics plumbing
        // ==================================================================

        private static EnvironmentInfo BuildEnvironmentInfo()
        {
            var (backend, backendDetail) = IndexedSearchService.DescribeBackend();

            var info = new EnvironmentInfo
            {
                SidecarVersion = "1.1.0-telemetry",
                OsDescription = RuntimeInformation.OSDescription,
                OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                Framework = RuntimeInformation.FrameworkDescription,
                IndexBackend = backend,
                IndexBackendDetail = backendDetail,
            };
            // The user name can throw on some platforms or sandboxed accounts. A failure only
            // leaves the field unset.
            try { info.UserName = Environment.UserName; } catch { }

            // Long-path support is a Windows registry setting, so other platforms leave the field
            // null.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                info.WindowsLongPathsEnabled = ProbeWindowsLongPaths();

            info.CaseSensitiveFsProbe = ProbeCaseSensitivity();

            return info;
        }

        /// <summary>
        /// Returns true or false when the registry value can be read, false when the value is
        /// absent, and null when reg.exe cannot run, times out or prints an unparseable value.
        /// </summary>
        private static bool? ProbeWindowsLongPaths()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "reg.exe",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                // ArgumentList passes each token separately, so the key path with backslashes
                // needs no quoting.
                psi.ArgumentList.Add("query");
                psi.ArgumentList.Add(@"HKLM\SYSTEM\CurrentControlSet\Control\FileSystem");
                psi.ArgumentList.Add("/v");
                psi.ArgumentList.Add("LongPathsEnabled");

                using var process = Process.Start(psi);
                if (process == null) return null;

                // Both redirected streams are drained before waiting. Waiting first could block if
                // the child fills a pipe buffer that nobody reads.
                var stdout = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                // Ten-second cap. The process tree is killed so a hung reg.exe cannot outlive the
                // probe.
                if (!process.WaitForExit(10000))
                {
                    try { process.Kill(entireProcessTree: true); } catch { }
                    return null;
                }

                var idx = stdout.IndexOf("LongPathsEnabled", StringComparison.OrdinalIgnoreCase);
                // reg.exe prints nothing matching when the value does not exist, which the system
                // treats as disabled.
                if (idx < 0) return false; // value absent => disabled
                var after = stdout.Substring(idx);
                var hex = after.IndexOf("0x", StringComparison.OrdinalIgnoreCase);
                if (hex < 0) return null;
                // Takes the hex digits after "0x" up to the first non-hex character, e.g. "0x1"
                // gives 1, which is true.
                var digits = new string(after.Substring(hex + 2).TakeWhile(Uri.IsHexDigit).ToArray());
                if (digits.Length == 0) return null;
                return Convert.ToInt32(digits, 16) != 0;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns true for a case-sensitive temp filesystem, false for an insensitive one, and
        /// null if the probe file cannot be written. It only describes the volume holding the temp
        /// folder, not the searched volumes.
        /// </summary>
        private static bool? ProbeCaseSensitivity()
        {
            string path = null;
            try
            {
                // The GUID makes the name unique per call, so concurrent runs cannot collide or
                // see each other's probe.
                path = Path.Combine(Path.GetTempPath(), "cpmm_case_probe_" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(path, "probe");
                // Only the file name is upper-cased. The directory part is left as returned so
                // that the test is about this one file.
                var upper = Path.Combine(Path.GetDirectoryName(path), Path.GetFileName(path).ToUpperInvariant());
                // On a case-INSENSITIVE filesystem this exists(); on sensitive it does not.
                return !File.Exists(upper);
            }
            catch
            {
                return null;
            }
            finally
            {
                // Cleanup runs on every path, including after an exception. Deletion failures are
                // swallowed so the probe never throws.
                try { if (path != null && File.Exists(path)) File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Summarises the request the host sent so that request-side causes can be separated from
        /// search-side causes. Counts are exact; sample lists stop at MaxEchoSamples entries.
        /// </summary>
        private RequestEcho BuildRequestEcho()
        {
            var echo = new RequestEcho
            {
                UseIndexedSearch = _request.UseIndexedSearch,
                FileCount = _request.Files.Count,
                SearchPathCount = _request.SearchPaths?.Count ?? 0,
            };

            if (_request.SearchPaths != null)
                echo.SearchPaths.AddRange(_request.SearchPaths.Take(MaxEchoSamples));

            foreach (var f in _request.Files)
            {
                if (!string.IsNullOrEmpty(f.Checksum)) echo.FilesWithChecksum++;
                // Zero or negative means the size is unknown. Such files take the unknown-size
                // branch of the checksum-less fallback.
                if (f.ExpectedFileSize <= 0) echo.FilesWithZeroExpectedSize++;
                if (f.FallbackAllowed) echo.FilesWithFallbackAllowed++;

                // A null filename is treated as empty so the checks below never throw.
                var name = f.Filename ?? "";
                // A separator inside Filename means the host sent a path where a bare name was
                // expected.
                if (name.Contains('/') || name.Contains('\\'))
                {
                    echo.CountWithPathInFilename++;
                    if (echo.FilesWithPathInFilename.Count < MaxEchoSamples)
                        echo.FilesWithPathInFilename.Add(name);
                }
                // Leading or trailing whitespace in the name is recorded because it will not equal
                // the name on disk.
                if (name != name.Trim())
                {
                    echo.CountWithUntrimmedFilename++;
                    if (echo.FilesWithUntrimmedFilename.Count < MaxEchoSamples)
                        echo.FilesWithUntrimmedFilename.Add(name);
                }
                foreach (var ch in name)
                {
                    // Any character above 127 marks a non-ASCII name. Such names are where
                    // normalisation differences between host and filesystem show up.
                    if (ch > 127)
                    {
                        echo.CountWithNonAsciiFilename++;
                        if (echo.FilesWithNonAsciiFilename.Count < MaxEchoSamples)
                            echo.FilesWithNonAsciiFilename.Add(name);
                        break; // one per file
                    }
                }
            }

            return echo;
        }

        // ------------------------- core per-file search -------------------------

        private FileResult SearchForFile(FileToFind fileToFind)
        {
            // Starts as not_found, so every early return without a candidate reports not_found.
            var result = new FileResult
            {
                Filename = fileToFind.Filename,
                OriginalPath = fileToFind.OriginalPath,
                ExpectedChecksum = fileToFind.Checksum,
                ExpectedFileSize = fileToFind.ExpectedFileSize,
                Status = FileStatus.NotFound
            };

            // Always allocated so the code below can write to it unconditionally. It is only
            // attached to the result when telemetry is on.
            var diag = new FileDiagnostics();
            if (Telemetry.Enabled) result.Diagnostics = diag;

            // Times the whole per-file search. The finally block records it even when an exception
            // ends the search.
            var fileClock = Stopwatch.StartNew();
            // path -> which search source(s) returned it, for per-candidate telemetry
            var candidateSource = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (Telemetry.Enabled)
                    RecordOriginalPathState(fileToFind, diag);

                // Deduplicates across sources ignoring case. Two hits that differ only in case
                // count as one candidate, and the repeat is recorded in the dedup sample.
                var allSearchResults = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // MULTI-SOURCE SEARCH STRATEGY:
                // 1. If UseIndexedSearch is enabled, try indexed search first; fall back to directory search only when it returns nothing
                // 2. If UseIndexedSearch is disabled, run directory search only

                if (_request.UseIndexedSearch)
                {
                    _progressReporter("  Using indexed search...");

                    // Build scope for indexed search - use directory of the original file path
                    var searchScopes = new List<string>();
                    // GetDirectoryName can throw on a malformed path. The index query then runs
                    // with only the explicit search paths as scopes.
                    try
                    {
                        var dir = Path.GetDirectoryName(fileToFind.OriginalPath);
                        if (!string.IsNullOrEmpty(dir)) searchScopes.Add(dir);
                    }
                    catch
                    {
                        // If parsing fails, continue with what we have
                    }

                    // Also add explicit search paths as scopes if provided
                    if (_request.SearchPaths != null)
                    {
                        searchScopes.AddRange(_request.SearchPaths);
                    }

                    var indexClock = Stopwatch.StartNew();
                    // Scopes are passed along, but whether the query itself is scoped is decided
                    // by IndexedSearchService. The retry diagnostics below distinguish the two
                    // cases.
                    var indexOutcome = IndexedSearchService.SearchByFilename(fileToFind.Filename, searchScopes);
                    indexClock.Stop();
                    diag.Index = indexOutcome.Diagnostics;
                    diag.IndexMs = indexClock.ElapsedMilliseconds;

                    // Surfaced per file and counted in Execute, because this pattern means the
                    // index can find the file only when given a scope.
                    if (indexOutcome.Diagnostics.ScopedRetryFoundWhatGlobalMissed)
                    {
                        diag.Notes.Add(
                            "SCOPED INDEX RETRY FOUND WHAT THE UNSCOPED QUERY MISSED. The OS index does hold this file, " +
                            "but the unscoped query the search actually uses did not return it. This is the signature of " +
                            "media on a server / network / removable volume that the index will only report when asked " +
                            "with an explicit scope.");
                        foreach (var retry in indexOutcome.Diagnostics.ScopedRetry)
                        {
                            if (retry.Accepted > 0)
                                _progressReporter($"  SCOPED RETRY HIT: scope='{retry.Scope}' found {retry.Accepted} — {string.Join(" | ", retry.SamplePaths)}");
                        }
                    }

                    // Paths are added in index order, which later serves as the tie-break order
                    // among equal similarity scores.
                    foreach (var p in indexOutcome.Results)
                    {
                        if (allSearchResults.Add(p))
                        {
                            candidateSource[p] = "index";
                            diag.CandidatesFromIndex++;
                        }
                        else
                        {
                            RecordDeduplicated(diag, p);
                        }

                        // Flag the /System/Volumes/Data firmlink path form: it denotes
                        // the same object under a different string, which becomes host-visible
                        // when the sidecar stores or returns it.
                        if (p.StartsWith("/System/Volumes/Data/", StringComparison.Ordinal))
                        {
                            diag.Notes.Add(
                                $"Index returned a firmlink path '{p}'. The equivalent mount path is " +
                                $"'{p.Substring("/System/Volumes/Data".Length)}'. These resolve to the same file but " +
                                "compare as different strings, so storing this form can make a later path-equality " +
                                "check disagree with the host's stored path.");
                        }
                    }

                    var ix = indexOutcome.Diagnostics;
                    _progressReporter(
                        $"  index[{ix.Tool}]: {ix.Accepted} accepted, {ix.RawLines} raw line(s), " +
                        $"{ix.DroppedNotExisting} dropped (File.Exists false), exit={ix.ExitCode?.ToString() ?? "n/a"}" +
                        $"{(ix.TimedOut ? ", TIMED OUT" : "")} in {ix.ElapsedMs}ms");
                    if (!string.IsNullOrWhiteSpace(ix.Error))
                        _progressReporter($"  index ERROR: {ix.Error}");
                    if (!string.IsNullOrWhiteSpace(ix.StdErr))
                        _progressReporter($"  index stderr: {ix.StdErr}");
                    foreach (var dropped in ix.DroppedSamples)
                        _progressReporter($"    index hit dropped (does not exist / cannot stat): {dropped}");
                }

                // A non-null but empty SearchPaths list counts the same as none.
                var haveSearchPaths = _request.SearchPaths != null && _request.SearchPaths.Count > 0;

                // ==================== DIRECTORY SEARCH ====================
                // Run the directory search only if the index found nothing and
                // explicit search paths are provided.
                if (allSearchResults.Count == 0 && haveSearchPaths)
                {
                    if (_request.UseIndexedSearch)
                        _progressReporter("  Indexed search found nothing, falling back to directory search...");
                    else
                        _progressReporter("  Searching specified directories...");

                    var dirClock = Stopwatch.StartNew();
                    // The time budget bounds the scan. Roots that hit it are flagged
                    // AbortedTimeBudget and ranked up in CollapseSearchPaths.
                    var dirOutcome = DirectorySearchService.SearchInDirectories(
                        fileToFind.Filename,
                        _request.SearchPaths,
                        msg => _progressReporter("    " + msg),
                        _request.SearchTimeBudgetSeconds);
                    dirClock.Stop();

                    diag.DirectorySearchRan = true;
                    diag.DirectoryMs = dirClock.ElapsedMilliseconds;
                    // Bounds only what is recorded about the scanned roots; the search results
                    // below are unaffected.
                    CollapseSearchPaths(diag, dirOutcome.Paths);
                    diag.NearMisses.AddRange(dirOutcome.NearMisses);
                    diag.NearMissesTruncated = dirOutcome.NearMissesTruncated;

                    foreach (var p in dirOutcome.Results)
                    {
                        if (allSearchResults.Add(p))
                        {
                            candidateSource[p] = "directory";
                            diag.CandidatesFromDirectory++;
                        }
                        else
                        {
                            RecordDeduplicated(diag, p);
                        }
                    }

                    _progressReporter($"  Found {dirOutcome.Results.Count} in specified directories ({dirClock.ElapsedMilliseconds}ms)");
                }
                else if (allSearchResults.Count > 0 && haveSearchPaths)
                {
                    // If the indexed search found results, we trust it and skip
                    // re-scanning the specified directories.
                    diag.DirectorySearchSkippedReason = "index_returned_candidates";
                    // Record the supplied paths for the specific failure mode:
                    // the file was sitting in one of these folders and the scan was skipped.
                    diag.Notes.Add(
                        $"Directory search SKIPPED: the index returned {allSearchResults.Count} candidate(s), so the " +
                        $"{_request.SearchPaths.Count} explicit search_path(s) were not scanned: " +
                        string.Join(" | ", _request.SearchPaths));
                    _progressReporter($"  NOTE: directory search skipped — index returned {allSearchResults.Count} candidate(s); {_request.SearchPaths.Count} search_path(s) were NOT scanned");
                }
                else if (!haveSearchPaths)
                {
                    // Reached with or without index hits. It is the only skip reason when no paths
                    // were supplied.
                    diag.DirectorySearchSkippedReason = "no_search_paths";
                    diag.Notes.Add("No search_paths supplied; the OS index was the entire search surface.");
                }

                // Cheap relative to a search, and the only way to distinguish "the index
                // has nothing" from "the file is not in the indexed locations at all".
                if (Telemetry.Enabled && _request.ProbeIndexScope)
                    RecordIndexScopeProbes(fileToFind, diag);

                // Returning here skips candidate evaluation, but the finally block still records
                // the timing and the summary line.
                if (allSearchResults.Count == 0)
                {
                    result.Status = FileStatus.NotFound;
                    _progressReporter("  NOT FOUND: no candidates from any source");
                    return result;
                }

                _progressReporter($"  Evaluating {allSearchResults.Count} candidate(s)...");

                // Sort candidates by filename similarity to original path.
                // This helps prioritize candidates from the same directory structure
                // (e.g. CaltaLia / Capture One "Proxies" folders where proxies mirror
                // the original file's directory tree but live under a different date folder).
                var candidates = allSearchResults
                    .Select(p => new { Path = p, Similarity = CalculatePathSimilarity(p, fileToFind.OriginalPath) })
                    .OrderByDescending(x => x.Similarity)
                    .Select(x => x.Path)
                    .ToList();

                if (candidates.Count > 1)
                {
                    // Recomputed rather than carried from the sort. It only feeds the progress
                    // line.
                    var topSimilarity = CalculatePathSimilarity(candidates[0], fileToFind.OriginalPath);
                    if (topSimilarity > 0)
                        _progressReporter($"  Prioritizing by path similarity (top score: {topSimilarity})");
                }

                FileCandidate? matchingCandidate = null;
                FileCandidate? cloudOnlyCandidate = null;

                // Evaluation stops at the first checksum match. Candidates after it are never
                // evaluated and do not appear in result.Candidates.
                foreach (var candidatePath in candidates)
                {
                    var candidate = EvaluateCandidate(candidatePath, fileToFind);
                    if (Telemetry.Enabled)
                        candidate.Source = candidateSource.TryGetValue(candidatePath, out var s) ? s : "unknown";
                    result.Candidates.Add(candidate);
                    diag.CandidatesEvaluated++;

                    // The checksum is compared only when one was computed. EvaluateCandidate
                    // computes it only for local files within size tolerance.
                    if (candidate.Checksum != null &&
                        string.Equals(candidate.Checksum, fileToFind.Checksum, StringComparison.OrdinalIgnoreCase))
                    {
                        if (Telemetry.Enabled) candidate.Rejection = RejectionReason.Matched;
                        matchingCandidate = candidate;
                        break;
                    }

                    // Rejection is set only when evaluation left none, so earlier reasons such as
                    // a size mismatch or a hash error are never overwritten.
                    if (Telemetry.Enabled && candidate.Rejection == null && candidate.Checksum != null)
                    {
                        candidate.Rejection = RejectionReason.ChecksumDiffers;
                        candidate.RejectionDetail = "expected=" + Short(fileToFind.Checksum) + " actual=" + Short(candidate.Checksum);
                    }

                    if (Telemetry.Enabled)
                        _progressReporter($"    candidate [{candidate.Source}] {candidatePath} -> {candidate.Rejection ?? RejectionReason.NotEvaluated}{(candidate.RejectionDetail != null ? " (" + candidate.RejectionDetail + ")" : "")}");

                    // Keeps the first placeholder in similarity order, so the cloud_only result
                    // points at the best-ranked placeholder.
                    if (candidate.IsCloudOnly && cloudOnlyCandidate == null)
                    {
                        cloudOnlyCandidate = candidate;
                    }
                }

                // The checks below are ordered by priority: checksum match, then all-cloud, then
                // the checksum-less fallback, then a filename-only match.
                if (matchingCandidate != null)
                {
                    result.Status = FileStatus.Matched;
                    result.FoundPath = matchingCandidate.Path;
                    result.ActualChecksum = matchingCandidate.Checksum;
                    result.ActualFileSize = matchingCandidate.FileSize;
                    result.IsCloudOnly = false;
                    _progressReporter($"  MATCHED: {matchingCandidate.Path}");
                }
                else if (cloudOnlyCandidate != null && result.Candidates.All(c => c.IsCloudOnly || c.Checksum == null))
                {
                    // All candidates are cloud-only placeholders or failed to process
                    result.Status = FileStatus.CloudOnly;
                    result.FoundPath = cloudOnlyCandidate.Path;
                    result.ActualFileSize = cloudOnlyCandidate.FileSize;
                    result.IsCloudOnly = true;
                    _progressReporter($"  CLOUD ONLY: {cloudOnlyCandidate.Path}");
                }
                else if (string.IsNullOrEmpty(fileToFind.Checksum) && fileToFind.FallbackAllowed)
                {
                    // FALLBACK: No checksum provided. When the expected size is known,
                    // accept only candidates at exactly that size.
                    var sizedCandidates = fileToFind.ExpectedFileSize > 0
                        ? result.Candidates.Where(c => !c.IsCloudOnly && c.FileSize == fileToFind.ExpectedFileSize).ToList()
                        : ((Func<List<FileCandidate>>)(() => {
                            // unknown size: keep every local candidate, computing missing checksums
                            var list = new List<FileCandidate>();
                            foreach (var c in result.Candidates)
                            {
                                if (c.IsCloudOnly) continue;
                                // With an unknown size, candidates that were never hashed are
                                // hashed now so the result carries a checksum. A candidate whose
                                // hash fails is dropped from the list rather than ending the
                                // search.
                                if (c.Checksum == null)
                                {
                                    try
                                    {
                                        _progressReporter($"    Computing checksum (unknown-size fallback): {Path.GetFileName(c.Path)}");
                                        c.Checksum = ChecksumCalculator.CalculateChecksum(c.Path);
                                    }
                                    catch (Exception ex)
                                    {
                                        _progressReporter($"    Checksum compute failed for {c.Path}: {ex.Message}");
                                        continue;
                                    }
                                }
                                list.Add(c);
                            }
                            return list;
                        }))();

                    if (sizedCandidates.Count > 0)
                    {
                        // The first entry is the highest path-similarity candidate, because
                        // result.Candidates follows the sorted order.
                        var best = sizedCandidates.First();
                        result.Status = FileStatus.FallbackCandidates;
                        result.FoundPath = best.Path;
                        result.ActualChecksum = best.Checksum;
                        result.ActualFileSize = best.FileSize;
                        result.IsCloudOnly = false;
                        _progressReporter($"  FALLBACK CANDIDATES: {sizedCandidates.Count} candidate(s) (sizeKnown={fileToFind.ExpectedFileSize > 0}); best = {best.Path}");
                    }
                    else
                    {
                        result.Status = FileStatus.NotFound;
                        _progressReporter($"  NOT FOUND (fallback): {result.Candidates.Count} candidate(s) but none usable");
                    }
                }
                else
                {
                    // FILENAME-ONLY MATCH: Found files with matching filename but different checksum
                    // Pick the first non-cloud-only candidate as the best match
                    var filenameMatch = result.Candidates.FirstOrDefault(c => !c.IsCloudOnly) ?? result.Candidates.FirstOrDefault();

                    if (filenameMatch != null)
                    {
                        result.Status = FileStatus.FilenameMatched;
                        result.FoundPath = filenameMatch.Path;
                        result.ActualChecksum = filenameMatch.Checksum;
                        result.ActualFileSize = filenameMatch.FileSize;
                        result.IsCloudOnly = filenameMatch.IsCloudOnly;
                        _progressReporter($"  FILENAME MATCHED (checksum differs): {filenameMatch.Path}");
                    }
                    else
                    {
                        // Unreachable while at least one candidate exists, since filenameMatch is
                        // then non-null. It remains the status for an empty candidate list.
                        result.Status = FileStatus.ChecksumMismatch;
                        _progressReporter($"  CHECKSUM MISMATCH: {result.Candidates.Count} candidate(s) found but none match");
                    }
                }
            }
            catch (Exception ex)
            {
                result.Status = FileStatus.Error;
                result.Error = ex.GetType().Name + ": " + ex.Message;
                diag.Notes.Add("Unhandled exception during search: " + ex.GetType().Name + ": " + ex.Message);
                _progressReporter($"  ERROR: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                fileClock.Stop();
                diag.ElapsedMs = fileClock.ElapsedMilliseconds;

                if (Telemetry.Enabled)
                {
                    // The cap runs after the status is decided, so trimming records never changes
                    // the outcome; it only shortens the payload.
                    CapCandidates(result, diag);
                    EmitFileSummary(result, diag);
                }
            }

            return result;
        }

        /// <summary>
        /// One summary line per file that can be scraped to aggregate cheaply.
        /// </summary>
        private void EmitFileSummary(FileResult result, FileDiagnostics diag)
        {
            var ix = diag.Index;
            int dirsVisited = 0, examined = 0, dirsSkipped = 0;
            // Totals are taken over the records kept after CollapseSearchPaths. Roots that were
            // collapsed are counted in SearchPathsAggregate, not here.
            foreach (var p in diag.SearchPaths)
            {
                dirsVisited += p.DirectoriesVisited;
                examined += p.FilesExamined;
                dirsSkipped += p.SkippedHiddenDot + p.SkippedHiddenAttribute + p.SkippedSystemRule +
                               p.SkippedUnauthorized + p.SkippedPathTooLong + p.SkippedOther;
            }

            _progressReporter(
                $"[CPMM-SUMMARY] file='{result.Filename}' status={result.Status} " +
                $"origExists={diag.OriginalPathExists?.ToString() ?? "?"} " +
                $"indexTool={ix?.Tool ?? IndexedSearchService.ToolNone} indexHits={ix?.Accepted.ToString() ?? "-"} " +
                $"indexDropped={ix?.DroppedNotExisting.ToString() ?? "-"} " +
                $"dirRan={diag.DirectorySearchRan} dirSkipped={diag.DirectorySearchSkippedReason ?? "-"} " +
                $"paths={diag.SearchPaths.Count} dirsVisited={dirsVisited} filesExamined={examined} " +
                $"dirsSkipped={dirsSkipped} candidates={diag.CandidatesEvaluated} " +
                $"nearMisses={diag.NearMisses.Count} ms={diag.ElapsedMs}");
        }

        /// <summary>
        /// Record the original path's state independently of any search. This is the
        /// field that separates "the sidecar could not see the file" from "the sidecar
        /// could see it but still reported missing" — in the latter case the defect is
        /// on the host side (its own missing test, its stored path, or permissions the
        /// host does not have) and no amount of search tuning can fix it.
        /// </summary>
        private void RecordOriginalPathState(FileToFind fileToFind, FileDiagnostics diag)
        {
            var op = fileToFind.OriginalPath;
            // An empty path leaves OriginalPathExists null, which the summary line prints as "?".
            if (string.IsNullOrEmpty(op))
            {
                diag.OriginalPathNote = "original_path was empty in the request";
                return;
            }

            try
            {
                // FileInfo.Exists is false both for a truly absent file and for one this process
                // cannot see, so false does not prove the file is absent.
                var fi = new FileInfo(op);
                diag.OriginalPathExists = fi.Exists;
                if (fi.Exists)
                {
                    diag.OriginalPathNote =
                        $"original_path EXISTS and is visible to the sidecar (size={fi.Length}). The host reported " +
                        "this file as missing, so the disagreement is host-side (its missing test, its stored path, " +
                        "or a permission the host lacks and this process has) — not a search failure.";
                    _progressReporter($"  NOTE: original_path exists from here: {op} ({fi.Length} bytes)");
                }
                else
                {
                    // Also record the parent, because a lot of "missing" cases are the
                    // file having MOVED while its last known location is entirely correct.
                    var parent = Path.GetDirectoryName(op);
                    if (!string.IsNullOrEmpty(parent))
                    {
                        // An existing parent with no file points to a move or rename. A missing
                        // parent points to an unmounted volume.
                        bool parentExists = Directory.Exists(parent);
                        diag.OriginalPathNote = parentExists
                            ? "original_path is absent but its parent folder exists — the file moved or was renamed."
                            : "original_path is absent AND its parent folder does not exist — the volume is probably not mounted.";

                        // The directory-search fallback only scans the directories
                        // the host explicitly passed in search_paths. If the file's own
                        // last-known folder exists but was NOT among them, a directory
                        // fallback can never find it — and this line says so directly,
                        // rather than leaving it to be inferred from two other fields.
                        if (parentExists && !SearchPathsCover(parent))
                        {
                            diag.Notes.Add(
                                $"NOT SEARCHED: the file's own last-known folder '{parent}' exists but is not in " +
                                "search_paths, so the directory scan never opened it. The request sent only: " +
                                (_request.SearchPaths == null || _request.SearchPaths.Count == 0
                                    ? "(none)"
                                    : string.Join(" | ", _request.SearchPaths)));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                diag.OriginalPathNote = "could not stat original_path: " + ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>
        /// Per-file EVIDENCE that the index actually holds the directory being searched.
        ///
        /// Index coverage is never asserted; it is asked of the index itself. A probe that
        /// comes back "not indexed" is the strongest available explanation for a missing
        /// match: no amount of retrying will ever find the file, because the file is not
        /// in the index. Conversely a probe that comes back "indexed" with zero results
        /// points at the query, not the coverage.
        /// </summary>
        private void RecordIndexScopeProbes(FileToFind fileToFind, FileDiagnostics diag)
        {
            var scopes = new List<string>();
            var parent = "";
            // GetDirectoryName can throw on a malformed path. The probe then covers only the
            // search paths.
            try { parent = Path.GetDirectoryName(fileToFind.OriginalPath) ?? ""; } catch { }
            if (!string.IsNullOrEmpty(parent)) scopes.Add(parent);
            if (_request.SearchPaths != null) scopes.AddRange(_request.SearchPaths);

            foreach (var scope in scopes.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Skips blank scopes; a scope already probed by an earlier file (compared
                // case-insensitively) reuses that probe, so this file still gets its note.
                if (string.IsNullOrWhiteSpace(scope)) continue;
                if (!_scopeProbeCache.TryGetValue(scope, out var probe))
                {
                    probe = IndexedSearchService.ProbeIndexScope(scope);
                    _scopeProbeCache[scope] = probe;
                    _progressReporter($"  index scope probe: {scope} -> indexed={(probe.Indexed?.ToString() ?? "unknown")} {probe.Detail}");
                }

                // Indexed == null means the probe could not tell. Only an explicit false produces
                // the note.
                if (probe.Indexed == false)
                {
                    diag.Notes.Add(
                        $"Location '{scope}' is NOT covered by the OS index. Any file there is invisible to the " +
                        "indexed search and reachable only via a directory scan.");
                }
            }
        }

        /// <summary>
        /// Reduce the per-search-path records to the handful that carry information,
        /// while preserving an aggregate of the rest.
        ///
        /// Why this is safe rather than merely smaller:
        ///   • Nothing is discarded from the totals — PathsCollapsed + the per-path
        ///     records sum back to the number of searched paths, and
        ///     SearchPathsAggregate totals every collapsed path.
        ///   • Truncation is DISCLOSED (SearchPathsTruncated, PathsCollapsed) rather
        ///     than silent.
        ///   • The records that survive are ranked by diagnostic value, not list
        ///     position, so the roots that explain a failure are never truncated away.
        /// </summary>
        private void CollapseSearchPaths(FileDiagnostics diag, List<SearchPathDiagnostics> paths)
        {
            // Rank by what the path EXPLAINS, not by traversal order. A root that
            // matched, ended unusable, or never existed is the interesting record;
            // a huge device subtree that matched nothing is exactly what fills the
            // budget and tells the investigator nothing they could not have guessed.
            static int Interest(SearchPathDiagnostics x)
            {
                int score = 0;
                if (x.RootMatchesSystemRule) score += 1000; // explains a zero which was not genuine absence
                if (!string.IsNullOrEmpty(x.UnusableReason)) score += 500;
                if (!x.Exists) score += 400;
                if (x.AbortedTimeBudget) score += 300;
                score += x.MatchesFound * 50;
                score += x.SkippedSystemRule * 20;   // the pressure that produced a silent zero
                score += x.SkippedUnauthorized * 10;
                score += x.SkippedPathTooLong * 10;
                score += x.SwallowedExceptions.Count * 5;
                return score;
            }

            // The per-file share falls as the file count rises. With 1 file it is min(240, 12) =
            // 12; with 50 files 240 / 50 = 4; with 200 files 240 / 200 = 1, raised to the floor of
            // 2. Math.Max guards against dividing by zero for an empty request.
            int maxPerFile = Math.Clamp(SearchPathRecordBudget / Math.Max(1, _request.Files.Count),
                                        MinSearchPathRecordsPerFile, MaxSearchPathRecordsPerFile);

            // At or under the share, everything is kept and no aggregate is produced.
            if (paths.Count <= maxPerFile)
            {
                diag.SearchPaths.AddRange(paths);
                return;
            }

            // The stable sort keeps traversal order among equal scores.
            var ranked = paths.OrderByDescending(Interest).ToList();
            var detailed = ranked.Take(maxPerFile).ToList();
            var collapsed = ranked.Skip(maxPerFile).ToList();

            diag.SearchPaths.AddRange(detailed);
            diag.SearchPathsTruncated = true;

            var aggregate = new SearchPathAggregate { PathsCollapsed = collapsed.Count };
            foreach (var p in collapsed)
            {
                if (!p.Exists) aggregate.PathsMissing++;
                aggregate.DirectoriesVisited += p.DirectoriesVisited;
                aggregate.FilesExamined += p.FilesExamined;
                aggregate.MatchesFound += p.MatchesFound;
                // Dot-hidden and attribute-hidden skips are merged into one aggregate field.
                aggregate.SkippedHidden += p.SkippedHiddenDot + p.SkippedHiddenAttribute;
                aggregate.SkippedSystemRule += p.SkippedSystemRule;
                aggregate.SkippedUnauthorized += p.SkippedUnauthorized;
                aggregate.SkippedPathTooLong += p.SkippedPathTooLong;
                aggregate.SkippedOther += p.SkippedOther;
                aggregate.ElapsedMs += p.ElapsedMs;
            }
            diag.SearchPathsAggregate = aggregate;
        }

        /// <summary>
        /// Called when a path repeats, ignoring case, within one file's candidates, whether the
        /// repeat came from the same source or another.
        /// </summary>
        private static void RecordDeduplicated(FileDiagnostics diag, string path)
        {
            diag.CandidatesDeduplicated++;
            // Count is unbounded and exact; only the sample list is capped.
            if (diag.DeduplicatedSamples.Count < MaxDedupSamples)
                diag.DeduplicatedSamples.Add(path);
        }

        /// <summary>
        /// Bound per-file candidate records, keeping the most informative ones.
        /// </summary>
        private static void CapCandidates(FileResult result, FileDiagnostics diag)
        {
            // Runs only with telemetry on and after the status is set. FoundPath may therefore
            // refer to a candidate trimmed out of the list.
            if (result.Candidates.Count <= MaxCandidateRecordsPerFile)
                return;

            // Keep the rows a reader is most likely to need: the decisive match
            // first, then anything with a checksum, then by path similarity.
            var keep = result.Candidates
                .OrderByDescending(c => c.Rejection == RejectionReason.Matched ? 2 : (c.Checksum != null ? 1 : 0))
                .ThenByDescending(c => c.PathSimilarityScore)
                .Take(MaxCandidateRecordsPerFile)
                .ToList();

            result.Candidates.Clear();
            result.Candidates.AddRange(keep);
            diag.CandidatesTruncated = true;
        }

        /// <summary>
        /// True when <paramref name="dir"/> is itself one of the supplied search_paths,
        /// or sits beneath one of them. Purely for recording the gap above.
        /// </summary>
        private bool SearchPathsCover(string dir)
        {
            if (_request.SearchPaths == null) return false;
            string full;
            try { full = Path.GetFullPath(dir); } catch { return false; }

            foreach (var sp in _request.SearchPaths)
            {
                if (string.IsNullOrWhiteSpace(sp)) continue;
                string spf;
                try { spf = Path.GetFullPath(sp); } catch { continue; }
                if (string.Equals(full, spf, StringComparison.OrdinalIgnoreCase)) return true;

                // A trailing separator is added before the prefix test so that /media/a covers
                // /media/a/x but not /media/ab.
                var root = spf.EndsWith(Path.DirectorySeparatorChar) ? spf : spf + Path.DirectorySeparatorChar;
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>First 12 chars of a checksum, so a mismatch is debuggable without
        /// a full hash per candidate.</summary>
        private static string Short(string checksum)
        {
            if (string.IsNullOrEmpty(checksum)) return "(none)";
            return checksum.Length > 12 ? checksum.Substring(0, 12) + "…" : checksum;
        }

        /// <summary>
        /// Classifies one path without throwing. Every failure becomes a Rejection code, and
        /// EvaluateMs is always set.
        /// </summary>
        private FileCandidate EvaluateCandidate(string path, FileToFind fileToFind)
        {
            var candidate = new FileCandidate
            {
                Path = path,
                PathSimilarityScore = CalculatePathSimilarity(path, fileToFind.OriginalPath)
            };

            var evalClock = Stopwatch.StartNew();
            try
            {
                // Throws if the file vanished since it was found. The outer catch then reports it
                // as stat_error.
                var actualSize = new FileInfo(path).Length;
                candidate.FileSize = actualSize;
                // Placeholders return before any hashing, so a cloud-only file is never read or
                // downloaded for a checksum.
                candidate.IsCloudOnly = CloudDetector.IsCloudPlaceholder(path, fileToFind.ExpectedFileSize);

                if (candidate.IsCloudOnly)
                {
                    candidate.SizeMatches = false;
                    candidate.Rejection = RejectionReason.CloudPlaceholder;
                    candidate.RejectionDetail =
                        $"size={candidate.FileSize} expected={fileToFind.ExpectedFileSize} " +
                        "(size-ratio heuristic: <1% of expected AND <100KB)";
                    return candidate;
                }

                // Hashing only runs within size tolerance, which is the costly step this guards.
                candidate.SizeMatches = ChecksumCalculator.IsSizeWithinTolerance(actualSize, fileToFind.ExpectedFileSize);

                if (candidate.SizeMatches)
                {
                    // Sizes match - compute checksum
                    _progressReporter($"    Computing checksum for: {Path.GetFileName(path)}");
                    try
                    {
                        candidate.Checksum = ChecksumCalculator.CalculateChecksum(path);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        candidate.Rejection = RejectionReason.HashAccessDenied;
                        candidate.RejectionException = ex.GetType().Name;
                        candidate.RejectionDetail = ex.Message;
                        _progressReporter($"    HASH DENIED: {path} — {ex.Message}");
                    }
                    catch (IOException ex)
                    {
                        // The low 16 bits of the HResult hold the Win32 error code. 32 and 33 mean
                        // another process holds the file open or locked, which usually clears on
                        // retry.
                        var win32 = ex.HResult & 0xFFFF;
                        bool sharing = win32 == 32 || win32 == 33; // ERROR_SHARING_VIOLATION / LOCK_VIOLATION
                        candidate.Rejection = sharing ? RejectionReason.HashSharingViolation : RejectionReason.HashIoError;
                        candidate.RejectionException = ex.GetType().Name;
                        candidate.RejectionDetail = $"win32={win32}: {ex.Message}";
                        _progressReporter($"    HASH IO FAIL{(sharing ? " (SHARING VIOLATION — file is open elsewhere)" : "")}: {path} — {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        candidate.Rejection = RejectionReason.HashOtherError;
                        candidate.RejectionException = ex.GetType().Name;
                        candidate.RejectionDetail = ex.Message;
                        _progressReporter($"    HASH FAIL: {path} — {ex.GetType().Name}: {ex.Message}");
                    }
                }
                else
                {
                    candidate.Rejection = RejectionReason.SizeMismatch;
                    candidate.RejectionDetail =
                        $"actual={candidate.FileSize} expected={fileToFind.ExpectedFileSize} " +
                        $"delta={candidate.FileSize - fileToFind.ExpectedFileSize}";
                    _progressReporter($"    Size mismatch, skipping checksum: {Path.GetFileName(path)} ({candidate.FileSize} vs expected {fileToFind.ExpectedFileSize})");
                }
            }
            catch (Exception ex)
            {
                candidate.Rejection = RejectionReason.StatError;
                candidate.RejectionException = ex.GetType().Name;
                candidate.RejectionDetail = ex.Message;
                _progressReporter($"    Error evaluating {path}: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                evalClock.Stop();
                candidate.EvaluateMs = evalClock.ElapsedMilliseconds;
            }

            return candidate;
        }
    }
}
