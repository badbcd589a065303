using CPMissingMediaManager.Models;

namespace CPMissingMediaManager.Services;

/// <summary>
/// Paths an index query returned that exist on disk, with the diagnostics of that query.
/// </summary>
public class IndexSearchOutcome
{
    public List<string> Results { get; } = new();

    public IndexSearchDiagnostics Diagnostics { get; } = new();
}
