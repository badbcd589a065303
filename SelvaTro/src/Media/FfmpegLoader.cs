using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FFmpeg.AutoGen;

namespace SelvaTro.Media;

/// <summary>
/// Points FFmpeg.AutoGen at a directory containing the FFmpeg shared DLLs so the app never needs them on
/// PATH. The directory is resolved at runtime from a fixed list of candidates.
/// </summary>
internal static class FfmpegLoader
{
    static bool _registered;

    /// <summary>The directory that contained the FFmpeg shared libraries, or null if none was found.</summary>
    public static string? ResolvedDirectory { get; private set; }

    public static void Register()
    {
        // Runs once per process; later calls keep the first result, including a failure to find
        // the libraries.
        if (_registered) return;
        _registered = true;

        string? libraryDirectory = null;
        foreach (var candidate in ProbeDirectories())
        {
            // The probe looks for libavcodec 61 under the platform's own file name, so libraries with
            // a different version suffix are not found.
            if (File.Exists(Path.Combine(candidate, OperatingSystem.IsWindows() ? "avcodec-61.dll"
                    : OperatingSystem.IsMacOS() ? "libavcodec.61.dylib" : "libavcodec.so.61")))
            {
                libraryDirectory = candidate;
                break;
            }
        }

        ResolvedDirectory = libraryDirectory;
        if (libraryDirectory is not null)
        {
            // Load the FFmpeg libraries from the directory that was found.
            ffmpeg.RootPath = libraryDirectory;
        }
    }

    /// <summary>Directories probed for the FFmpeg shared libraries, in order.</summary>
    public static IEnumerable<string> SearchedDirectories() => ProbeDirectories();

    static IEnumerable<string> ProbeDirectories()
    {
        // The candidates are listed in search order; the first directory that holds the library
        // wins.
        string exeDir = AppContext.BaseDirectory;
        yield return exeDir;
        yield return Path.Combine(exeDir, "libs");
        yield return Path.Combine(exeDir, "ffmpeg");
        // The parent of the application directory, which holds the last two candidates.
        string resources = Path.GetFullPath(Path.Combine(exeDir, ".."));
        yield return Path.Combine(resources, "SyleVia", "libs");
        yield return Path.Combine(resources, "AlraVia");
    }
}
