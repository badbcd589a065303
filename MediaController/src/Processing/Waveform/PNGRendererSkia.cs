using System.Text.Json;
using MediaController.Models;
using SkiaSharp;

namespace MediaController.Processing.Waveform;

/// <summary>
/// Options for PNG rendering.
/// </summary>
public class PNGRenderOptions
{
    /// <summary>
    /// Gets or sets background color in hex format.
    /// </summary>
    public string BackgroundColor { get; set; } = "0B0B0B";

    /// <summary>
    /// Gets or sets foreground color in hex format.
    /// </summary>
    public string ForegroundColor { get; set; } = "808080";

    /// <summary>
    /// Gets or sets height for PNG images.
    /// </summary>
    public int Height { get; set; } = 300;

    /// <summary>
    /// Gets or sets maximum width per chunk (default 1920).
    /// </summary>
    public int MaxWidth { get; set; } = 1920;

    /// <summary>
    /// Gets or sets PNG compression level (0-9).
    /// </summary>
    public int CompressionLevel { get; set; }

    /// <summary>
    /// Gets or sets whether to use PNG filtering.
    /// </summary>
    public bool UseFilters { get; set; } = false;
}

/// <summary>
/// Information about a chunk in a chunked waveform.
/// </summary>
public class ChunkInfo
{
    /// <summary>
    /// Gets or sets filename for this chunk.
    /// </summary>
    public string Filename { get; set; } = "";

    /// <summary>
    /// Gets or sets start position in original data.
    /// </summary>
    public int StartIndex { get; set; }

    /// <summary>
    /// Gets or sets end position in original data.
    /// </summary>
    public int EndIndex { get; set; }

    /// <summary>
    /// Gets or sets actual width of this chunk.
    /// </summary>
    public int Width { get; set; }
}

/// <summary>
/// Manifest for chunked PNG files.
/// </summary>
public class ChunkManifest
{
    /// <summary>
    /// Gets or sets channel index.
    /// </summary>
    public int Channel { get; set; }

    /// <summary>
    /// Gets or sets resolution level (hiRes, midRes, lowRes).
    /// </summary>
    public string Resolution { get; set; } = "";

    /// <summary>
    /// Gets or sets total number of samples.
    /// </summary>
    public int TotalSamples { get; set; }

    /// <summary>
    /// Gets or sets width of each chunk.
    /// </summary>
    public int ChunkWidth { get; set; }

    /// <summary>
    /// Gets or sets number of chunks.
    /// </summary>
    public int NumChunks { get; set; }

    /// <summary>
    /// Gets or sets list of chunk info.
    /// </summary>
    public List<ChunkInfo> Chunks { get; set; } = [];

    /// <summary>
    /// Write manifest to JSON file.
    /// </summary>
    /// <param name="filePath">Output file path.</param>
    public void Write(string filePath)
    {
        // CamelCase gives JSON keys such as numChunks and startIndex, which readers of the
        // manifest must use.
        string jsonData = System.Text.Json.JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        // Overwrites any existing manifest at this path.
        File.WriteAllText(filePath, jsonData);
    }
}

/// <summary>
/// PNG renderer for waveform visualization using SkiaSharp.
/// </summary>
public class PNGRendererSkia
{
    /// <summary>
    /// Options are fixed at construction, and every render from this instance uses them.
    /// </summary>
    private readonly PNGRenderOptions _options;

    /// <summary>
    /// Initialize PNG renderer.
    /// </summary>
    /// <param name="options">Rendering options. Uses defaults if not provided.</param>
    public PNGRendererSkia(PNGRenderOptions? options = null)
    {
        _options = options ?? new PNGRenderOptions();
        // This is logged to stdout, unlike the cache progress messages, which go to stderr.
        Console.WriteLine($"[PNGRendererSkia] Optimized rendering initialized (compression={_options.CompressionLevel}, filters={_options.UseFilters})");
    }

    /// <summary>
    /// Render waveform data to PNG file(s).
    /// </summary>
    /// <param name="data">RMS amplitude values (0.0-1.0).</param>
    /// <param name="channelIndex">Audio channel index.</param>
    /// <param name="resolution">Resolution name (hiRes, midRes, lowRes).</param>
    /// <param name="outputDirectory">Directory to save PNG file(s).</param>
    /// <returns>List of output PNG file paths.</returns>
    public List<string> RenderWaveform(float[] data, int channelIndex, string resolution, string outputDirectory)
    {
        var outputFiles = new List<string>();
        // One pixel per value, so the image width equals the number of values in this level.
        int width = data.Length;

        // Log expected dimensions for low-res waveforms
        if (resolution.ToLowerInvariant().Contains("low"))
        {
            // Low res is never chunked; a low-res array of any length becomes one image with one
            // column per value.
            if (width != 16384)
            {
                // The check is done on the name, so any resolution whose name contains "low" takes
                // this path.
                Console.WriteLine($"[PNGRendererSkia] WARNING: Low-res data is {width} samples, expected {16384}px. Using actual size.");
            }
            var filename = $"ch{channelIndex}_{resolution}.png";
            var outputPath = Path.Combine(outputDirectory, filename);
            RenderSinglePNG(data, outputPath);
            outputFiles.Add(outputPath);
            Console.WriteLine($"[PNGRendererSkia] Low-res image created: {filename} ({width}px)");
        }
        else if (width <= _options.MaxWidth)
        {
            // Short arrays produce one image and no manifest.
            var filename = $"ch{channelIndex}_{resolution}.png";
            var outputPath = Path.Combine(outputDirectory, filename);
            RenderSinglePNG(data, outputPath);
            outputFiles.Add(outputPath);
        }
        else
        {
            // With 5000 values and MaxWidth 1920 this gives 3 chunks of widths 1920, 1920 and
            // 1160.
            int numChunks = (int)Math.Ceiling(width / (double)_options.MaxWidth);
            var chunkInfo = new List<ChunkInfo>();

            for (int i = 0; i < numChunks; i++)
            {
                int startIdx = i * _options.MaxWidth;
                // The last chunk is clamped to the data length, so it may be narrower than
                // ChunkWidth.
                int endIdx = Math.Min(startIdx + _options.MaxWidth, width);
                int chunkWidth = endIdx - startIdx;

                // A copy is made because RenderSinglePNG takes an array and uses its length as the
                // image width.
                float[] chunkData = data.AsSpan(startIdx, chunkWidth).ToArray();

                // A three-digit part number keeps the files in order when sorted by name up to
                // part999; more chunks give wider numbers.
                var filename = $"ch{channelIndex}_{resolution}_part{i:D3}.png";
                var outputPath = Path.Combine(outputDirectory, filename);
                RenderSinglePNG(chunkData, outputPath);
                outputFiles.Add(outputPath);

                // EndIndex is inclusive, so a reader can get the width as EndIndex - StartIndex +
                // 1.
                chunkInfo.Add(new ChunkInfo
                {
                    Filename = filename,
                    StartIndex = startIdx,
                    EndIndex = endIdx - 1,
                    Width = chunkWidth
                });
            }

            // ChunkWidth is the nominal width; the last chunk's real width is in its own Width
            // entry.
            var manifest = new ChunkManifest
            {
                Channel = channelIndex,
                Resolution = resolution,
                TotalSamples = width,
                ChunkWidth = _options.MaxWidth,
                NumChunks = numChunks,
                Chunks = chunkInfo
            };

            // The manifest is written after all parts, so its presence means every part was
            // rendered.
            var manifestFilename = $"ch{channelIndex}_{resolution}_manifest.json";
            var manifestPath = Path.Combine(outputDirectory, manifestFilename);
            manifest.Write(manifestPath);
        }

        return outputFiles;
    }

    /// <summary>
    /// Linear interpolation: sourceData 4 values to width 2 samples indices 0 and 2 exactly.
    /// </summary>
    private float[] ResampleToWidth(float[] sourceData, int targetWidth)
    {
        if (sourceData.Length == targetWidth)
        {
            return sourceData;
        }

        var resampled = new float[targetWidth];
        double xScale = (double)sourceData.Length / targetWidth;

        for (int i = 0; i < targetWidth; i++)
        {
            double srcIdx = i * xScale;
            int lowerIdx = (int)Math.Floor(srcIdx);
            // Clamped so the last target pixel never reads past the end of the source.
            int upperIdx = Math.Min(lowerIdx + 1, sourceData.Length - 1);
            double alpha = srcIdx - lowerIdx;

            resampled[i] = (float)(sourceData[lowerIdx] * (1 - alpha) +
                                        sourceData[upperIdx] * alpha);
        }

        return resampled;
    }

    private void RenderSinglePNG(float[] data, string outputPath)
    {
        int width = data.Length;
        int height = _options.Height;

        // Empty data gives width 0 and throws, so an empty level stops rendering with an
        // exception.
        if (width <= 0 || height <= 0)
        {
            throw new InvalidOperationException("Invalid PNG dimensions");
        }

        // Parse colors
        var bgColor = ParseHexColor(_options.BackgroundColor);
        var fgColor = ParseHexColor(_options.ForegroundColor);

        // Premultiplied RGBA is created in memory; a null surface is checked for in case
        // allocation fails, for example with very large dimensions.
        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        if (surface == null)
        {
            throw new InvalidOperationException("Failed to create SKSurface");
        }

        var canvas = surface.Canvas;

        // Clear background
        canvas.Clear(bgColor);

        // Center line position (horizontal middle)
        int centerY = height / 2;

        // Maximum amplitude extent (fit vertically with min/max area above and below center)
        float maxAmplitude = (height / 2f) - 2;

        // Create paint for bars
        using var paint = new SKPaint
        {
            Color = fgColor,
            IsAntialias = false,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            StrokeCap = SKStrokeCap.Butt
        };

        // Build path for all bars
        using var path = new SKPath();
        // Each value becomes one vertical line centered on the middle of the image; the loop never
        // runs past data.
        for (int x = 0; x < Math.Min(width, data.Length); x++)
        {
            // Values are expected in 0..1; larger values are clipped by the clamps to the image
            // bounds.
            float amplitude = data[x] * maxAmplitude;
            float yTop = Math.Max(0f, centerY - amplitude);
            // With height 300, centerY is 150 and maxAmplitude is 148, so a value of 1.0 spans
            // rows 2..298.
            float yBottom = Math.Min(height - 1, centerY + amplitude);

            path.MoveTo(x, yTop);
            path.LineTo(x, yBottom);
        }

        // Draw all bars in one operation
        canvas.DrawPath(path, paint);
        
        // Create image from surface
        using var image = surface.Snapshot();
        // Snapshot pixels are read directly for encoding, without a second copy.
        using var pixmap = image.PeekPixels();
        if (pixmap == null)
        {
            throw new InvalidOperationException("Failed to get pixmap from image");
        }

        // Save as PNG with optimized settings based on options
        var encodeFlags = _options.UseFilters 
            ? SKPngEncoderFilterFlags.AllFilters 
            : SKPngEncoderFilterFlags.NoFilters;
            
        // Compression defaults to 0, trading file size for encoding speed.
        var encodeOptions = new SKPngEncoderOptions(
            encodeFlags,
            _options.CompressionLevel
        );

        using var encodedData = pixmap.Encode(encodeOptions);
        if (encodedData == null)
        {
            throw new InvalidOperationException("Failed to encode PNG");
        }

        // FileMode.Create overwrites any earlier image with the same name.
        using var stream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        encodedData.SaveTo(stream);
    }

    private SKColor ParseHexColor(string hex)
    {
        // Accepts the color with or without a leading #.
        hex = hex.TrimStart('#');
        if (hex.Length == 6)
        {
            // A string of length 6 that contains characters other than hex digits throws
            // FormatException here.
            byte r = Convert.ToByte(hex.Substring(0, 2), 16);
            byte g = Convert.ToByte(hex.Substring(2, 2), 16);
            byte b = Convert.ToByte(hex.Substring(4, 2), 16);
            return new SKColor(r, g, b);
        }
        // Strings of any other length fall back to gray without an error.
        return SKColors.Gray;
    }

    /// <summary>
    /// Render waveform from cache file to PNG.
    /// </summary>
    /// <param name="cacheFile">Loaded cache file.</param>
    /// <param name="resolution">Resolution level (hiRes, midRes, lowRes).</param>
    /// <param name="outputDirectory">Output directory for PNG file.</param>
    /// <returns>List of output PNG file paths.</returns>
    public List<string> RenderFromCache(WaveformCacheFile cacheFile, string resolution, string outputDirectory)
    {
        int channelIndex = (int)cacheFile.Header.ChannelIndex;

        // Names that are not recognized fall back to hi res data, but the name as given is still
        // used for the file names.
        float[] waveformData = resolution.ToLowerInvariant() switch
        {
            "hires" or "hi" or "high" => cacheFile.HiResData,
            "midres" or "medium" or "mid" => cacheFile.MidResData,
            "lowres" or "low" => cacheFile.LowResData,
            _ => cacheFile.HiResData
        };

        // The caller's spelling is passed on, so "low" and "lowres" both take the single-image
        // low-res path.
        return RenderWaveform(waveformData, channelIndex, resolution, outputDirectory);
    }

    /// <summary>
    /// Render all resolutions from cache file to PNG.
    /// </summary>
    /// <param name="cacheFile">Loaded cache file.</param>
    /// <param name="outputDirectory">Output directory for PNG files.</param>
    /// <returns>List of output PNG file paths.</returns>
    public List<string> RenderAllResolutionsFromCache(WaveformCacheFile cacheFile, string outputDirectory)
    {
        int channelIndex = (int)cacheFile.Header.ChannelIndex;
        var resolutions = new[]
        {
            (cacheFile.HiResData, "hiRes"),
            (cacheFile.MidResData, "midRes"),
            (cacheFile.LowResData, "lowRes")
        };

        var outputFiles = new List<string>();

        foreach (var (data, resName) in resolutions)
        {
            // Each level writes its own files; a failure partway leaves the files of earlier
            // levels on disk.
            var files = RenderWaveform(data, channelIndex, resName, outputDirectory);
            outputFiles.AddRange(files);
        }

        return outputFiles;
    }
    
    /// <summary>
    /// Render only specified resolutions from cache file to PNG.
    /// </summary>
    /// <param name="cacheFile">Loaded cache file.</param>
    /// <param name="outputDirectory">Output directory for PNG files.</param>
    /// <param name="resolutions">Array of resolution types to render.</param>
    /// <returns>List of output PNG file paths.</returns>
    public List<string> RenderSelectiveResolutionsFromCache(WaveformCacheFile cacheFile, string outputDirectory, WaveformResolution[] resolutions)
    {
        int channelIndex = (int)cacheFile.Header.ChannelIndex;
        var outputFiles = new List<string>();

        foreach (var resolution in resolutions)
        {
            (float[] Data, string Name) = resolution switch
            {
                WaveformResolution.HiRes => (cacheFile.HiResData, "hiRes"),
                WaveformResolution.MidRes => (cacheFile.MidResData, "midRes"),
                WaveformResolution.LowRes => (cacheFile.LowResData, "lowRes"),
                _ => (cacheFile.HiResData, "hiRes") // fallback
            };

            // Values not listed in the switch render hi res under the name hiRes, so they can
            // overwrite hi-res output from this same call.
            var files = RenderWaveform(Data, channelIndex, Name, outputDirectory);
            outputFiles.AddRange(files);
        }

        return outputFiles;
    }
}
