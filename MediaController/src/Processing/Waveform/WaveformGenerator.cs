using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MediaController.Logging;
using MediaController.Models;

namespace MediaController.Processing.Waveform
{
    /// <summary>
    /// Builds the waveform caches (Caches/*.wfcache) from the extracted WAVs and renders waveform
    /// PNGs (PNGs/) from the caches.
    /// </summary>
    public class WaveformGenerator
    {
        private readonly WaveformSettings _settings;
        private readonly DebugLogger? _debugLogger;

        /// <summary>
        /// progressReporter is accepted for symmetry with the other processors; the steps here
        /// report through the debug log.
        /// </summary>
        public WaveformGenerator(WaveformSettings? settings = null, DebugLogger? debugLogger = null, ProgressReporter? progressReporter = null)
        {
            _settings = settings ?? new WaveformSettings();
            _debugLogger = debugLogger;
        }

        /// <summary>
        /// With generateCache, writes one cache per channel of every WAV in destinationPath
        /// (&lt;wav&gt;_ch&lt;n&gt;.wfcache); without it, uses the caches the streaming pass wrote
        /// (ch&lt;N&gt;.wfcache). Then renders the given resolutions of channel renderPngChannel
        /// into PNGs/ as ch&lt;N&gt;_&lt;resolution&gt;.png.
        /// </summary>
        public async Task GenerateAsync(string destinationPath, int renderPngChannel, bool generateCache, WaveformResolution[] resolutions)
        {
            using var scope = _debugLogger?.BeginScope("WaveformGeneration");
            var cachesDir = Path.Combine(destinationPath, "Caches");

            if (generateCache)
            {
                Directory.CreateDirectory(cachesDir);
                var wavFiles = Directory.GetFiles(destinationPath, "*.wav", SearchOption.TopDirectoryOnly).OrderBy(f => f).ToList();
                _debugLogger?.LogStep("WAVEFORM", $"Generating caches for {wavFiles.Count} WAV file(s)");
                foreach (var wavFile in wavFiles)
                {
                    var generated = await Task.Run(() => CacheManager.GenerateCacheFiles(
                        wavFile, cachesDir, _settings.Resolutions, _settings.Processing));
                    _debugLogger?.LogStep("WAVEFORM", $"{Path.GetFileName(wavFile)}: {generated.Count} cache file(s)");
                }
            }

            if (resolutions.Length == 0)
            {
                return;
            }

            // The streaming pass names its caches after the channel, the WAV-based pass after the
            // WAV and the channel inside it; the cache of this run's kind is taken first.
            var candidates = new List<string>
            {
                Path.Combine(cachesDir, $"ch{renderPngChannel}.wfcache"),
                Path.Combine(cachesDir, $"ch{renderPngChannel}_ch0.wfcache")
            };
            if (generateCache)
            {
                candidates.Reverse();
            }
            var cachePath = candidates.FirstOrDefault(File.Exists);
            if (cachePath == null)
            {
                _debugLogger?.LogStep("WAVEFORM", $"No waveform cache for channel {renderPngChannel} - skipping PNGs");
                return;
            }

            var pngsDir = Path.Combine(destinationPath, "PNGs");
            Directory.CreateDirectory(pngsDir);
            var cacheFile = new CacheManager(cachePath).Load();

            // A WAV-based cache numbers the channel inside its mono WAV (0); the PNGs are named
            // after the source channel.
            var header = cacheFile.Header;
            header.ChannelIndex = (uint)renderPngChannel;
            cacheFile.Header = header;

            var renderer = new PNGRendererSkia();
            var pngFiles = await Task.Run(() => renderer.RenderSelectiveResolutionsFromCache(cacheFile, pngsDir, resolutions));
            _debugLogger?.LogStep("WAVEFORM", $"Rendered {pngFiles.Count} PNG file(s) from {Path.GetFileName(cachePath)}");
        }
    }
}
