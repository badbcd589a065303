/*
 * Runs a command-line tool with three modes. Cache mode reads a WAV file and writes one binary
 * waveform cache file per channel. Render mode loads one cache file and prints its RMS data as
 * JSON, draws PNGs, or both. Validate mode checks a cache file's header and prints its metadata.
 * Main parses and checks the arguments, then hands off to one mode handler, whose return value
 * becomes the process exit code. CacheManager both writes the binary format (GenerateCacheFiles,
 * Write, WriteHeader) and reads it back (Load, ReadHeader, ReadFloatArray), so the writer's field
 * order and widths must match the reader's fixed byte offsets.
 */
using AudioProcessor;
using System.Buffers.Binary;
using System.Text.Json;
using AudioProcessor.Models;

internal class Program
{
  // MARK: - Entry Point

  private static int Main(string[] args)
  {
    // "--debug" is found at any position and stays in the array passed to CommandLineArgs.Parse
    // along with the other arguments.
    bool isDebugMode = args.Contains("--debug");

    if (isDebugMode)
    {
      Console.Error.WriteLine("JALVIVIK-Worker-AudioProcessor starting...");
      Console.Error.WriteLine($"Arguments: {string.Join(" ", args)}");
    }

    // With no arguments, help is printed only in debug mode. Otherwise the tool exits with code 1
    // so that callers see a usage error.
    if (args.Length == 0)
    {
      if (isDebugMode)
      {
        CommandLineArgs.PrintHelp();
        return 0;
      }
      else
      {
        Console.Error.WriteLine("Error: This is a command-line tool. Invalid usage.");
        return 1;
      }
    }

    var cmdArgs = CommandLineArgs.Parse(args);

    if (isDebugMode)
    {
      Console.Error.WriteLine($"Mode: {cmdArgs.Mode}");
    }

    // Same rule as for an empty argument list: Help mode prints help and succeeds only under
    // --debug.
    if (cmdArgs.Mode == OperatingMode.Help)
    {
      if (isDebugMode)
      {
        CommandLineArgs.PrintHelp();
        return 0;
      }
      else
      {
        Console.Error.WriteLine("Error: Invalid usage.");
        return 1;
      }
    }

    // Validate arguments
    var validationError = cmdArgs.Validate();
    // Validate returns null when the arguments are acceptable. Any message stops the run with exit
    // code 1 before a handler touches any file.
    if (validationError != null)
    {
      if (isDebugMode)
      {
        Console.Error.WriteLine($"Validation failed: {validationError}");
        CommandLineArgs.PrintHelp();
      }
      else
      {
        Console.Error.WriteLine($"Error: {validationError}");
      }
      return 1;
    }

    // Each handler returns its own exit code: 0 for success, 2 for missing input, 3 for invalid
    // content, and a mode-specific code for other failures. A mode with no handler returns 1.
    if (isDebugMode)
    {
      Console.Error.WriteLine($"Starting {cmdArgs.Mode} mode...");
    }

    // Process based on mode
    return cmdArgs.Mode switch
    {
      OperatingMode.Cache => ProcessCacheMode(cmdArgs, isDebugMode),
      OperatingMode.Render => ProcessRenderMode(cmdArgs, isDebugMode),
      OperatingMode.Validate => ProcessValidateMode(cmdArgs, isDebugMode),
      _ => 1
    };
  }

  // MARK: - Cache Mode

  private static int ProcessCacheMode(CommandLineArgs args, bool isDebugMode)
  {
    // Exit codes in this mode are 2 for a missing input file, 3 for an InvalidDataException while
    // reading the WAV, and 5 for any other failure.
    try
    {
      if (!File.Exists(args.InputFile))
      {
        Console.Error.WriteLine($"Error: File not found: {args.InputFile}");
        return 2;
      }

      // Check file size
      var fileInfo = new FileInfo(args.InputFile);
      // Converts bytes to mebibytes, since 1_048_576 is 1024 × 1024. A 5,242,880-byte file prints
      // 5.00 MB.
      double fileSizeMB = fileInfo.Length / 1_048_576.0;
      Console.Error.WriteLine($"File size: {fileSizeMB:F2} MB");

      // Create output directory if it doesn't exist
      if (!Directory.Exists(args.OutputCacheDirectory))
      {
        Console.Error.WriteLine($"Creating output directory: {args.OutputCacheDirectory}");
        Directory.CreateDirectory(args.OutputCacheDirectory);
      }

      // Generate cache files
      Console.Error.WriteLine("Starting cache generation...");
      Console.Error.WriteLine("Processing options:");
      Console.Error.WriteLine($"  - Normalize: {args.Options.Normalize}");
      Console.Error.WriteLine($"  - DC Offset Removal: {args.Options.RemoveDCOffset}");
      Console.Error.WriteLine($"  - A-Weighting: {args.Options.AWeighting}");
      Console.Error.WriteLine($"  - Log Scale: {args.Options.LogScale}");

      // Writes one cache file per channel and returns their full paths in channel order. The
      // callback prints progress only under --debug, but GenerateCacheFiles also logs to standard
      // error in every mode.
      var cacheFiles = CacheManager.GenerateCacheFiles(
        args.InputFile,
        args.OutputCacheDirectory,
        args.Resolutions,
        args.Options,
        (progress, message) =>
        {
          if (isDebugMode)
          {
            // progress runs from 0 to 1, so a value of 0.3 prints as 30%.
            Console.Error.WriteLine($"Progress: {(int)(progress * 100)}% - {message}");
          }
        });

      // Output results
      Console.Error.WriteLine("\nCache generation complete!");

      // In JSON mode, standard output gets only the serialized result. File names are stripped of
      // their directory, and the log lines stay on standard error.
      if (args.OutputJSON)
      {
        var resultJson = JsonSerializer.Serialize(new
        {
          status = "success",
          filesGenerated = cacheFiles.Select(f => Path.GetFileName(f)).ToArray(),
          outputDirectory = args.OutputCacheDirectory
        }, new JsonSerializerOptions { WriteIndented = true });
        Console.WriteLine(resultJson);
      }
      else
      {
        Console.Error.WriteLine($"Successfully generated {cacheFiles.Count} cache files:");
        foreach (var cacheFile in cacheFiles)
        {
          Console.Error.WriteLine($"  ✓ {Path.GetFileName(cacheFile)}");
          var cacheFileInfo = new FileInfo(cacheFile);
          // Integer division rounds down: a 1,536-byte file shows 1 KB, and any file under 1,024
          // bytes shows 0 KB.
          Console.Error.WriteLine($"    Size: {cacheFileInfo.Length / 1024} KB");
        }
      }

      return 0;
    }
    catch (FileNotFoundException)
    {
      // Covers a FileNotFoundException that is thrown after the existence check above has passed.
      Console.Error.WriteLine("Error: File not found");
      return 2;
    }
    catch (InvalidDataException ex)
    {
      Console.Error.WriteLine($"Error: Invalid WAV format - {ex.Message}");
      return 3;
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine($"Error: Cache generation failed - {ex.Message}");
      if (isDebugMode)
      {
        Console.Error.WriteLine(ex.StackTrace);
      }
      return 5;
    }
  }

  // MARK: - Render Mode

  private static int ProcessRenderMode(CommandLineArgs args, bool isDebugMode)
  {
    // Exit codes in this mode are 2 for a missing cache file, 3 for a WaveformError from Load (bad
    // magic bytes, wrong version or an out-of-bounds section), and 6 for any other failure.
    try
    {
      if (!File.Exists(args.InputFile))
      {
        Console.Error.WriteLine($"Error: Cache file not found: {args.InputFile}");
        return 2;
      }

      Console.Error.WriteLine($"Input cache file: {args.InputFile}");
      Console.Error.WriteLine("Loading cache file...");

      // Load must run before GetRMSValues, which returns an empty array until a file has been
      // loaded.
      var cacheManager = new CacheManager(args.InputFile);
      var cacheFile = cacheManager.Load();

      Console.Error.WriteLine("Cache metadata:");
      Console.Error.WriteLine($"  - Channel: {cacheFile.Header.ChannelIndex}");
      Console.Error.WriteLine($"  - Sample rate: {cacheFile.Header.SampleRate} Hz");
      Console.Error.WriteLine($"  - Total samples: {cacheFile.Header.TotalSamples}");
      Console.Error.WriteLine($"  - Normalized: {cacheFile.Header.WasNormalized != 0}");

      // Output results
      if (args.OutputJSON)
      {
        // Detect resolution
        Resolution targetResolution = args.RenderResolution.ToLowerInvariant() switch
        {
          "hires" or "hi" or "high" => Resolution.HiRes,
          "midres" or "medium" or "mid" => Resolution.MidRes,
          "lowres" or "low" => Resolution.LowRes,
          _ => Resolution.HiRes
        };

        // Output RMS data as JSON
        var rmsData = cacheManager.GetRMSValues(targetResolution);

        // Apply time range if specified
        if (args.RenderLength > 0)
        {
          // The resolution name was matched case-insensitively above, and unknown names, "all"
          // included, fall back to hi-res. A positive RenderLength keeps values from RenderStart,
          // clipped at the array end. For example, start 100 and length 50 on 120 values give
          // endIndex 120 and keep 20 values. A length of zero or less keeps the whole array.
          int endIndex = Math.Min(args.RenderStart + args.RenderLength, rmsData.Length);
          // A range on an array copies into a new array, so the loaded cache data stays unchanged.
          rmsData = rmsData[args.RenderStart..endIndex];
        }

        // The resolution field echoes the name as typed, not the Resolution value it was matched
        // to.
        var renderJson = JsonSerializer.Serialize(new
        {
          channel = cacheFile.Header.ChannelIndex,
          resolution = args.RenderResolution,
          data = rmsData,
          sampleCount = rmsData.Length
        }, new JsonSerializerOptions { WriteIndented = true });
        Console.WriteLine(renderJson);
      }

      // PNG output does not depend on the JSON option, and both can run in one call. The PNG file
      // list is also written to standard output, after any JSON.
      if (!string.IsNullOrEmpty(args.OutputPNGDirectory))
      {
        if (!Directory.Exists(args.OutputPNGDirectory))
        {
          Directory.CreateDirectory(args.OutputPNGDirectory);
        }

        // MaxWidth grows by 16384 per chunk. MaxChunks 3 gives 49152, while 0 or a negative value
        // keeps 16384.
        var pngOptions = new PNGRenderOptions
        {
          Height = args.PngHeight,
          MaxWidth = args.MaxChunks > 0 ? Math.Max(16384, args.MaxChunks * 16384) : 16384,
          BackgroundColor = args.BackgroundColor,
          ForegroundColor = args.ForegroundColor
        };

        var renderer = new PNGRenderer(pngOptions);

        List<string> outputFiles;

        // "all" renders every resolution. Any other name is passed to RenderFromCache exactly as
        // given.
        if (args.RenderResolution.ToLowerInvariant() == "all")
        {
          outputFiles = renderer.RenderAllResolutionsFromCache(cacheFile, args.OutputPNGDirectory);
        }
        else
        {
          outputFiles = renderer.RenderFromCache(cacheFile, args.RenderResolution, args.OutputPNGDirectory);
        }

        Console.WriteLine($"Successfully generated {outputFiles.Count} PNG files:");
        foreach (var file in outputFiles)
        {
          Console.WriteLine($"  - {Path.GetFileName(file)}");
        }
      }

      return 0;
    }
    catch (FileNotFoundException)
    {
      Console.Error.WriteLine("Error: Cache file not found");
      return 2;
    }
    catch (WaveformError ex)
    {
      Console.Error.WriteLine($"Error: {ex.Message}");
      return 3;
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine($"Error: Render failed - {ex.Message}");
      if (isDebugMode)
      {
        Console.Error.WriteLine(ex.StackTrace);
      }
      return 6;
    }
  }

  // MARK: - Validate Mode

  private static int ProcessValidateMode(CommandLineArgs args, bool isDebugMode)
  {
    // Exit codes in this mode are 2 for a missing file, 3 for a failed header check or a
    // WaveformError from Load, and 1 for any other failure.
    try
    {
      if (!File.Exists(args.InputFile))
      {
        Console.Error.WriteLine("Error: Cache file not found");
        return 2;
      }

      // The quick header check runs first. Load then reads the whole file again and also checks
      // the section bounds, which ValidateCache does not.
      if (CacheManager.ValidateCache(args.InputFile))
      {
        var cacheManager = new CacheManager(args.InputFile);
        var cacheFile = cacheManager.Load();

        Console.WriteLine("Cache file is valid!");
        Console.WriteLine($"  Version: {cacheFile.Header.Version}");
        Console.WriteLine($"  Channel: {cacheFile.Header.ChannelIndex}");
        Console.WriteLine($"  Sample rate: {cacheFile.Header.SampleRate} Hz");
        Console.WriteLine($"  Total samples: {cacheFile.Header.TotalSamples}");
        // The flags are stored as bytes, and any nonzero value counts as true.
        Console.WriteLine($"  Normalized: {cacheFile.Header.WasNormalized != 0}");
        Console.WriteLine($"  DC offset removed: {cacheFile.Header.DcOffsetRemoved != 0}");
        Console.WriteLine($"  A-weighted: {cacheFile.Header.AWeighted != 0}");
        Console.WriteLine($"  Log scale: {cacheFile.Header.LogScale != 0}");
        // These lengths come from the section counts stored in the header.
        Console.WriteLine($"  Hi-res samples: {cacheFile.HiResData.Length}");
        Console.WriteLine($"  Mid-res samples: {cacheFile.MidResData.Length}");
        Console.WriteLine($"  Low-res samples: {cacheFile.LowResData.Length}");

        return 0;
      }
      else
      {
        Console.Error.WriteLine("Error: Invalid cache file");
        return 3;
      }
    }
    catch (WaveformError ex)
    {
      Console.Error.WriteLine($"Error: {ex.Message}");
      return 3;
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine($"Error: Cache validation failed - {ex.Message}");
      if (isDebugMode)
      {
        Console.Error.WriteLine(ex.StackTrace);
      }
      return 1;
    }
  }
}

namespace AudioProcessor
{
  using System.Buffers.Binary;
  using AudioProcessor.Models;

  /// <summary>
  /// Represents a complete waveform cache file.
  /// </summary>
  public class WaveformCacheFile
  {
    public WaveformCacheHeader Header { get; set; }
    /// <summary>
    /// The data arrays start empty rather than null, so a file built without data still writes and
    /// reports zero-length sections.
    /// </summary>
    public float[] HiResData { get; set; } = Array.Empty<float>();
    public float[] MidResData { get; set; } = Array.Empty<float>();
    public float[] LowResData { get; set; } = Array.Empty<float>();

    public WaveformCacheFile()
    {
    }
  }

  /// <summary>
  /// Manages loading of binary .wfcache files.
  /// </summary>
  public class CacheManager
  {
    private readonly string _cacheFilePath;
    /// <summary>
    /// Set only by Load and read by GetRMSValues. Each call to Load replaces it.
    /// </summary>
    private WaveformCacheFile? _cacheFile;

    public CacheManager(string cacheFilePath)
    {
      _cacheFilePath = cacheFilePath;
    }

    /// <summary>
    /// Checks the first eight bytes (magic bytes, then the little-endian version) before parsing
    /// anything else. It then parses the full 256-byte header, checks all three sections against
    /// the file length, and reads them. A file shorter than 256 bytes makes ReadExactly throw
    /// EndOfStreamException.
    /// </summary>
    public WaveformCacheFile Load()
    {
      if (!File.Exists(_cacheFilePath))
      {
        throw new FileNotFoundException($"Cache file not found: {_cacheFilePath}");
      }

      using var fs = new FileStream(_cacheFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
      Span<byte> magicBytes = stackalloc byte[4];
      fs.ReadExactly(magicBytes);

      // Validate magic bytes
      if (!magicBytes.SequenceEqual(WaveformCacheHeader.MagicBytesExpected))
      {
        throw new WaveformError("Invalid cache file: magic bytes mismatch");
      }

      // Check version
      fs.Seek(4, SeekOrigin.Begin); // Skip magic bytes
      Span<byte> versionBytes = stackalloc byte[4];
      fs.ReadExactly(versionBytes);
      // Only version 2 is accepted. Any other value throws, with the expected version named in the
      // message.
      uint version = BinaryPrimitives.ReadUInt32LittleEndian(versionBytes);

      // Version 1 and 2 have incompatible binary formats
      // Force users to regenerate cache files with version 2
      if (version != 2)
      {
        throw new WaveformError($"Cache file version {version} detected. Please regenerate cache files using the updated processor to fix time alignment issues. Expected version: {2}");
      }

      fs.Seek(0, SeekOrigin.Begin); // Reset to beginning

      // Load header
      var header = ReadHeader(fs);

      // Ensure each data section lies within the file before reading it
      EnsureSectionInFile(fs.Length, header.HiResOffset, header.HiResCount, "hi-res");
      // All three sections are bounded by the file length before ReadFloatArray allocates any
      // array, so a corrupt count cannot request more floats than the file holds.
      EnsureSectionInFile(fs.Length, header.MidResOffset, header.MidResCount, "mid-res");
      EnsureSectionInFile(fs.Length, header.LowResOffset, header.LowResCount, "low-res");

      // Load data arrays
      float[] hiResData = ReadFloatArray(fs, (int)header.HiResOffset, (int)header.HiResCount);
      // These int casts stay in range because EnsureSectionInFile rejects offsets and counts above
      // int.MaxValue.
      float[] midResData = ReadFloatArray(fs, (int)header.MidResOffset, (int)header.MidResCount);
      float[] lowResData = ReadFloatArray(fs, (int)header.LowResOffset, (int)header.LowResCount);

      _cacheFile = new WaveformCacheFile
      {
        Header = header,
        HiResData = hiResData,
        MidResData = midResData,
        LowResData = lowResData
      };

      return _cacheFile;
    }

    /// <summary>
    /// Parses a fixed layout by byte offset. Bytes 0–3 hold the magic, 4–7 the version, 8–11 the
    /// channel, 12–15 the sample rate, 16–31 two 64-bit sizes, 32–35 four flag bytes and 36–51 four
    /// floats. Three 16-byte resolution blocks (ms per pixel, count, 64-bit offset) start at 52, 68
    /// and 84. The CRC sits at 100–103 and 128 reserved bytes at 104–231. Bytes 232–255 are read
    /// but unused.
    /// </summary>
    private static WaveformCacheHeader ReadHeader(FileStream fs)
    {
      fs.Seek(0, SeekOrigin.Begin);
      Span<byte> buffer = stackalloc byte[256];
      fs.ReadExactly(buffer);

      return new WaveformCacheHeader
      {
        MagicBytes = buffer[..4].ToArray(),
        Version = BinaryPrimitives.ReadUInt32LittleEndian(buffer[4..8]),
        ChannelIndex = BinaryPrimitives.ReadUInt32LittleEndian(buffer[8..12]),
        SampleRate = BitConverter.ToSingle(buffer[12..16]),
        TotalSamples = BinaryPrimitives.ReadUInt64LittleEndian(buffer[16..24]),
        FileSizeBytes = BinaryPrimitives.ReadUInt64LittleEndian(buffer[24..32]),
        WasNormalized = buffer[32],
        DcOffsetRemoved = buffer[33],
        AWeighted = buffer[34],
        LogScale = buffer[35],
        NormalizationGain = BitConverter.ToSingle(buffer[36..40]),
        PercentileValue = BitConverter.ToSingle(buffer[40..44]),
        OutlierPercentile = BitConverter.ToSingle(buffer[44..48]),
        TargetPeak = BitConverter.ToSingle(buffer[48..52]),
        HiResMillisPerPixel = BitConverter.ToSingle(buffer[52..56]),
        HiResCount = BinaryPrimitives.ReadUInt32LittleEndian(buffer[56..60]),
        HiResOffset = BinaryPrimitives.ReadUInt64LittleEndian(buffer[60..68]),
        MidResMillisPerPixel = BitConverter.ToSingle(buffer[68..72]),
        MidResCount = BinaryPrimitives.ReadUInt32LittleEndian(buffer[72..76]),
        MidResOffset = BinaryPrimitives.ReadUInt64LittleEndian(buffer[76..84]),
        LowResMillisPerPixel = BitConverter.ToSingle(buffer[84..88]),
        LowResCount = BinaryPrimitives.ReadUInt32LittleEndian(buffer[88..92]),
        LowResOffset = BinaryPrimitives.ReadUInt64LittleEndian(buffer[92..100]),
        Crc32 = BinaryPrimitives.ReadUInt32LittleEndian(buffer[100..104]),
        Reserved = buffer[104..232].ToArray()
      };
    }

    /// <summary>
    /// A light check that the file starts with a full version 2 header; false, not an exception,
    /// for anything else. Load still checks the data sections.
    /// </summary>
    public static bool ValidateCache(string cacheFilePath)
    {
      // A missing file, or one under 256 bytes, makes the open or ReadExactly throw an
      // IOException, so such files return false.
      try
      {
        using var fs = new FileStream(cacheFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> buffer = stackalloc byte[256];
        fs.ReadExactly(buffer);
        // Applies the same magic-bytes and version-2 test that Load applies.
        return buffer[..4].SequenceEqual(WaveformCacheHeader.MagicBytesExpected)
          && BinaryPrimitives.ReadUInt32LittleEndian(buffer[4..8]) == 2;
      }
      catch (IOException)
      {
        return false;
      }
    }

    /// <summary>
    /// Rejects a section when its offset or count does not fit in an int, when its offset lies past
    /// the end, or when fewer than count four-byte floats fit between offset and end. Dividing the
    /// remaining bytes by 4 avoids computing offset + count × 4. For example, a 5,256-byte file
    /// with offset 4,256 has room for 250 floats, so a count of 251 throws.
    /// </summary>
    private static void EnsureSectionInFile(long fileLength, ulong offset, uint count, string sectionName)
    {
      // Math.Max keeps a negative length from wrapping when converted to unsigned.
      ulong length = (ulong)Math.Max(0L, fileLength);
      if (offset > int.MaxValue || count > int.MaxValue || offset > length || count > (length - offset) / 4)
      {
        throw new WaveformError($"Invalid cache file: {sectionName} data section exceeds file bounds");
      }
    }

    /// <summary>
    /// Reads one four-byte float at a time, starting at the given offset. The caller has already
    /// checked that the whole range lies within the file.
    /// </summary>
    private static float[] ReadFloatArray(FileStream fs, int offset, int count)
    {
      var result = new float[count];
      fs.Seek(offset, SeekOrigin.Begin);
      Span<byte> buffer = stackalloc byte[4];
      for (int i = 0; i < count; i++)
      {
        fs.ReadExactly(buffer);
        result[i] = BitConverter.ToSingle(buffer);
      }
      return result;
    }

    /// <summary>
    /// Write a cache file to disk.
    /// </summary>
    public static void Write(WaveformCacheFile cacheFile, string outputPath)
    {
      // FileMode.Create truncates an existing file, so running again overwrites earlier output.
      using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
      using var writer = new BinaryWriter(fs);

      // Write header
      WriteHeader(writer, cacheFile.Header);

      // Calculate actual offsets based on where data will be written
      int headerEnd = (int)fs.Position;
      // Pads from the end of the header up to HiResOffset. If Reserved holds 128 bytes and each
      // field writes the width ReadHeader reads, the header ends at 232, so an offset of 256 adds
      // 24 zero bytes. A negative result adds no padding.
      int paddingLength = (int)cacheFile.Header.HiResOffset - headerEnd;

      // Write padding if needed
      if (paddingLength > 0)
      {
        writer.Write(new byte[paddingLength]);
      }

      // Write audio data
      foreach (float value in cacheFile.HiResData)
        writer.Write(value);
      foreach (float value in cacheFile.MidResData)
        writer.Write(value);
      foreach (float value in cacheFile.LowResData)
        writer.Write(value);
    }

    /// <summary>
    /// Field order and widths must mirror ReadHeader's offsets. BinaryWriter writes numbers
    /// little-endian, which matches the BinaryPrimitives reads.
    /// </summary>
    private static void WriteHeader(BinaryWriter writer, WaveformCacheHeader header)
    {
      writer.Write(header.MagicBytes);
      writer.Write(header.Version);
      writer.Write(header.ChannelIndex);
      writer.Write(header.SampleRate);
      writer.Write(header.TotalSamples);
      writer.Write(header.FileSizeBytes);
      writer.Write(header.WasNormalized);
      writer.Write(header.DcOffsetRemoved);
      writer.Write(header.AWeighted);
      writer.Write(header.LogScale);
      writer.Write(header.NormalizationGain);
      writer.Write(header.PercentileValue);
      writer.Write(header.OutlierPercentile);
      writer.Write(header.TargetPeak);
      writer.Write(header.HiResMillisPerPixel);
      writer.Write(header.HiResCount);
      writer.Write(header.HiResOffset);
      writer.Write(header.MidResMillisPerPixel);
      writer.Write(header.MidResCount);
      writer.Write(header.MidResOffset);
      writer.Write(header.LowResMillisPerPixel);
      writer.Write(header.LowResCount);
      writer.Write(header.LowResOffset);
      writer.Write(header.Crc32);
      writer.Write(header.Reserved);
    }

    /// <summary>
    /// Generate cache files from a WAV file for all channels.
    /// </summary>
    public static List<string> GenerateCacheFiles(
      string wavFile,
      string outputDirectory,
      ResolutionSettings resolutions,
      ProcessingOptions options,
      Action<float, string>? progressHandler = null)
    {
      var generatedFiles = new List<string>();

      progressHandler?.Invoke(0.0f, "Opening WAV file");
      Console.Error.WriteLine($"Processing WAV file: {Path.GetFileName(wavFile)}");

      // The reader is disposed when the method returns, after every channel has been written.
      using var reader = new WAVFileReader(wavFile);
      var header = reader.Open();
      int channelCount = header.NumChannels;
      uint sampleRate = header.SampleRate;
      // The WAV file's total byte size is stored in every channel's header.
      ulong fileSizeBytes = (ulong)new FileInfo(wavFile).Length;

      progressHandler?.Invoke(0.1f, "Reading audio data");
      Console.Error.WriteLine($"Reading {channelCount} channel(s) of audio data...");
      // All channels are loaded into memory at once, before any channel is processed.
      var channelData = reader.GetAllChannels();
      Console.Error.WriteLine("Audio data loaded successfully");

      var processor = new WaveformProcessor(options, resolutions);
      string baseName = Path.GetFileNameWithoutExtension(wavFile);

      for (int ch = 0; ch < channelData.Count; ch++)
      {
        // Progress spans 0.1 to 0.9 across the channels, and each channel's end value is reported
        // before that channel is processed. With 4 channels, channel 0 reports 0.3 and channel 3
        // reports 0.9.
        float channelProgress = 0.1f + 0.8f * (ch + 1) / channelCount;
        string channelName = WAVFileReader.GetChannelName(ch, channelCount);
        progressHandler?.Invoke(channelProgress, $"Processing {channelName}");
        Console.Error.WriteLine($"Processing channel {ch + 1}/{channelCount}: {channelName}");

        // One WaveformProcessor, built from the shared options and resolutions, handles every
        // channel.
        var data = processor.ProcessChannel(channelData[ch], sampleRate);

        // Create cache file
        var cacheFile = new WaveformCacheFile
        {
          Header = WaveformCacheHeader.Create(
            channelIndex: (uint)ch,
            sampleRate: sampleRate,
            totalSamples: (ulong)channelData[ch].Length,
            fileSizeBytes: fileSizeBytes,
            wasNormalized: data.WasNormalized,
            dcOffsetRemoved: options.RemoveDCOffset,
            aWeighted: options.AWeighting,
            logScale: options.LogScale,
            normalizationGain: data.NormalizationGain,
            percentileValue: data.PercentileValue,
            outlierPercentile: options.OutlierPercentile,
            targetPeak: options.TargetPeak) with
          {
            HiResMillisPerPixel = (float)resolutions.HiResMillisecondsPerPixel,
            HiResCount = (uint)data.HiRes.Length,
            HiResOffset = 256, // Header size

            MidResMillisPerPixel = (float)resolutions.MidResMillisecondsPerPixel,
            MidResCount = (uint)data.MidRes.Length,
            MidResOffset = 256 + (uint)(data.HiRes.Length * 4),

            LowResMillisPerPixel = (float)data.ActualLowResMsPerPixel,
            LowResCount = (uint)data.LowRes.Length,
            LowResOffset = 256 + (uint)((data.HiRes.Length + data.MidRes.Length) * 4),

            Crc32 = 0
          },
          HiResData = data.HiRes,
          MidResData = data.MidRes,
          LowResData = data.LowRes
        };

        // Write cache file
        string cacheFileName = $"{baseName}_ch{ch}.wfcache";
        // Files are named after the WAV file without its extension plus the zero-based channel
        // index, so channel 1 of song.wav becomes song_ch1.wfcache. An existing file of that name
        // is replaced.
        string cacheFilePath = Path.Combine(outputDirectory, cacheFileName);

        // The header is a copy of Create's result with the section fields replaced. Write lays the
        // three arrays end to end after the padding, so the offsets set above must equal the
        // running byte positions: with 1,000 hi-res and 250 mid-res values, the sections start at
        // 256, 4,256 and 5,256. Low-res stores the processor's actual ms per pixel rather than the
        // requested setting, and Crc32 is stored as 0.
        Write(cacheFile, cacheFilePath);
        generatedFiles.Add(cacheFilePath);
        Console.Error.WriteLine($"  ✓ {cacheFileName}");
      }

      progressHandler?.Invoke(1.0f, "Complete");
      return generatedFiles;
    }

    /// <summary>
    /// Returns the loaded array itself rather than a copy, so a caller's changes show in the loaded
    /// cache file. Before Load, or for an unknown resolution, it returns an empty array.
    /// </summary>
    public float[] GetRMSValues(Resolution resolution)
    {
      if (_cacheFile == null)
      {
        return Array.Empty<float>();
      }
      return resolution switch
      {
        Resolution.HiRes => _cacheFile.HiResData,
        Resolution.MidRes => _cacheFile.MidResData,
        Resolution.LowRes => _cacheFile.LowResData,
        _ => Array.Empty<float>()
      };
    }
  }
}
