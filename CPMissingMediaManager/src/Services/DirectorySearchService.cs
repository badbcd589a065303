using System.Diagnostics;
using System.Text;
using CPMissingMediaManager.Models;

namespace CPMissingMediaManager.Services;

/// <summary>
/// What one directory walk found: the matching paths, one SearchPathDiagnostics per requested
/// search path (in request order) and the near misses seen on the way.
/// </summary>
public class DirectorySearchOutcome
{
    public List<string> Results { get; } = new();

    public List<SearchPathDiagnostics> Paths { get; } = new();

    public List<NearMiss> NearMisses { get; } = new();

    public bool NearMissesTruncated { get; set; }
}

/// <summary>
/// Plain recursive walk of the explicit search paths, used when the OS index is off, unavailable
/// or returned nothing. Never throws for a bad path or an unreadable folder: each becomes a skip
/// reason in that path's diagnostics.
/// </summary>
public static class DirectorySearchService
{
    // Caps on what is recorded; the counters stay exact.
    private const int MaxNearMisses = 20;
    private const int MaxSkippedSamples = 10;

    // OS-owned trees that hold no media. A subdirectory inside one of them is not entered; a search
    // root inside one is still walked, but RootMatchesSystemRule says why its subtree came up empty.
    private static readonly string[] SystemDirectoryPrefixes = OperatingSystem.IsWindows()
        ? new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows) }.Where(p => p.Length > 0).ToArray()
        : new[] { "/System", "/proc", "/sys", "/dev" };

    // OS-owned folders that can sit at the top of any volume.
    private static readonly string[] SystemDirectoryNames = { "$RECYCLE.BIN", "System Volume Information" };

    /// <summary>
    /// Finds every file named <paramref name="filename"/> (ignoring case, like the index queries)
    /// under each search path. A positive <paramref name="timeBudgetSeconds"/> bounds the whole
    /// call: once spent, the walk stops and every unfinished path is flagged AbortedTimeBudget;
    /// zero or less means no budget.
    /// </summary>
    public static DirectorySearchOutcome SearchInDirectories(
        string filename,
        IEnumerable<string> searchPaths,
        Action<string> progressReporter,
        int timeBudgetSeconds)
    {
        var outcome = new DirectorySearchOutcome();
        var budget = timeBudgetSeconds > 0 ? TimeSpan.FromSeconds(timeBudgetSeconds) : TimeSpan.MaxValue;
        var runClock = Stopwatch.StartNew();

        foreach (var requested in searchPaths)
        {
            var diag = new SearchPathDiagnostics { Requested = requested ?? "" };
            outcome.Paths.Add(diag);
            var pathClock = Stopwatch.StartNew();
            WalkSearchPath(filename, diag, outcome, progressReporter, () => runClock.Elapsed > budget);
            diag.ElapsedMs = pathClock.ElapsedMilliseconds;
            progressReporter(
                $"{diag.Normalized ?? diag.Requested}: {diag.DirectoriesVisited} folder(s), {diag.FilesExamined} file(s) examined, " +
                $"{diag.MatchesFound} match(es){(diag.AbortedTimeBudget ? ", STOPPED ON TIME BUDGET" : "")} in {diag.ElapsedMs}ms");
        }

        return outcome;
    }

    private static void WalkSearchPath(
        string filename,
        SearchPathDiagnostics diag,
        DirectorySearchOutcome outcome,
        Action<string> progressReporter,
        Func<bool> budgetSpent)
    {
        if (string.IsNullOrWhiteSpace(diag.Requested))
        {
            diag.UnusableReason = "empty_path";
            return;
        }

        string root;
        try
        {
            root = Path.GetFullPath(diag.Requested);
        }
        catch (Exception ex)
        {
            diag.UnusableReason = "invalid_path: " + ex.Message;
            return;
        }
        diag.Normalized = root;
        diag.Exists = Directory.Exists(root);
        if (!diag.Exists)
        {
            diag.UnusableReason = File.Exists(root) ? "not_a_directory" : SkipReason.DirectoryNotFound;
            progressReporter($"Search path unusable ({diag.UnusableReason}): {diag.Requested}");
            return;
        }

        diag.RootMatchedRule = MatchSystemRule(root);
        diag.RootMatchesSystemRule = diag.RootMatchedRule != null;

        var pending = new Queue<string>();
        pending.Enqueue(root);
        while (pending.Count > 0)
        {
            if (budgetSpent())
            {
                diag.AbortedTimeBudget = true;
                return;
            }

            var dir = pending.Dequeue();
            FileSystemInfo[] entries;
            try
            {
                entries = new DirectoryInfo(dir).GetFileSystemInfos();
            }
            catch (Exception ex)
            {
                diag.SwallowedExceptions[ex.GetType().Name] =
                    diag.SwallowedExceptions.GetValueOrDefault(ex.GetType().Name) + 1;
                RecordSkip(diag, dir, ex switch
                {
                    UnauthorizedAccessException => SkipReason.Unauthorized,
                    PathTooLongException => SkipReason.PathTooLong,
                    DirectoryNotFoundException => SkipReason.DirectoryNotFound,
                    _ => SkipReason.Other
                });
                continue;
            }
            diag.DirectoriesVisited++;

            foreach (var entry in entries)
            {
                if (entry is DirectoryInfo sub)
                {
                    var skip = SkipReasonFor(sub);
                    if (skip == null)
                        pending.Enqueue(sub.FullName);
                    else
                        RecordSkip(diag, sub.FullName, skip);
                    continue;
                }

                diag.FilesExamined++;
                if (string.Equals(entry.Name, filename, StringComparison.OrdinalIgnoreCase))
                {
                    diag.MatchesFound++;
                    outcome.Results.Add(entry.FullName);
                    progressReporter($"Found: {entry.FullName}");
                    continue;
                }

                var nearMiss = NearMissReasonFor(entry.Name, filename);
                if (nearMiss == null)
                    continue;
                if (outcome.NearMisses.Count < MaxNearMisses)
                    outcome.NearMisses.Add(new NearMiss { Path = entry.FullName, Reason = nearMiss });
                else
                    outcome.NearMissesTruncated = true;
            }
        }
    }

    /// <summary>
    /// Why a subdirectory is not entered, or null to enter it. Links are not followed, so a link
    /// back up the tree cannot loop the walk.
    /// </summary>
    private static string? SkipReasonFor(DirectoryInfo dir)
    {
        if (dir.Name.StartsWith('.'))
            return SkipReason.HiddenDotPrefix;
        if (dir.Attributes.HasFlag(FileAttributes.Hidden))
            return SkipReason.HiddenAttribute;
        if (MatchSystemRule(dir.FullName) != null)
            return SkipReason.SystemDirectoryRule;
        if (dir.LinkTarget != null)
            return SkipReason.Other;
        return null;
    }

    /// <summary>
    /// The rule a directory falls under: a system folder name, or a system tree it is or lies in.
    /// </summary>
    private static string? MatchSystemRule(string fullPath)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(fullPath));
        foreach (var systemName in SystemDirectoryNames)
        {
            if (string.Equals(name, systemName, StringComparison.OrdinalIgnoreCase))
                return systemName;
        }
        foreach (var prefix in SystemDirectoryPrefixes)
        {
            if (string.Equals(fullPath, prefix, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return prefix;
        }
        return null;
    }

    private static void RecordSkip(SearchPathDiagnostics diag, string path, string reason)
    {
        switch (reason)
        {
            case SkipReason.HiddenDotPrefix: diag.SkippedHiddenDot++; break;
            case SkipReason.HiddenAttribute: diag.SkippedHiddenAttribute++; break;
            case SkipReason.SystemDirectoryRule: diag.SkippedSystemRule++; break;
            case SkipReason.Unauthorized: diag.SkippedUnauthorized++; break;
            case SkipReason.PathTooLong: diag.SkippedPathTooLong++; break;
            default: diag.SkippedOther++; break;
        }

        if (diag.SkippedSamples.Count < MaxSkippedSamples)
            diag.SkippedSamples.Add(new SkippedDirectory { Path = path, Reason = reason });
        else
            diag.SkippedSamplesTruncated = true;
    }

    /// <summary>
    /// Why a name that the matcher rejected still looks like the requested one, or null when it
    /// does not.
    /// </summary>
    private static string? NearMissReasonFor(string name, string wanted)
    {
        if (SameAfterNormalization(name, wanted))
            return NearMissReason.UnicodeNormalization;
        if (string.Equals(name.Trim(), wanted.Trim(), StringComparison.OrdinalIgnoreCase))
            return NearMissReason.Whitespace;

        var stem = Path.GetFileNameWithoutExtension(name);
        var wantedStem = Path.GetFileNameWithoutExtension(wanted);
        if (stem.Length == 0 || wantedStem.Length == 0)
            return null;
        if (string.Equals(stem, wantedStem, StringComparison.OrdinalIgnoreCase))
            return NearMissReason.ExtensionDiffers;
        if (stem.StartsWith(wantedStem, StringComparison.OrdinalIgnoreCase) ||
            wantedStem.StartsWith(stem, StringComparison.OrdinalIgnoreCase))
            return NearMissReason.StemPrefix;
        return null;
    }

    // A name holding an invalid UTF-16 sequence cannot be normalized; it is then no near miss of
    // this kind.
    private static bool SameAfterNormalization(string name, string wanted)
    {
        try
        {
            return string.Equals(name.Normalize(NormalizationForm.FormC), wanted.Normalize(NormalizationForm.FormC),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }
}
