/*
 * Runs the command-line pipeline in order: check arguments and paths, parse the configuration,
 * process the video, clean the per-master results and write them as XML. It returns 0 on success,
 * or a nonzero exit code from the first step that fails. Host holds the console output helpers and
 * the invariant-culture number formatting that the printed and written values rely on. Main sets
 * the culture and the console writer before anything is printed.
 */
using System.Diagnostics;
using System.Globalization;
using SelvaTro.Algorithm;
using SelvaTro.Config;
using SelvaTro.Output;
using SelvaTro.Ocr;

namespace SelvaTro;

#region Host
public static class Host
{
    public static void Print(string line)
    {
        // Write "\n" line endings rather than the platform newline.
        Console.Out.Write(line + "\n");
    }

    /// <summary>
    /// Formats with the invariant culture and appends ".0" to plain integer text, so 3f gives "3.0"
    /// while 1.5f stays "1.5". Exponent, NaN and infinity forms are returned unchanged.
    /// </summary>
    public static string SwiftFloat(float v)
    {
        var i = v.ToString(CultureInfo.InvariantCulture);
        return NeedsPointZero(i) ? i + ".0" : i;
    }

    public static string SwiftDouble(double v)
    {
        var i = v.ToString(CultureInfo.InvariantCulture);
        return NeedsPointZero(i) ? i + ".0" : i;
    }

    /// <summary>
    /// True only when the text has no decimal point, no exponent marker and no NaN or infinity
    /// symbol, that is, when appending ".0" still reads as a number.
    /// </summary>
    private static bool NeedsPointZero(string s) =>
        !s.Contains('.') && !s.Contains('E') && !s.Contains('e') &&
        !s.Contains("NaN") && !s.Contains("Inf", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Fixed-point text with exactly the given number of decimals, so F(12.0, 2) gives "12.00".
    /// </summary>
    public static string F(double v, int decimals) =>
        v.ToString("F" + decimals.ToString(), CultureInfo.InvariantCulture);

    public static string ProgressLine(double absolutePosition, double totalDuration, double progressPercent,
        double elapsed, int remainMinutes, int remainSeconds, int coarseSamples, int ocrCalls, int cacheCount)
    {
        // {5:00} pads the remaining seconds to two digits, so 3 minutes 7 seconds prints as "3m
        // 07s".
        return string.Format(CultureInfo.InvariantCulture,
            "Hierarchical sampling... Position: {0:F1}s/{1:F1}s ({2:F1}%), Elapsed: {3:F1}s, {4}m {5:00}s remaining (Coarse samples: {6}, OCR calls: {7}, Cache: {8})",
            absolutePosition, totalDuration, progressPercent, elapsed, remainMinutes, remainSeconds,
            coarseSamples, ocrCalls, cacheCount);
    }
}
#endregion

#region Program
public static class Program
{
    public static int Main(string[] args)
    {
        // The default covers threads created later, and CurrentCulture covers this thread, so
        // parsing and formatting everywhere use '.' as the decimal separator.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Stdout is replaced by a UTF-8 writer with no byte order mark that flushes on every
        // write, so progress lines appear immediately.
        Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false))
            { AutoFlush = true });

        var totalStopwatch = Stopwatch.StartNew();

        // The first three arguments are required. maxDuration and startTime are optional and
        // positional, so a start time can only be given after a max duration.
        if (args.Length < 3)
        {
            Host.Print("Usage: SelvaTro <videoFilePath> <outputFilePath> <configFilePath> [maxDuration] [startTime]");
            Host.Print("Error - contact support@vendor.example");
            return 1;
        }

        // Parse command line
        var videoPath = args[0];
        var outputPath = args[1];
        var configPath = args[2];

        float maxDuration = 0;
        // A max duration of 0 means the whole video. A value that does not parse keeps 0 and only
        // prints a notice.
        if (args.Length >= 4)
        {
            if (float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            { maxDuration = d; Host.Print("Max duration set to " + Host.SwiftFloat(maxDuration) + " seconds"); }
            else Host.Print("Invalid maxDuration value. Using default (process entire video).");
        }

        float startTimeSec = 0;
        if (args.Length >= 5)
        {
            // A negative start time is clamped to 0, and an unparsable one keeps 0.
            if (float.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var st))
            { startTimeSec = Math.Max(0, st); Host.Print("Start time set to " + Host.SwiftFloat(startTimeSec) + " seconds"); }
            else Host.Print("Invalid startTime value. Using default (begin at start of video).");
        }

        // Validate paths
        if (!File.Exists(videoPath)) { Host.Print("Error: Video file does not exist at path: " + videoPath); return 1; }
        if (!File.Exists(configPath)) { Host.Print("Error: Configuration file does not exist at path: " + configPath); return 1; }

        // Create the output directory if it does not exist
        var outputDir = Path.GetDirectoryName(outputPath) ?? "";
        // GetDirectoryName returns an empty string for a bare file name and null for a root path,
        // and both skip directory creation.
        if (outputDir.Length > 0 && !Directory.Exists(outputDir))
        {
            try { Directory.CreateDirectory(outputDir); }
            catch (Exception ex) { Host.Print("Error creating output directory: " + ex.Message); return 1; }
        }

        // Delete the pre-existing destination file up front so a failed run leaves no stale XML behind
        // (ResultsWriter writes to a temp file and then moves it into place).
        try { File.Delete(outputPath); } catch { }

        Host.Print("Starting OCR process with hierarchical sampling:");
        Host.Print("- Video: " + videoPath);
        Host.Print("- Output: " + outputPath);
        Host.Print("- Config: " + configPath);
        if (maxDuration > 0) Host.Print("- Max Duration: " + Host.SwiftFloat(maxDuration) + " seconds");
        else Host.Print("- Max Duration: Processing entire video");
        if (startTimeSec > 0) Host.Print("- Start Time: " + Host.SwiftFloat(startTimeSec) + " seconds");

        // Parse template/config file
        Host.Print("Parsing configuration file...");
        var configData = TemplateParser.ParseConfigFile(configPath);
        if (configData == null)
        {
            Host.Print("Error parsing configuration file.");
            return 1;
        }

        // Process video
        Host.Print("Processing video with hierarchical sampling algorithm...");
        var err = VideoProcessor.ProcessVideoHierarchical(videoPath, configData, maxDuration, startTimeSec);

        // A non-null result ends the run before any XML is written, and its integer value becomes
        // the process exit code.
        if (err != null) { Host.Print("Processing failed — no results written."); return (int)err.Value; }

        // Clean up label data
        Host.Print("Cleaning up label data...");
        // The masters are cleaned here, before serialization, so the XML carries the cleaned text.
        TextRules.CleanMasterResults(configData.Masters);

        // Generate XML output
        Host.Print("Generating XML output...");
        if (!ResultsWriter.GenerateXMLOutput(configData.Masters, outputPath))
            return (int)ProcessingError.OutputWriteFailed;

        // Record total time
        var totalSeconds = (long)totalStopwatch.Elapsed.TotalSeconds;
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        Host.Print($"Total processing completed in {minutes}m {seconds}s");

        return 0;
    }
}
#endregion
