using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace CPMissingMediaManager.Models;

/// <summary>
/// Whether the OS index covers one location. Indexed is null when the probe could not tell.
/// </summary>
public class IndexScopeProbe
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    // macOS only: the volume mdutil was asked about.
    [JsonPropertyName("volume")]
    public string? Volume { get; set; }

    [JsonPropertyName("indexed")]
    public bool? Indexed { get; set; }

    [JsonPropertyName("detail")]
    public string? Detail { get; set; }
}

/// <summary>
/// One diagnostic index query confined to a single directory (see
/// IndexedSearchService.RunScopedRetries).
/// </summary>
public class ScopedIndexRetry
{
    [JsonPropertyName("scope")]
    public string Scope { get; set; } = "";

    [JsonPropertyName("raw_lines")]
    public int RawLines { get; set; }

    [JsonPropertyName("accepted")]
    public int Accepted { get; set; }

    [JsonPropertyName("sample_paths")]
    public List<string> SamplePaths { get; set; } = new();

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("elapsed_ms")]
    public long ElapsedMs { get; set; }
}

/// <summary>
/// A file in a scanned folder whose name came close to the requested one but was not accepted;
/// Reason is one of the NearMissReason values.
/// </summary>
public class NearMiss
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";
}

/// <summary>
/// A directory the walk did not enter; Reason is one of the SkipReason values.
/// </summary>
public class SkippedDirectory
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";
}
