using System.Text.Json.Serialization;
using CPMissingMediaManager.Services;

namespace CPMissingMediaManager.Models;

/// <summary>
/// Per-search-path counters from the directory walk, serialized in snake_case for the diagnostics
/// report.
/// </summary>
public class SearchPathDiagnostics
{
    [JsonPropertyName("requested")]
    public string Requested { get; set; } = "";

    [JsonPropertyName("normalized")]
    public string? Normalized { get; set; }

    [JsonPropertyName("exists")]
    public bool Exists { get; set; }

    [JsonPropertyName("unusable_reason")]
    public string? UnusableReason { get; set; }

    [JsonPropertyName("root_matches_system_rule")]
    public bool RootMatchesSystemRule { get; set; }

    [JsonPropertyName("root_matched_rule")]
    public string? RootMatchedRule { get; set; }

    [JsonPropertyName("directories_visited")]
    public int DirectoriesVisited { get; set; }

    [JsonPropertyName("files_examined")]
    public int FilesExamined { get; set; }

    [JsonPropertyName("matches_found")]
    public int MatchesFound { get; set; }

    [JsonPropertyName("skipped_hidden_dot")]
    public int SkippedHiddenDot { get; set; }

    [JsonPropertyName("skipped_hidden_attribute")]
    public int SkippedHiddenAttribute { get; set; }

    [JsonPropertyName("skipped_system_rule")]
    public int SkippedSystemRule { get; set; }

    [JsonPropertyName("skipped_unauthorized")]
    public int SkippedUnauthorized { get; set; }

    [JsonPropertyName("skipped_path_too_long")]
    public int SkippedPathTooLong { get; set; }

    [JsonPropertyName("skipped_other")]
    public int SkippedOther { get; set; }

    /// <summary>
    /// Keyed by exception type name, with counts, so repeated failures of one kind stay a single
    /// entry.
    /// </summary>
    [JsonPropertyName("swallowed_exceptions")]
    public Dictionary<string, int> SwallowedExceptions { get; set; } = new();

    [JsonPropertyName("skipped_samples")]
    public List<SkippedDirectory> SkippedSamples { get; set; } = new();

    [JsonPropertyName("skipped_samples_truncated")]
    public bool SkippedSamplesTruncated { get; set; }

    [JsonPropertyName("elapsed_ms")]
    public long ElapsedMs { get; set; }

    /// <summary>
    /// True when the walk stopped on its time budget, so its counters cover only part of the tree.
    /// </summary>
    [JsonPropertyName("aborted_time_budget")]
    public bool AbortedTimeBudget { get; set; }
}

/// <summary>
/// Diagnostics for one indexed search; RunLineTool fills the counters, so RawLines equals blank
/// lines plus Accepted plus DroppedNotExisting.
/// </summary>
public class IndexSearchDiagnostics
{
    // "none" = no indexed-search backend on this platform. A default-initialized record
    // must not serialize as an empty tool name.
    [JsonPropertyName("tool")]
    public string Tool { get; set; } = IndexedSearchService.ToolNone;

    [JsonPropertyName("tool_path")]
    public string? ToolPath { get; set; }

    [JsonPropertyName("query")]
    public string? Query { get; set; }

    // False when the process could not be started at all.
    [JsonPropertyName("launched")]
    public bool Launched { get; set; }

    /// <summary>
    /// Null when the tool never ran to a confirmed exit: a launch failure or a watchdog kill.
    /// </summary>
    [JsonPropertyName("exit_code")]
    public int? ExitCode { get; set; }

    // The watchdog fired and killed a still-running tool (distinct from a tool that wrote
    // its hits and then hung at exit, which is a success with a stderr note).
    [JsonPropertyName("timed_out")]
    public bool TimedOut { get; set; }

    // Everything the tool emitted on stdout, before filtering — the counter that answers
    // a zero-result scan by itself.
    [JsonPropertyName("raw_lines")]
    public int RawLines { get; set; }

    // Results failing File.Exists: stale index entries, the common benign zero.
    [JsonPropertyName("dropped_not_existing")]
    public int DroppedNotExisting { get; set; }

    // Paths actually returned (Results before any caller-side merge/dedup).
    [JsonPropertyName("accepted")]
    public int Accepted { get; set; }

    // Up to MaxDroppedSamples rejected paths that did not exist on disk, kept when
    // telemetry is enabled.
    [JsonPropertyName("dropped_samples")]
    public List<string> DroppedSamples { get; set; } = new();

    /// <summary>
    /// Set once the sample list is full and another nonexistent path arrives; the count itself is
    /// DroppedNotExisting.
    /// </summary>
    [JsonPropertyName("dropped_samples_truncated")]
    public bool DroppedSamplesTruncated { get; set; }

    // Diagnostic-only scoped retries (see IndexedSearchService.RunScopedRetries) — when
    // "scope" queries under existing parent dirs find files the global query missed, the
    // global backend's completeness is in question (e.g. a Spotlight scan that ran before
    // indexing bootstrapped). Never fed back into the candidate list or the record status.
    [JsonPropertyName("scoped_retry")]
    public List<ScopedIndexRetry> ScopedRetry { get; set; } = new();

    [JsonPropertyName("scoped_retry_found_what_global_missed")]
    public bool ScopedRetryFoundWhatGlobalMissed { get; set; }

    // Bounded tail of the tool's own stderr — the actual reason behind launched=false or
    // a silent zero.
    [JsonPropertyName("stderr")]
    public string? StdErr { get; set; }

    /// <summary>
    /// True when at least one stderr line was dropped to stay under the byte cap.
    /// </summary>
    [JsonPropertyName("stderr_truncated")]
    public bool StdErrTruncated { get; set; }

    // The exception that prevented the search from running at all; null for any outcome
    // where the tool ran.
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("elapsed_ms")]
    public long ElapsedMs { get; set; }
}

/// <summary>
/// Per-title rollup of how candidate paths were sought, merged and rejected.
/// </summary>
public class FileDiagnostics
{
    [JsonPropertyName("index")]
    public IndexSearchDiagnostics? Index { get; set; }

    /// <summary>
    /// Together with DirectorySearchSkippedReason, tells a stage that ran and found nothing apart
    /// from one that never ran.
    /// </summary>
    [JsonPropertyName("directory_search_ran")]
    public bool DirectorySearchRan { get; set; }

    // Why the plain-directory stage didn't run despite unresolved paths; null whenever
    // the stage ran or found nothing to search.
    [JsonPropertyName("directory_search_skipped_reason")]
    public string? DirectorySearchSkippedReason { get; set; }

    [JsonPropertyName("search_paths")]
    public List<SearchPathDiagnostics> SearchPaths { get; set; } = new();

    // True when the per-path detail above is capped; the aggregate below stays
    // authoritative for the full input.
    [JsonPropertyName("search_paths_truncated")]
    public bool SearchPathsTruncated { get; set; }

    // Full-input totals for the unusable-path class, kept even when per-path detail is capped.
    // Null when no input path was unusable.
    [JsonPropertyName("search_paths_aggregate")]
    public SearchPathAggregate? SearchPathsAggregate { get; set; }

    [JsonPropertyName("candidates_evaluated")]
    public int CandidatesEvaluated { get; set; }

    [JsonPropertyName("candidates_from_index")]
    public int CandidatesFromIndex { get; set; }

    [JsonPropertyName("candidates_from_directory")]
    public int CandidatesFromDirectory { get; set; }

    /// <summary>
    /// Accepted index hits plus directory hits can exceed the evaluated count by this number of
    /// collapsed duplicates.
    /// </summary>
    [JsonPropertyName("candidates_deduplicated")]
    public int CandidatesDeduplicated { get; set; }

    // Samples of the paths that collapsed in dedup, so collapsing aliases like
    // /tmp vs /private/tmp are visible in diagnostics.
    [JsonPropertyName("deduplicated_samples")]
    public List<string> DeduplicatedSamples { get; set; } = new();

    [JsonPropertyName("index_ms")]
    public long IndexMs { get; set; }

    [JsonPropertyName("directory_ms")]
    public long DirectoryMs { get; set; }

    // True when the candidate search stopped at its per-title cap — the title's candidate
    // list is then incomplete by design, not by search failure.
    [JsonPropertyName("candidates_truncated")]
    public bool CandidatesTruncated { get; set; }

    // Closest-but-rejected files, so misses are diagnosable rather than silent.
    [JsonPropertyName("near_misses")]
    public List<NearMiss> NearMisses { get; set; } = new();

    [JsonPropertyName("near_misses_truncated")]
    public bool NearMissesTruncated { get; set; }

    // Observation, not a claim: whether the record's own incoming path resolves to an
    // existing file on this host right now. NEVER an AVAILABLE signal — a stale snapshot
    // can also resolve — so it's carried as reconciliation input, not folded into status.
    [JsonPropertyName("original_path_exists")]
    public bool? OriginalPathExists { get; set; }

    // Caveat explaining why OriginalPathExists is false; null otherwise.
    [JsonPropertyName("original_path_note")]
    public string? OriginalPathNote { get; set; }

    [JsonPropertyName("elapsed_ms")]
    public long ElapsedMs { get; set; }

    [JsonPropertyName("notes")]
    public List<string> Notes { get; set; } = new();
}

/// <summary>
/// Totals across all input paths, used when SearchPaths is truncated; SkippedHidden merges the dot
/// and attribute counters.
/// </summary>
public class SearchPathAggregate
{
    [JsonPropertyName("paths_collapsed")]
    public int PathsCollapsed { get; set; }

    [JsonPropertyName("paths_missing")]
    public int PathsMissing { get; set; }

    [JsonPropertyName("directories_visited")]
    public int DirectoriesVisited { get; set; }

    [JsonPropertyName("files_examined")]
    public int FilesExamined { get; set; }

    [JsonPropertyName("matches_found")]
    public int MatchesFound { get; set; }

    // Collapsed skip-reason counters — what truncation actually hid.
    [JsonPropertyName("skipped_hidden")]
    public int SkippedHidden { get; set; }

    [JsonPropertyName("skipped_system_rule")]
    public int SkippedSystemRule { get; set; }

    [JsonPropertyName("skipped_unauthorized")]
    public int SkippedUnauthorized { get; set; }

    [JsonPropertyName("skipped_path_too_long")]
    public int SkippedPathTooLong { get; set; }

    [JsonPropertyName("skipped_other")]
    public int SkippedOther { get; set; }

    [JsonPropertyName("elapsed_ms")]
    public long ElapsedMs { get; set; }
}

/// <summary>
/// Host snapshot attached to a report so results can be read against the platform and index
/// backend.
/// </summary>
public class EnvironmentInfo
{
    [JsonPropertyName("sidecar_version")]
    public string SidecarVersion { get; set; } = "";

    [JsonPropertyName("os_description")]
    public string OsDescription { get; set; } = "";

    [JsonPropertyName("os_architecture")]
    public string OsArchitecture { get; set; } = "";

    [JsonPropertyName("process_architecture")]
    public string ProcessArchitecture { get; set; } = "";

    [JsonPropertyName("framework")]
    public string Framework { get; set; } = "";

    // The current account's username.
    [JsonPropertyName("user_name")]
    public string? UserName { get; set; }

    [JsonPropertyName("windows_long_paths_enabled")]
    public bool? WindowsLongPathsEnabled { get; set; }

    /// <summary>
    /// Holds one of the IndexedSearchService tool names; "none" mirrors ToolNone for an unset
    /// record.
    /// </summary>
    [JsonPropertyName("index_backend")]
    public string IndexBackend { get; set; } = IndexedSearchService.ToolNone;

    // Human-readable resolved detail for index_backend — tells "ran and returned nothing"
    // apart from "quietly absent".
    [JsonPropertyName("index_backend_detail")]
    public string? IndexBackendDetail { get; set; }

    // Whether the filesystem is case-sensitive; null when the probe was inconclusive.
    [JsonPropertyName("case_sensitive_fs_probe")]
    public bool? CaseSensitiveFsProbe { get; set; }
}
