/*
 * Turns the argument array into option values in one left-to-right pass and leaves checking to a
 * second call. Parse sets properties as flags appear, and every problem goes through Fail, which
 * keeps only the first message in a private field. Validate must come after Parse: it returns that
 * stored parse error before any of its own presence and range checks, so callers see one message
 * at a time. A help request, from --help, -h or --mode help, overrides any mode once the whole
 * array has been read.
 */
using System.Globalization;

namespace AudioProcessor
{
  /// <summary>
  /// What the program is asked to do.
  /// </summary>
  public enum OperatingMode
  {
    Help,
    Cache,
    Render,
    Validate
  }

  /// <summary>
  /// Command-line options. Parse never throws: the first problem it meets is kept and Validate
  /// reports it.
  /// </summary>
  public class CommandLineArgs
  {
    /// <summary>
    /// Help is the default, so an argument list without --mode, or an empty one, ends in Help mode.
    /// </summary>
    public OperatingMode Mode { get; private set; } = OperatingMode.Help;
    public string InputFile { get; private set; } = "";
    public bool OutputJSON { get; private set; }

    // Cache mode
    public string OutputCacheDirectory { get; private set; } = "";
    /// <summary>
    /// These are get-only and created here; the resolution and processing flags change these
    /// objects' properties in place.
    /// </summary>
    public ResolutionSettings Resolutions { get; } = new();
    public ProcessingOptions Options { get; } = new();

    // Render mode
    public string RenderResolution { get; private set; } = "hires";
    public int RenderStart { get; private set; }
    /// <summary>
    /// Both stay 0 unless given, and Validate rejects negative values only in Render mode.
    /// </summary>
    public int RenderLength { get; private set; }
    public string? OutputPNGDirectory { get; private set; }
    public int PngHeight { get; private set; } = 300;
    public int MaxChunks { get; private set; }
    public string BackgroundColor { get; private set; } = "0B0B0B";
    public string ForegroundColor { get; private set; } = "808080";

    /// <summary>
    /// Holds the first message recorded by Fail, and stays null while parsing has met no problem.
    /// </summary>
    private string? _parseError;

    // MARK: - Parsing

    public static CommandLineArgs Parse(string[] args)
    {
      var result = new CommandLineArgs();
      // This is applied only after the loop, so --help wins whether it comes before or after
      // --mode.
      bool helpRequested = false;

      for (int i = 0; i < args.Length; i++)
      {
        string name = args[i];
        // Flags that take a value read the next argument; a missing one is recorded.
        string Value()
        {
          // Value consumes the next argument by advancing the loop's own index. For the args
          // ["--input"], i + 1 is 1, which is not below the length 1, so the error is recorded and
          // an empty value comes back.
          if (i + 1 < args.Length)
          {
            // The pre-increment moves i onto the value, and the loop's i++ then steps past it.
            return args[++i];
          }
          result.Fail($"Missing value for {name}");
          return "";
        }

        switch (name)
        {
          case "--help":
          case "-h":
            helpRequested = true;
            break;
          // The flag is accepted so it is not reported as unknown, but it sets nothing here.
          case "--debug":
            break;
          case "--mode":
            string mode = Value();
            // Modes are matched case-insensitively, so RENDER and Render both select Render mode.
            switch (mode.ToLowerInvariant())
            {
              case "cache": result.Mode = OperatingMode.Cache; break;
              case "render": result.Mode = OperatingMode.Render; break;
              case "validate": result.Mode = OperatingMode.Validate; break;
              case "help": helpRequested = true; break;
              // Mode keeps whatever it held before, but the stored error makes Validate fail.
              default: result.Fail($"Unknown mode: {mode}"); break;
            }
            break;
          case "--input": result.InputFile = Value(); break;
          case "--output": result.OutputCacheDirectory = Value(); break;
          case "--json": result.OutputJSON = true; break;
          // An unparsable number is recorded as an error, and the property is set to 0.
          case "--hires-ms": result.Resolutions.HiResMillisecondsPerPixel = result.ParseDouble(name, Value()); break;
          case "--midres-ms": result.Resolutions.MidResMillisecondsPerPixel = result.ParseDouble(name, Value()); break;
          case "--no-normalize": result.Options.Normalize = false; break;
          case "--remove-dc": result.Options.RemoveDCOffset = true; break;
          case "--a-weighting": result.Options.AWeighting = true; break;
          case "--log-scale": result.Options.LogScale = true; break;
          // The value is parsed as a double and then narrowed to float.
          case "--percentile": result.Options.OutlierPercentile = (float)result.ParseDouble(name, Value()); break;
          case "--target-peak": result.Options.TargetPeak = (float)result.ParseDouble(name, Value()); break;
          case "--resolution": result.RenderResolution = Value(); break;
          case "--start": result.RenderStart = result.ParseInt(name, Value()); break;
          case "--length": result.RenderLength = result.ParseInt(name, Value()); break;
          case "--png-dir": result.OutputPNGDirectory = Value(); break;
          case "--height": result.PngHeight = result.ParseInt(name, Value()); break;
          case "--max-chunks": result.MaxChunks = result.ParseInt(name, Value()); break;
          case "--background": result.BackgroundColor = Value(); break;
          case "--foreground": result.ForegroundColor = Value(); break;
          // Parsing goes on after an unknown option. Any value that follows it is read as the next
          // option name, and only the first error is kept.
          default:
            result.Fail($"Unknown option: {name}");
            break;
        }
      }

      if (helpRequested)
      {
        result.Mode = OperatingMode.Help;
      }
      return result;
    }

    private void Fail(string message)
    {
      // Only the first message is kept: for --start abc --mode x, Validate reports the invalid
      // --start number, not the unknown mode.
      _parseError ??= message;
    }

    private int ParseInt(string name, string value)
    {
      // Integer style with the invariant culture means "-5" parses, but "1,000" and "1.5" do not.
      if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
      {
        return number;
      }
      Fail($"Invalid number for {name}: {value}");
      return 0;
    }

    private double ParseDouble(string name, string value)
    {
      // Float style with the invariant culture accepts "0.5" and "1e-3" on any locale, but not
      // "0,5".
      if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
      {
        return number;
      }
      Fail($"Invalid number for {name}: {value}");
      return 0;
    }

    // MARK: - Validation

    /// <summary>
    /// Returns the first problem with the arguments, or null when they can be used. Whether the
    /// input file exists is left to the mode (exit code 2).
    /// </summary>
    public string? Validate()
    {
      // Parse errors are reported before every other check, even a missing input file.
      if (_parseError != null)
      {
        return _parseError;
      }
      // This is checked before the mode switch, so every mode needs an input file.
      if (string.IsNullOrEmpty(InputFile))
      {
        return "No input file given (--input)";
      }

      // Help and Validate have no mode-specific checks.
      switch (Mode)
      {
        case OperatingMode.Cache:
          if (string.IsNullOrEmpty(OutputCacheDirectory))
          {
            return "No output directory given (--output)";
          }
          // An explicit 0 or negative value lands here, while an unparsable one was already
          // returned as a parse error.
          if (Resolutions.HiResMillisecondsPerPixel <= 0 || Resolutions.MidResMillisecondsPerPixel <= 0)
          {
            return "Milliseconds per pixel must be greater than 0";
          }
          // The range is inclusive, so 0 and 1 are both accepted.
          if (Options.OutlierPercentile < 0 || Options.OutlierPercentile > 1)
          {
            return "--percentile must be between 0 and 1";
          }
          break;
        case OperatingMode.Render:
          if (RenderStart < 0 || RenderLength < 0)
          {
            return "--start and --length must not be negative";
          }
          if (PngHeight <= 0)
          {
            return "--height must be greater than 0";
          }
          break;
      }
      return null;
    }

    // MARK: - Help

    public static void PrintHelp()
    {
      // PrintHelp is static and reads no parsed state; the text goes to standard output.
      Console.WriteLine(@"AudioProcessor - waveform cache generator and renderer

USAGE:
    AudioProcessor --mode cache --input <file.wav> --output <dir> [options]
    AudioProcessor --mode render --input <file.wfcache> [--json] [--png-dir <dir>] [options]
    AudioProcessor --mode validate --input <file.wfcache>

CACHE MODE (16-bit PCM WAV in, one <name>_ch<n>.wfcache per channel out):
    --hires-ms <ms>          Milliseconds per hi-res pixel (default: 10)
    --midres-ms <ms>         Milliseconds per mid-res pixel (default: 50)
                             Low res is always 16384 pixels over the whole duration
    --no-normalize           Keep the raw RMS levels (default: normalise)
    --percentile <0-1>       Percentile of hi-res levels taken as the peak (default: 0.99)
    --target-peak <value>    Level the percentile is scaled to (default: 0.95)
    --remove-dc              Remove the DC offset before measuring
    --a-weighting            Apply A-weighting before measuring
    --log-scale              Map levels v to log2(v + 1)
    --json                   Print the result as JSON on stdout

RENDER MODE (reads one .wfcache):
    --resolution <name>      hires, midres, lowres, or all (PNG only) (default: hires)
    --json                   Print the levels of that resolution as JSON on stdout
    --start <index>          First value of the JSON data (with --length)
    --length <count>         Number of values of the JSON data (default: all)
    --png-dir <dir>          Write PNG images to this directory
    --height <px>            PNG height (default: 300)
    --max-chunks <n>         Widest image, in 16384 px chunks; wider levels are split
                             into parts (default: 0, 16384 px per image)
    --background <RRGGBB>    PNG background colour (default: 0B0B0B)
    --foreground <RRGGBB>    PNG waveform colour (default: 808080)

VALIDATE MODE:
    Prints the header of a valid cache file.

GENERAL:
    --debug                  Progress and diagnostics on stderr; with --help or no
                             arguments, prints this help
    --help, -h               Show this help (with --debug)

EXIT CODES:
    0 success, 1 usage error, 2 input file not found, 3 invalid WAV or cache file,
    5 cache generation failed, 6 render failed
");
    }
  }
}
