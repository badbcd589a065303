using MediaController.Models;
using System.Buffers.Binary;

namespace MediaController.Processing.Waveform;

/// <summary>
/// Represents a waveform cache file with header and data arrays.
/// </summary>
public class WaveformCacheFile
{
    /// <summary>
    /// File header with metadata.
    /// </summary>
    public WaveformCacheHeader Header { get; set; } = default!;

    /// <summary>
    /// High-resolution waveform data.
    /// </summary>
    public float[] HiResData { get; set; } = Array.Empty<float>();

    /// <summary>
    /// Medium-resolution waveform data.
    /// </summary>
    public float[] MidResData { get; set; } = Array.Empty<float>();

    /// <summary>
    /// Low-resolution waveform data.
    /// </summary>
    public float[] LowResData { get; set; } = Array.Empty<float>();
}

/// <summary>
/// Manages reading and writing of .wfcache binary files.
/// </summary>
public class CacheManager
{
    /// <summary>
    /// Path given to the constructor; Load reads from it and nothing in this class changes it.
    /// </summary>
    private readonly string _cacheFilePath;
    /// <summary>
    /// Stays null until Load succeeds; GetRMSValues returns an empty array while it is null.
    /// </summary>
    private WaveformCacheFile? _cacheFile;

    /// <summary>
    /// Initialize cache manager.
    /// </summary>
    /// <param name="cacheFilePath">Path to .wfcache file.</param>
    public CacheManager(string cacheFilePath)
    {
        _cacheFilePath = cacheFilePath;
    }

    /// <summary>
    /// Load and validate .wfcache file.
    /// </summary>
    /// <returns>Loaded cache file.</returns>
    public WaveformCacheFile Load()
    {
        // A missing file is reported as FileNotFoundException, while a file that exists but has
        // the wrong magic or version is reported as WaveformError.
        if (!File.Exists(_cacheFilePath))
        {
            throw new FileNotFoundException($"Cache file not found: {_cacheFilePath}");
        }

        // FileShare.Read lets other readers open the same cache while it is being loaded.
        using var fs = new FileStream(_cacheFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        // Read and validate magic bytes
        Span<byte> magicBytes = stackalloc byte[4];
        // ReadExactly throws EndOfStreamException on a file shorter than 4 bytes, so a truncated
        // file fails here rather than comparing a partial buffer.
        fs.ReadExactly(magicBytes);
        if (!magicBytes.SequenceEqual(WaveformCacheHeader.MagicBytesExpected))
        {
            throw new WaveformError("Invalid cache file: magic bytes mismatch");
        }

        // Seek to version and read it separately for immediate validation
        fs.Seek(4, SeekOrigin.Begin);
        // The version sits at bytes 4..7 in little-endian order, right after the magic.
        Span<byte> versionBytes = stackalloc byte[4];
        fs.ReadExactly(versionBytes);
        var version = BinaryPrimitives.ReadUInt32LittleEndian(versionBytes);

        // Validate version immediately after reading, before any other operations
        if (version != 2u)
        {
            // Only version 2 is accepted; every other version is rejected before the header or
            // data arrays are read.
            throw new WaveformError($"Cache file version {version} detected. Please regenerate cache files using the updated processor to fix time alignment issues. Expected version: {2u}");
        }

        // Seek back to beginning for full header read
        fs.Seek(0, SeekOrigin.Begin);

        // Read header
        var header = ReadHeader(fs);

        // Read data arrays
        var hiResData = ReadFloatArray(fs, (int)header.HiResOffset, (int)header.HiResCount);
        // Each level is read from its own header offset, so the reads do not depend on the levels
        // being stored back to back.
        var midResData = ReadFloatArray(fs, (int)header.MidResOffset, (int)header.MidResCount);
        var lowResData = ReadFloatArray(fs, (int)header.LowResOffset, (int)header.LowResCount);

        // The loaded file is kept so later GetRMSValues calls can serve data without reading the
        // file again.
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
    /// The header is a fixed 256-byte block read from offset 0, so a file shorter than 256 bytes
    /// fails here even if its magic and version were valid.
    /// </summary>
    private static WaveformCacheHeader ReadHeader(FileStream fs)
    {
        fs.Seek(0, SeekOrigin.Begin);
        Span<byte> data = stackalloc byte[256];
        fs.ReadExactly(data);

        // Field offsets must match the order and sizes in WriteHeader; the fields end at byte 232,
        // and bytes 232..255 are read but not kept.
        return new WaveformCacheHeader
        {
            MagicBytes = data[0..4].ToArray(),
            Version = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4, 4)),
            ChannelIndex = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(8, 4)),
            SampleRate = BitConverter.ToSingle(data.Slice(12, 4)),
            TotalSamples = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(16, 8)),
            FileSizeBytes = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(24, 8)),
            WasNormalized = data[32],
            DcOffsetRemoved = data[33],
            AWeighted = data[34],
            LogScale = data[35],
            NormalizationGain = BitConverter.ToSingle(data.Slice(36, 4)),
            PercentileValue = BitConverter.ToSingle(data.Slice(40, 4)),
            OutlierPercentile = BitConverter.ToSingle(data.Slice(44, 4)),
            TargetPeak = BitConverter.ToSingle(data.Slice(48, 4)),
            HiResMillisPerPixel = BitConverter.ToSingle(data.Slice(52, 4)),
            HiResCount = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(56, 4)),
            HiResOffset = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(60, 8)),
            MidResMillisPerPixel = BitConverter.ToSingle(data.Slice(68, 4)),
            MidResCount = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(72, 4)),
            MidResOffset = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(76, 8)),
            LowResMillisPerPixel = BitConverter.ToSingle(data.Slice(84, 4)),
            LowResCount = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(88, 4)),
            LowResOffset = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(92, 8)),
            Crc32 = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(100, 4)),
            Reserved = data.Slice(104, 128).ToArray()
        };
    }

    /// <summary>
    /// Offset and count come from the header; each count adds 4 bytes, so count 1000 at offset 256
    /// reads bytes 256..4255.
    /// </summary>
    private static float[] ReadFloatArray(FileStream fs, int offset, int count)
    {
        var result = new float[count];
        fs.Seek(offset, SeekOrigin.Begin);
        Span<byte> floatBytes = stackalloc byte[4];
        for (int i = 0; i < count; i++)
        {
            // Reading one float at a time means a short file throws partway through instead of
            // returning a partly filled array.
            fs.ReadExactly(floatBytes);
            result[i] = BitConverter.ToSingle(floatBytes);
        }
        return result;
    }

    /// <summary>
    /// Write .wfcache file.
    /// </summary>
    /// <param name="cacheFile">Cache file to write.</param>
    /// <param name="outputPath">Output file path.</param>
    public static void Write(WaveformCacheFile cacheFile, string outputPath)
    {
        // FileMode.Create truncates any existing cache at this path before the new content is
        // written.
        using var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new BinaryWriter(fs);

        // Write header
        WriteHeader(writer, cacheFile.Header);

        // Data must start at the offset specified in the header
        long headerPosition = fs.Position;
        // Padding is computed only up to HiResOffset; the mid and low arrays follow directly, so
        // the header offsets must describe contiguous arrays.
        long expectedDataOffset = (long)cacheFile.Header.HiResOffset;
        
        // If we're not at the expected offset, pad to it
        if (headerPosition < expectedDataOffset)
        {
            // WriteHeader emits 232 bytes, so with HiResOffset 256 this adds 24 zero bytes and the
            // data starts where Load expects it.
            long paddingNeeded = expectedDataOffset - headerPosition;
            // If the header already extends past HiResOffset no padding is written and the data
            // lands after that offset, so offsets below 232 do not round-trip.
            writer.Write(new byte[paddingNeeded]);
        }

        // Write float arrays
        foreach (float value in cacheFile.HiResData)
            writer.Write(value);
        // Mid and low data follow the previous level with no gap, matching MidResOffset =
        // HiResOffset + HiResCount*4 and so on.
        foreach (float value in cacheFile.MidResData)
            writer.Write(value);
        foreach (float value in cacheFile.LowResData)
            writer.Write(value);
    }

    /// <summary>
    /// Field order and widths here define the on-disk layout that ReadHeader decodes; the two must
    /// change together.
    /// </summary>
    private static void WriteHeader(BinaryWriter writer, WaveformCacheHeader header)
    {
        // Magic and Reserved are written as raw byte arrays, so their lengths set the header size;
        // they must be 4 and 128 bytes for the offsets in ReadHeader to line up.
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
    /// Generate cache files from WAV file.
    /// </summary>
    /// <param name="wavFile">Path to WAV file.</param>
    /// <param name="outputDirectory">Directory for output cache files.</param>
    /// <param name="resolutions">Resolution settings.</param>
    /// <param name="options">Processing options.</param>
    /// <param name="progressHandler">Optional callback for progress updates.</param>
    /// <returns>List of generated cache file paths.</returns>
    public static List<string> GenerateCacheFiles(
        string wavFile,
        string outputDirectory,
        ResolutionSettings resolutions,
        ProcessingOptions options,
        Action<float, string>? progressHandler = null
    )
    {
        // One cache path per channel, in channel order.
        var generatedFiles = new List<string>();

        // Update progress - reading file
        progressHandler?.Invoke(0.0f, "Opening WAV file");

        // Progress text goes to stderr so that stdout stays free for other output.
        Console.Error.WriteLine($"Processing WAV file: {Path.GetFileName(wavFile)}");

        // Read WAV file using WAVFileReader
        using var reader = new WAVFileReader(wavFile);
        // Open reads the WAV header; the channel count and sample rate come from it.
        var header = reader.Open();
        int numChannels = header.NumChannels;
        uint sampleRate = header.SampleRate;
        // The size of the source WAV is stored in each cache header.
        long fileSize = new FileInfo(wavFile).Length;

        // Update progress - reading complete
        progressHandler?.Invoke(0.1f, "Reading audio data");

        Console.Error.WriteLine($"Reading {numChannels} channel(s) of audio data...");

        // All channels are held in memory at once, so memory use grows with the length of the
        // recording times the channel count.
        var allChannelData = reader.GetAllChannels();
        Console.Error.WriteLine($"Audio data loaded successfully");

        // Create waveform processor
        var processor = new WaveformProcessor(options, resolutions);

        // Get the base filename without extension for cache file naming
        var baseFilename = Path.GetFileNameWithoutExtension(wavFile);

        // Process each channel
        for (int ch = 0; ch < allChannelData.Count; ch++)
        {
            // Calculate progress: 10% for reading + 80% for processing channels
            float channelProgress = 0.1f + 0.8f * (ch + 1) / (float)numChannels;
            // Progress counts a channel as done when its processing starts; with 4 channels the
            // first reports 0.1 + 0.8*1/4 = 0.3.
            string channelName = WAVFileReader.GetChannelName(ch, numChannels);
            progressHandler?.Invoke(channelProgress, $"Processing {channelName}");

            Console.Error.WriteLine($"Processing channel {ch + 1}/{numChannels}: {channelName}");

            // Process channel (generates all three resolutions)
            var waveformData = processor.ProcessChannel(allChannelData[ch], sampleRate, 16384);

            // Create cache file structure
            var cacheFile = new WaveformCacheFile
            {
                Header = WaveformCacheHeader.Create(
                    (uint)ch,
                    sampleRate,
                    (ulong)allChannelData[ch].Length,
                    (ulong)fileSize,
                    waveformData.WasNormalized,
                    options.RemoveDCOffset,
                    options.AWeighting,
                    options.LogScale,
                    waveformData.NormalizationGain,
                    waveformData.PercentileValue,
                    options.OutlierPercentile,
                    options.TargetPeak
                ),
                HiResData = waveformData.HiRes,
                MidResData = waveformData.MidRes,
                LowResData = waveformData.LowRes,
            };

            // Update header with actual resolution info
            var cacheHeader = cacheFile.Header;
            // The offsets and counts are filled in after Create because they depend on the actual
            // array lengths produced by ProcessChannel.
            cacheHeader.HiResMillisPerPixel = (float)resolutions.HiResMillisecondsPerPixel;
            cacheHeader.HiResCount = (uint)waveformData.HiRes.Length;
            // The data starts after the fixed 256-byte header that ReadHeader expects.
            cacheHeader.HiResOffset = 256; // Header size
            cacheHeader.MidResMillisPerPixel = (float)resolutions.MidResMillisecondsPerPixel;
            cacheHeader.MidResCount = (uint)waveformData.MidRes.Length;
            // For 1000 hi-res values, MidResOffset = 256 + 4000 = 4256.
            cacheHeader.MidResOffset = cacheHeader.HiResOffset + (uint)(waveformData.HiRes.Length * sizeof(float));
            // Low res uses the ms-per-pixel actually used by the processor, not the configured
            // value.
            cacheHeader.LowResMillisPerPixel = (float)waveformData.ActualLowResMsPerPixel;
            cacheHeader.LowResCount = (uint)waveformData.LowRes.Length;
            // The uint casts wrap for arrays of 2^30 floats or more, which would produce wrong
            // offsets.
            cacheHeader.LowResOffset = cacheHeader.MidResOffset + (uint)(waveformData.MidRes.Length * sizeof(float));
            // The checksum is written as zero and is not verified on load.
            cacheHeader.Crc32 = 0;
            // Assigned back in case the header is a value type, so that the edits reach cacheFile.
            cacheFile.Header = cacheHeader;

            // Write cache file
            string cacheFilename = $"{baseFilename}_ch{ch}.wfcache";
            // Names are {base}_ch{n}.wfcache, so processing another WAV with the same base name
            // overwrites these files.
            string cacheFilePath = Path.Combine(outputDirectory, cacheFilename);
            // An exception here stops the loop, and the channels already written stay on disk.
            Write(cacheFile, cacheFilePath);
            generatedFiles.Add(cacheFilePath);

            // Files are written one channel at a time, so channel data is not kept after its file
            // is written.
            Console.Error.WriteLine($"  ✓ {cacheFilename}");
        }

        // Final progress update
        progressHandler?.Invoke(1.0f, "Complete");

        // A WAV with no channels yields an empty list, though progress still reports Complete.
        return generatedFiles;
    }

    /// <summary>
    /// Get RMS values for specified resolution.
    /// </summary>
    /// <param name="resolution">Resolution level.</param>
    /// <returns>Array of normalized RMS values (0.0-1.0).</returns>
    public float[] GetRMSValues(Resolution resolution)
    {
        // If Load has not been called, the result is an empty array, not an exception.
        if (_cacheFile == null)
            return [];

        // The cached array itself is returned, not a copy, so changes made by the caller affect
        // later calls.
        return resolution switch
        {
            Resolution.HiRes => _cacheFile.HiResData,
            Resolution.MidRes => _cacheFile.MidResData,
            Resolution.LowRes => _cacheFile.LowResData,
            _ => []
        };
    }
}
