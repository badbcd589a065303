/*
 * Plain data types that the search components share and exchange as JSON. A SearchRequest carries
 * the files to look for, each a FileToFind. The outcome comes back as one FileResult per file,
 * totals in a SearchSummary, and a RequestEcho describing what was received. Status and reason
 * fields are plain strings drawn from the constant classes at the end, so producers and consumers
 * must use those exact spellings.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CPMissingMediaManager.Models;

// --- File Search Request Models (Worker → Backend) ---

public class SearchRequest
{
    /// <summary>
    /// Because of `required`, object initializers must set this property, and System.Text.Json
    /// rejects a payload that lacks "output_path".
    /// </summary>
    [JsonPropertyName("output_path")]
    public required string OutputPath { get; set; }

    /// <summary>
    /// This is null when the JSON omits the key, so readers must handle both null and an empty
    /// list.
    /// </summary>
    [JsonPropertyName("search_paths")]
    public List<string>? SearchPaths { get; set; }

    [JsonPropertyName("files")]
    public required List<FileToFind> Files { get; set; }

    /// <summary>
    /// An absent key leaves this at 0, so callers must treat 0 as a real possible value.
    /// </summary>
    [JsonPropertyName("search_time_budget_seconds")]
    public int SearchTimeBudgetSeconds { get; set; }

    [JsonPropertyName("probe_index_scope")]
    public bool ProbeIndexScope { get; set; }

    /// <summary>
    /// The initializer runs before JSON values are applied, so an absent key yields true and only
    /// an explicit false turns it off.
    /// </summary>
    [JsonPropertyName("use_indexed_search")]
    public bool UseIndexedSearch { get; set; } = true; // default on
}

public class FileToFind
{
    [JsonPropertyName("filename")]
    public required string Filename { get; set; }

    [JsonPropertyName("checksum")]
    public string? Checksum { get; set; }

    /// <summary>
    /// This is required but may be 0; RequestEcho counts such entries in
    /// files_with_zero_expected_size.
    /// </summary>
    [JsonPropertyName("expected_file_size")]
    public required long ExpectedFileSize { get; set; }

    [JsonPropertyName("original_path")]
    public required string OriginalPath { get; set; }

    /// <summary>
    /// This is null when no duration is given.
    /// </summary>
    [JsonPropertyName("expected_duration_seconds")]
    public double? ExpectedDurationSeconds { get; set; }

    [JsonPropertyName("fallback_allowed")]
    public bool FallbackAllowed { get; set; }
}

// --- File Search Response Models (Backend → Electron) ---

public class RequestEcho
{
    /// <summary>
    /// Each list starts empty, so it serializes as [] rather than null. Nothing here ties a count
    /// to the length of its matching list; whoever fills this object must keep them consistent.
    /// </summary>
    [JsonPropertyName("use_indexed_search")]
    public bool UseIndexedSearch { get; set; }

    [JsonPropertyName("file_count")]
    public int FileCount { get; set; }

    [JsonPropertyName("files_with_checksum")]
    public int FilesWithChecksum { get; set; }

    [JsonPropertyName("files_with_zero_expected_size")]
    public int FilesWithZeroExpectedSize { get; set; }

    [JsonPropertyName("files_with_fallback_allowed")]
    public int FilesWithFallbackAllowed { get; set; }

    /// <summary>
    /// The three count_with_* totals pair with the files_with_* name lists further down.
    /// </summary>
    [JsonPropertyName("count_with_path_in_filename")]
    public int CountWithPathInFilename { get; set; }

    [JsonPropertyName("count_with_untrimmed_filename")]
    public int CountWithUntrimmedFilename { get; set; }

    [JsonPropertyName("count_with_non_ascii_filename")]
    public int CountWithNonAsciiFilename { get; set; }

    [JsonPropertyName("search_path_count")]
    public int SearchPathCount { get; set; }

    [JsonPropertyName("search_paths")]
    public List<string> SearchPaths { get; set; } = new();

    [JsonPropertyName("files_with_path_in_filename")]
    public List<string> FilesWithPathInFilename { get; set; } = new();

    [JsonPropertyName("files_with_untrimmed_filename")]
    public List<string> FilesWithUntrimmedFilename { get; set; } = new();

    [JsonPropertyName("files_with_non_ascii_filename")]
    public List<string> FilesWithNonAsciiFilename { get; set; } = new();
}

public class FileResult
{
    [JsonPropertyName("filename")]
    public required string Filename { get; set; }

    [JsonPropertyName("original_path")]
    public required string OriginalPath { get; set; }

    [JsonPropertyName("expected_checksum")]
    public string? ExpectedChecksum { get; set; }

    [JsonPropertyName("expected_file_size")]
    public required long ExpectedFileSize { get; set; }

    // Search outcome: matched, filename_matched, fallback_candidates, not_found, checksum_mismatch, cloud_only, error
    [JsonPropertyName("status")]
    public required string Status { get; set; }

    [JsonPropertyName("found_path")]
    public string? FoundPath { get; set; }

    [JsonPropertyName("actual_checksum")]
    public string? ActualChecksum { get; set; }

    /// <summary>
    /// This is nullable, so a result without a measured size can still be serialized.
    /// </summary>
    [JsonPropertyName("actual_file_size")]
    public long? ActualFileSize { get; set; }

    [JsonPropertyName("is_cloud_only")]
    public bool IsCloudOnly { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    /// <summary>
    /// Only this property is dropped from the JSON when null; the other nullable properties are
    /// written as explicit nulls.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("diagnostics")]
    public FileDiagnostics? Diagnostics { get; set; }

    /// <summary>
    /// This starts as an empty list, so "candidates" is always present in the output.
    /// </summary>
    [JsonPropertyName("candidates")]
    public List<FileCandidate> Candidates { get; set; } = new();
}

/// <summary>
/// There is one counter per FileStatus value, with Errors counting the "error" status. Total is a
/// separate counter and is not computed from the others here.
/// </summary>
public class SearchSummary
{
    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("matched")]
    public int Matched { get; set; }

    [JsonPropertyName("filename_matched")]
    public int FilenameMatched { get; set; }

    [JsonPropertyName("fallback_candidates")]
    public int FallbackCandidates { get; set; }

    [JsonPropertyName("not_found")]
    public int NotFound { get; set; }

    [JsonPropertyName("cloud_only")]
    public int CloudOnly { get; set; }

    [JsonPropertyName("checksum_mismatch")]
    public int ChecksumMismatch { get; set; }

    [JsonPropertyName("errors")]
    public int Errors { get; set; }
}

// --- Intentionally-disabled backend internal telemetry ---
public static class Telemetry
{
    /// <summary>
    /// Both members are false. Enabled is readonly and is initialized only from this constant.
    /// </summary>
    public const bool EnabledAtCompileTime = false;

    public static readonly bool Enabled = EnabledAtCompileTime;
}

// Status vocabulary for file results and summary counts
public static class FileStatus
{
    /// <summary>
    /// These strings are the values written to FileResult.Status; each has a matching SearchSummary
    /// counter.
    /// </summary>
    public const string Matched = "matched";
    public const string FilenameMatched = "filename_matched";
    public const string FallbackCandidates = "fallback_candidates";
    public const string NotFound = "not_found";
    public const string ChecksumMismatch = "checksum_mismatch";
    public const string CloudOnly = "cloud_only";
    public const string Error = "error";
}

// Normalized near-miss reason values for per-directory sample and candidate diagnostics
public static class NearMissReason
{
    /// <summary>
    /// These values name ways a file name nearly matched the one sought.
    /// </summary>
    public const string UnicodeNormalization = "unicode_normalization";
    public const string Whitespace = "whitespace";
    public const string ExtensionDiffers = "extension_differs";
    public const string StemPrefix = "stem_prefix";
}

// Normalized rejection reason values surfaced in diagnostics
public static class RejectionReason
{
    /// <summary>
    /// This is the same string as FileStatus.Matched, but it belongs to a separate vocabulary used
    /// for rejection diagnostics.
    /// </summary>
    public const string Matched = "matched";
    public const string SizeMismatch = "size_mismatch";
    public const string CloudPlaceholder = "cloud_placeholder";
    public const string ChecksumDiffers = "checksum_differs";
    /// <summary>
    /// The four hash_* values separate failures to read a file for hashing by cause: access denied,
    /// sharing violation, I/O error, or other.
    /// </summary>
    public const string HashAccessDenied = "hash_access_denied";
    public const string HashSharingViolation = "hash_sharing_violation";
    public const string HashIoError = "hash_io_error";
    public const string HashOtherError = "hash_other_error";
    public const string StatError = "stat_error";
    public const string NotEvaluated = "not_evaluated";
}

// Normalized skip reason values surfaced in diagnostics
public static class SkipReason
{
    /// <summary>
    /// These values name why a directory was skipped during traversal; Other catches any cause not
    /// listed.
    /// </summary>
    public const string HiddenDotPrefix = "hidden_dot_prefix";
    public const string HiddenAttribute = "hidden_attribute";
    public const string SystemDirectoryRule = "system_directory_rule";
    public const string Unauthorized = "unauthorized";
    public const string PathTooLong = "path_too_long";
    public const string DirectoryNotFound = "directory_not_found";
    public const string Other = "other";
}
