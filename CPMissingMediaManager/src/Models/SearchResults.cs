using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CPMissingMediaManager.Models;

/// <summary>
/// What one run writes to the request's output_path. Results and Summary are always present; the
/// telemetry fields stay null, and out of the JSON, when telemetry is off.
/// </summary>
public class SearchResults
{
    [JsonPropertyName("results")]
    public List<FileResult> Results { get; set; } = new();

    [JsonPropertyName("summary")]
    public SearchSummary Summary { get; set; } = new();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("warnings")]
    public List<string>? Warnings { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("environment")]
    public EnvironmentInfo? Environment { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("request_echo")]
    public RequestEcho? RequestEcho { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("total_elapsed_ms")]
    public long? TotalElapsedMs { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("index_scope_probes")]
    public List<IndexScopeProbe>? IndexScopeProbes { get; set; }
}

/// <summary>
/// One evaluated path for a requested file. Checksum is set only when the file was hashed, and
/// Rejection names why it was not the answer (see RejectionReason).
/// </summary>
public class FileCandidate
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    // Null when the file could not be stat'ed.
    [JsonPropertyName("file_size")]
    public long? FileSize { get; set; }

    [JsonPropertyName("checksum")]
    public string? Checksum { get; set; }

    [JsonPropertyName("size_matches")]
    public bool SizeMatches { get; set; }

    [JsonPropertyName("is_cloud_only")]
    public bool IsCloudOnly { get; set; }

    [JsonPropertyName("path_similarity_score")]
    public int PathSimilarityScore { get; set; }

    // "index" or "directory"; set only when telemetry is on.
    [JsonPropertyName("source")]
    public string? Source { get; set; }

    [JsonPropertyName("rejection")]
    public string? Rejection { get; set; }

    [JsonPropertyName("rejection_detail")]
    public string? RejectionDetail { get; set; }

    [JsonPropertyName("rejection_exception")]
    public string? RejectionException { get; set; }

    [JsonPropertyName("evaluate_ms")]
    public long EvaluateMs { get; set; }
}
