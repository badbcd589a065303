/*
 * Checks how CPMissingMediaManager ranks and classifies same-named candidates: each test puts
 * files of chosen content, and so size, under the search folder, asks for files by name, expected
 * size, original path and optional SHA-256, and asserts the status, found path and measured size
 * or checksum written per file. Statuses covered are matched, filename_matched,
 * fallback_candidates, cloud_only and not_found, plus the per-status summary counts and the exit
 * code for a missing or malformed request. Request and results files sit in the per-test temp root
 * beside the search folder.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace CPMissingMediaManager.Tests;

/// <summary>
/// Runs the built CPMissingMediaManager on a request and a folder tree made in a temp folder,
/// as its host does, and reads the results it writes to output_path.
/// </summary>
public sealed class RelinkSearchTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("cpmm-test-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string Search => Path.Combine(_root, "search");

    /// <summary>Writes a file under the search folder and returns its full path.</summary>
    private string Put(string relativePath, string content)
    {
        var path = Path.Combine(Search, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Lowercase hex of the UTF-8 bytes, the form the program writes as actual_checksum, so values
    /// compare with Assert.Equal.
    /// </summary>
    private static string Sha256(string content) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    private static JsonObject FileToFind(string filename, long size, string originalPath,
        string? checksum = null, bool fallback = false)
    {
        var file = new JsonObject
        {
            ["filename"] = filename,
            ["expected_file_size"] = size,
            ["original_path"] = originalPath,
            ["fallback_allowed"] = fallback
        };
        // With no checksum the key is left out of the request entirely rather than written as
        // null.
        if (checksum != null) file["checksum"] = checksum;
        return file;
    }

    private static (int Exit, string Stdout, string Stderr) RunProgram(string requestPath)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Program.sln")))
            dir = Path.GetDirectoryName(dir)!;
        // The configuration is taken from a "/Release/" segment in the test's own output path,
        // else Debug.
        var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        var psi = new ProcessStartInfo(Path.Combine(dir, "CPMissingMediaManager", "bin", config, "net10.0",
            "CPMissingMediaManager"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(requestPath);
        using var process = Process.Start(psi)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // The program is killed after 30 s and the test fails rather than hanging.
        if (!process.WaitForExit(30000))
        {
            process.Kill(true);
            Assert.Fail("CPMissingMediaManager did not finish within 30 s");
        }
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>
    /// Searches the search folder (and any extra paths) for the files, leaving the index switch
    /// and the time budget at their defaults, and returns the written results.
    /// </summary>
    private JsonObject Run(IEnumerable<JsonObject> files, params string[] extraSearchPaths)
    {
        var output = Path.Combine(_root, "results.json");
        var request = new JsonObject
        {
            ["output_path"] = output,
            ["search_paths"] = new JsonArray(new[] { Search }.Concat(extraSearchPaths)
                .Select(p => (JsonNode)JsonValue.Create(p)!).ToArray()),
            ["files"] = new JsonArray(files.Cast<JsonNode>().ToArray())
        };
        var requestPath = Path.Combine(_root, "request.json");
        File.WriteAllText(requestPath, request.ToJsonString());

        var (exit, stdout, stderr) = RunProgram(requestPath);
        Assert.True(exit == 0, $"exit {exit}: {stderr}");
        // Every requested filename must be announced on stdout as it is searched.
        foreach (var file in files)
            Assert.Contains($"Searching for: {file["filename"]}", stdout);
        return JsonNode.Parse(File.ReadAllText(output))!.AsObject();
    }

    private static JsonNode Result(JsonObject results, int index = 0) => results["results"]![index]!;

    [Fact]
    public void ChecksumMatch_IsMatched_NotTheSameNamedFileWithOtherContent()
    {
        // The other-content copy sits in the folders of original_path, so it is evaluated first.
        Put("Shoot/Day2/clip.mov", "clip MEDIA");
        // Both copies are 10 bytes, so only the checksum can tell the right one from the one in
        // the original folders.
        var right = Put("Backup/clip.mov", "clip media");

        var r = Result(Run(new[] { FileToFind("clip.mov", 10, "/Volumes/Old/Shoot/Day2/clip.mov", Sha256("clip media")) }));

        Assert.Equal("matched", (string?)r["status"]);
        Assert.Equal(right, (string?)r["found_path"]);
        Assert.Equal(Sha256("clip media"), (string?)r["actual_checksum"]);
        Assert.Equal(10, (long?)r["actual_file_size"]);
    }

    [Fact]
    public void OnlyOtherChecksum_IsFilenameMatched()
    {
        var path = Put("A/clip.mov", "other media");

        // The 11-byte copy has the expected size but the wrong hash, so it is reported by name
        // along with its real checksum.
        var r = Result(Run(new[] { FileToFind("clip.mov", 11, "/old/clip.mov", Sha256("clip media!")) }));

        Assert.Equal("filename_matched", (string?)r["status"]);
        Assert.Equal(path, (string?)r["found_path"]);
        Assert.Equal(Sha256("other media"), (string?)r["actual_checksum"]);
    }

    [Fact]
    public void NoChecksumWithFallback_TakesTheCandidateOfTheExpectedSize()
    {
        // The wrong-size copy ranks first by path similarity.
        Put("Shoot/clip.mov", "a longer file than expected");
        // Exactly 12 bytes, the expected size, while the other copy is 27 bytes.
        var sized = Put("Elsewhere/clip.mov", "12 bytes!!!!");

        var r = Result(Run(new[] { FileToFind("clip.mov", 12, "/old/Shoot/clip.mov", fallback: true) }));

        Assert.Equal("fallback_candidates", (string?)r["status"]);
        Assert.Equal(sized, (string?)r["found_path"]);
        Assert.Equal(12, (long?)r["actual_file_size"]);
    }

    [Fact]
    public void UnknownSizeWithFallback_HashesAndTakesTheLocalCandidate()
    {
        // expected_file_size 0 means unknown: neither a placeholder nor within size tolerance, so
        // the candidate is hashed only by the fallback.
        var path = Put("A/clip.mov", "clip media");

        var r = Result(Run(new[] { FileToFind("clip.mov", 0, "/old/clip.mov", fallback: true) }));

        Assert.Equal("fallback_candidates", (string?)r["status"]);
        Assert.Equal(path, (string?)r["found_path"]);
        Assert.Equal(Sha256("clip media"), (string?)r["actual_checksum"]);
    }

    [Fact]
    public void TinyFileWhereALargeOneIsExpected_IsCloudOnly()
    {
        // 4 bytes where 50,000,000 are expected is taken as a cloud placeholder, and no checksum
        // is computed for it.
        var path = Put("Cloud/clip.mov", "stub");

        var r = Result(Run(new[] { FileToFind("clip.mov", 50_000_000, "/old/clip.mov", Sha256("clip media")) }));

        Assert.Equal("cloud_only", (string?)r["status"]);
        Assert.Equal(path, (string?)r["found_path"]);
        Assert.True((bool?)r["is_cloud_only"]);
        Assert.Null((string?)r["actual_checksum"]);
    }

    [Fact]
    public void NothingFound_IsNotFound_AndTheSummaryAddsUp()
    {
        Put("A/clip.mov", "clip media");
        Put("B/other.mov", "other media");
        Put("C/stub.mov", "s");

        // A search path that does not exist is reported, not fatal.
        var results = Run(new[]
        {
            FileToFind("clip.mov", 10, "/old/clip.mov", Sha256("clip media")),
            FileToFind("gone.mov", 10, "/old/gone.mov", Sha256("gone")),
            FileToFind("other.mov", 11, "/old/other.mov", Sha256("changed")),
            FileToFind("stub.mov", 9_000_000, "/old/stub.mov"),
            FileToFind("lost.mov", 10, "/old/lost.mov", fallback: true)
        }, Path.Combine(_root, "no-such-folder"));

        Assert.Equal("not_found", (string?)Result(results, 1)["status"]);
        Assert.Null((string?)Result(results, 1)["found_path"]);
        Assert.Empty(Result(results, 1)["candidates"]!.AsArray());
        // Traced per file: clip.mov hashes right (matched), gone.mov is absent (not_found),
        // other.mov has 11 bytes but another hash (filename_matched), stub.mov is 1 byte of an
        // expected 9,000,000 (cloud_only), and lost.mov is absent despite fallback (not_found), so
        // five total with two not_found.
        var summary = results["summary"]!;
        Assert.Equal(5, (int?)summary["total"]);
        Assert.Equal(1, (int?)summary["matched"]);
        Assert.Equal(2, (int?)summary["not_found"]);
        Assert.Equal(1, (int?)summary["filename_matched"]);
        Assert.Equal(1, (int?)summary["cloud_only"]);
        Assert.Equal(0, (int?)summary["fallback_candidates"]);
        Assert.Equal(0, (int?)summary["errors"]);
    }

    [Fact]
    public void AmongSameNamedCopies_TheOneInTheBestMatchingFoldersIsChosen()
    {
        // All four copies have identical content, so only folder similarity to the original path
        // decides.
        Put("Day2/clip.mov", "clip media");
        // The only copy whose folders match both Shoot and Day2 of the original path.
        var best = Put("Shoot/Day2/clip.mov", "clip media");
        Put("Other/Day2/clip.mov", "clip media");
        Put("Shoot/Day1/clip.mov", "clip media");

        var r = Result(Run(new[] { FileToFind("clip.mov", 10, "/Volumes/Old/Shoot/Day2/clip.mov", Sha256("clip media")) }));

        Assert.Equal("matched", (string?)r["status"]);
        Assert.Equal(best, (string?)r["found_path"]);
    }

    [Fact]
    public void Walk_SkipsDotFolders_AndMatchesNamesIgnoringCase()
    {
        // The copy in the dot folder would win on path similarity if the walk entered it.
        Put(".cache/clip.mov", "clip media");
        // Found although the name differs in case from the requested one.
        var upper = Put("Media/CLIP.MOV", "clip media");

        var r = Result(Run(new[] { FileToFind("clip.mov", 10, "/old/.cache/clip.mov", Sha256("clip media")) }));

        Assert.Equal("matched", (string?)r["status"]);
        Assert.Equal(upper, (string?)r["found_path"]);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{\"output_path\": \"out.json\", \"files\": [")]
    public void MissingOrUnreadableRequest_ExitsOneWithAMessage(string? requestText)
    {
        var requestPath = Path.Combine(_root, "request.json");
        if (requestText != null)
            File.WriteAllText(requestPath, requestText);

        var (exit, _, stderr) = RunProgram(requestPath);

        Assert.Equal(1, exit);
        Assert.Contains($"Cannot read request '{requestPath}'", stderr);
    }
}
