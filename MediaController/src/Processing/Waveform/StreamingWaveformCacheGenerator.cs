/*
 * Builds one waveform cache file per audio channel from 16-bit samples as they are decoded,
 * without holding the whole signal in memory. A caller starts a channel with OnChannelStart, feeds
 * its chunks in order through OnAudioChunk, then calls OnChannelCompleteAsync. Each sample is
 * optionally passed through the channel's own AWeightingFilter. It is then pushed into three
 * fixed-size windows for the high, mid and low resolutions, and each filled window yields one RMS
 * value. Completion flushes partial windows, optionally log-scales and normalises the values, and
 * writes them under a Caches folder. Per-channel state lives in a dictionary keyed by channel
 * index and is dropped once its file is written.
 */
using MediaController.Logging;
using MediaController.Models;
using MediaController.Processing.Audio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace MediaController.Processing.Waveform
{
    /// <summary>
    /// Streaming waveform cache generator that processes audio as it's decoded.
    /// This is more efficient than the non-streaming version as it doesn't need to
    /// store all samples in memory.
    /// </summary>
    public class StreamingWaveformCacheGenerator : IAudioStreamConsumer
    {
        /// <summary>
        /// Root folder; cache files are written into its Caches subfolder, not directly here.
        /// </summary>
        private readonly string _destinationPath;
        private readonly WaveformSettings _settings;
        private readonly DebugLogger? _debugLogger;

        // Per-channel processing state
        private readonly Dictionary<int, ChannelState> _channels = new();
        
        public StreamingWaveformCacheGenerator(string destinationPath, WaveformSettings? settings = null, DebugLogger? debugLogger = null)
        {
            _destinationPath = destinationPath;
            // A null settings argument falls back to a default-constructed WaveformSettings.
            _settings = settings ?? new WaveformSettings();
            _debugLogger = debugLogger;
        }

        /// <summary>
        /// Called when a new channel starts processing
        /// </summary>
        public void OnChannelStart(int channelIndex, string channelName, int sampleRate, long totalSamples)
        {
            _debugLogger?.LogStep("WAVEFORM-STREAM", $"Starting waveform cache generation for {channelName}");

            // Calculate samples per pixel for each resolution
            int hiResSamplesPerPixel = (int)Math.Round(sampleRate * _settings.Resolutions.HiResMillisecondsPerPixel / 1000.0);
            // Window sizes come from sample rate times milliseconds per pixel, rounded: at 48000
            // Hz and 10 ms/px each pixel covers 480 samples.
            int midResSamplesPerPixel = (int)Math.Round(sampleRate * _settings.Resolutions.MidResMillisecondsPerPixel / 1000.0);
            // LowRes spreads the whole duration across a fixed number of pixels
            double lowResMsPerPixel = ((double)totalSamples / sampleRate * 1000.0) / 16384.0;
            // Low resolution divides the whole duration into about 16384 pixels, so its window
            // depends on length. Example: 4,800,000 samples at 48000 Hz give 100000 ms / 16384 ≈
            // 6.10 ms/px, rounded to 293 samples per pixel. Because of that rounding, the output
            // is 16382 full windows plus one flushed partial window, not exactly 16384. Max(1, …)
            // keeps the window at least one sample long for very short inputs.
            int estimatedLowResSamplesPerPixel = Math.Max(1, (int)Math.Round(sampleRate * lowResMsPerPixel / 1000.0));

            _debugLogger?.LogStep("WAVEFORM-STREAM", 
                $"Resolution setup: HiRes={_settings.Resolutions.HiResMillisecondsPerPixel}ms/px, " +
                $"MidRes={_settings.Resolutions.MidResMillisecondsPerPixel}ms/px, " +
                $"LowRes={lowResMsPerPixel:F2}ms/px (fixed 16384px)");

            // Window arrays are allocated once at pixel size, so the per-sample loop only writes
            // into them and never allocates.
            var state = new ChannelState
            {
                ChannelName = channelName,
                SampleRate = sampleRate,
                TotalSamples = totalSamples,
                SamplesProcessed = 0,
                HiResSamplesPerPixel = hiResSamplesPerPixel,
                MidResSamplesPerPixel = midResSamplesPerPixel,
                LowResSamplesPerPixel = estimatedLowResSamplesPerPixel,
                LowResMsPerPixel = lowResMsPerPixel,
                // Pre-allocate buffers for window accumulation
                HiResWindow = new float[hiResSamplesPerPixel],
                HiResWindowIndex = 0,
                MidResWindow = new float[midResSamplesPerPixel],
                MidResWindowIndex = 0,
                LowResWindow = new float[estimatedLowResSamplesPerPixel],
                LowResWindowIndex = 0,
                MaxRmsValue = 0
            };

            // Initialize A-weighting filter if enabled
            if (_settings.Processing.AWeighting)
            {
                // The filter keeps its previous-sample history, so each channel gets its own
                // instance and channels never mix state.
                state.AWeightingFilter = new AWeightingFilter(sampleRate);
                _debugLogger?.LogStep("WAVEFORM-STREAM", "A-weighting filter enabled");
            }

            // The indexer replaces any existing state for the same index, so starting a channel
            // twice restarts its accumulation.
            _channels[channelIndex] = state;
        }

        /// <summary>
        /// Called for each chunk of decoded audio
        /// </summary>
        public void OnAudioChunk(int channelIndex, short[] samples, int count, long sampleOffset)
        {
            // Chunks for a channel that was never started, or has already completed, are ignored
            // without error.
            if (!_channels.TryGetValue(channelIndex, out var state))
            {
                return;
            }

            // Process each sample and accumulate RMS
            for (int i = 0; i < count; i++)
            {
                // Dividing by 32768 maps the 16-bit range to [-1, 1): -32768 becomes -1.0 and
                // 32767 becomes just under 1.0.
                float sample = samples[i] / 32768.0f; // Convert to float

                // Apply A-weighting if enabled
                if (state.AWeightingFilter != null)
                {
                    // The filter depends on the previous samples, so chunks must arrive in order
                    // for the filtered result to be continuous.
                    sample = state.AWeightingFilter.Process(sample);
                }

                // Accumulate into resolution windows and calculate RMS when window is full
                state.HiResWindowIndex = AccumulateToWindowWithNormTracking(state, sample, state.HiResWindow, 
                    state.HiResWindowIndex, state.HiResSamplesPerPixel, state.HiResRMS);
                // Every sample goes into all three windows. Only the high-resolution path adds to
                // the normalisation pool, so mid and low values never affect the percentile.
                state.MidResWindowIndex = AccumulateToWindow(state, sample, state.MidResWindow, 
                    state.MidResWindowIndex, state.MidResSamplesPerPixel, state.MidResRMS);
                state.LowResWindowIndex = AccumulateToWindow(state, sample, state.LowResWindow, 
                    state.LowResWindowIndex, state.LowResSamplesPerPixel, state.LowResRMS);

                // This count is read only by the completion log line, not by any calculation.
                state.SamplesProcessed++;
            }
        }

        /// <summary>
        /// Called when a channel is complete - finalize processing and write cache file
        /// </summary>
        public async Task OnChannelCompleteAsync(int channelIndex)
        {
            // An unknown channel index writes nothing and returns at once.
            if (!_channels.TryGetValue(channelIndex, out var state))
            {
                return;
            }

            _debugLogger?.LogStep("WAVEFORM-STREAM", 
                $"Finalizing waveform cache for {state.ChannelName} - " +
                $"processed {state.SamplesProcessed:N0} samples");

            // Flush any remaining samples in partial windows
            FlushWindowWithNormTracking(state, state.HiResWindow, state.HiResWindowIndex, state.HiResRMS);
            // A flushed partial window gives one last pixel whose RMS covers fewer samples than
            // the others.
            FlushWindow(state, state.MidResWindow, state.MidResWindowIndex, state.MidResRMS);
            FlushWindow(state, state.LowResWindow, state.LowResWindowIndex, state.LowResRMS);

            _debugLogger?.LogStep("WAVEFORM-STREAM", 
                $"RMS arrays: HiRes={state.HiResRMS.Count}, MidRes={state.MidResRMS.Count}, LowRes={state.LowResRMS.Count}");

            // Apply log scale if enabled
            if (_settings.Processing.LogScale)
            {
                // Log scaling runs before normalisation, so the percentile is taken from, and
                // the gain multiplies, log-scaled values.
                ApplyLogScale(state.AllRmsValues);
                // Each positive value v becomes log2(v + 1), so a value of 1 stays 1 and 0.25
                // becomes about 0.32.
                ApplyLogScale(state.HiResRMS);
                ApplyLogScale(state.MidResRMS);
                ApplyLogScale(state.LowResRMS);
                _debugLogger?.LogStep("WAVEFORM-STREAM", "Applied log scale");
            }

            // Apply normalization if enabled
            float normalizationGain = 1.0f;
            // With normalisation off, the gain stays 1 and the percentile stays 0, and both values
            // are still written into the header.
            float percentileValue = 0.0f;
            if (_settings.Processing.Normalize)
            {
                (normalizationGain, percentileValue) = ApplyNormalization(state);
                _debugLogger?.LogStep("WAVEFORM-STREAM", 
                    $"Normalization: gain={normalizationGain:F3}, percentile={percentileValue:F3}");
            }

            // Create cache file structure
            var cacheFile = CreateCacheFile(state, normalizationGain, percentileValue);

            // Write cache file
            string cachesDir = Path.Combine(_destinationPath, "Caches");
            Directory.CreateDirectory(cachesDir);
            // The file name is the channel name, so two channels with the same name write to the
            // same path.
            string cachePath = Path.Combine(cachesDir, $"{state.ChannelName}.wfcache");
            
            CacheManager.Write(cacheFile, cachePath);
            
            _debugLogger?.LogStep("WAVEFORM-STREAM", $"Cache file written: {cachePath}");

            // Clean up state for this channel
            _channels.Remove(channelIndex);
        }

        /// <summary>
        /// Returns the next write position, which the caller must store back. The return is 0 right
        /// after a full window has produced an RMS value. Besides adding to the output list, it
        /// records each value in AllRmsValues and raises MaxRmsValue.
        /// </summary>
        private int AccumulateToWindowWithNormTracking(ChannelState state, float sample, float[] window, int windowIndex, int windowSize, List<float> rmsOutput)
        {
            window[windowIndex++] = sample;
            
            // The full window is not cleared, because the next window overwrites it from index 0
            // and RMS only reads the first windowIndex entries.
            if (windowIndex >= windowSize)
            {
                // Window is full - calculate RMS
                float rms = CalculateRMS(window, windowIndex);
                rmsOutput.Add(rms);
                state.AllRmsValues.Add(rms); // Track for normalization
                
                // Track max RMS for normalization
                if (rms > state.MaxRmsValue)
                {
                    state.MaxRmsValue = rms;
                }
                
                return 0; // Reset window index
            }
            
            return windowIndex;
        }

        /// <summary>
        /// Same accumulation as the tracking variant, but the values are not added to the
        /// normalisation pool.
        /// </summary>
        private int AccumulateToWindow(ChannelState state, float sample, float[] window, int windowIndex, int windowSize, List<float> rmsOutput)
        {
            window[windowIndex++] = sample;
            
            if (windowIndex >= windowSize)
            {
                // Window is full - calculate RMS
                float rms = CalculateRMS(window, windowIndex);
                rmsOutput.Add(rms);
                return 0; // Reset window index
            }
            
            return windowIndex;
        }

        /// <summary>
        /// A zero index means there are no leftover samples, so nothing is added and no spurious
        /// zero pixel appears.
        /// </summary>
        private void FlushWindowWithNormTracking(ChannelState state, float[] window, int windowIndex, List<float> rmsOutput)
        {
            if (windowIndex > 0)
            {
                float rms = CalculateRMS(window, windowIndex);
                rmsOutput.Add(rms);
                state.AllRmsValues.Add(rms);
                if (rms > state.MaxRmsValue)
                {
                    state.MaxRmsValue = rms;
                }
            }
        }

        private void FlushWindow(ChannelState state, float[] window, int windowIndex, List<float> rmsOutput)
        {
            if (windowIndex > 0)
            {
                float rms = CalculateRMS(window, windowIndex);
                rmsOutput.Add(rms);
            }
        }

        /// <summary>
        /// RMS is the square root of the mean of squares over the first count entries, summed in
        /// double. For example, 0.5 and -0.5 give sqrt(0.25) = 0.5.
        /// </summary>
        private float CalculateRMS(float[] samples, int count)
        {
            if (count == 0) return 0;

            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += samples[i] * samples[i];
            }
            
            return (float)Math.Sqrt(sum / count);
        }

        private void ApplyLogScale(List<float> rmsValues)
        {
            for (int i = 0; i < rmsValues.Count; i++)
            {
                float value = rmsValues[i];
                if (value > 0)
                {
                    // Zero values are skipped, since log2(1) is 0 anyway. RMS results are never
                    // negative, so only the positive branch changes data.
                    rmsValues[i] = (float)(Math.Log10(value + 1) / Math.Log10(2.0));
                }
            }
        }

        private (float Gain, float PercentileValue) ApplyNormalization(ChannelState state)
        {
            if (state.AllRmsValues.Count == 0)
            {
                return (1.0f, 0);
            }

            // Sort all RMS values to find percentile
            var sortedValues = state.AllRmsValues.OrderBy(v => v).ToList();
            // Example: 1000 values with OutlierPercentile 0.99 give index 990. A percentile of 1.0
            // or more lands past the end and is clamped to the largest value.
            int percentileIndex = (int)Math.Floor(sortedValues.Count * _settings.Processing.OutlierPercentile);
            
            if (percentileIndex >= sortedValues.Count)
            {
                percentileIndex = sortedValues.Count - 1;
            }
            
            float percentileValue = sortedValues[percentileIndex];
            
            // An all-silent channel has a zero percentile, so the gain stays 1 and no division by
            // zero happens.
            if (percentileValue <= 0)
            {
                return (1.0f, percentileValue);
            }

            // Calculate gain to make percentile value hit target peak
            float gain = _settings.Processing.TargetPeak / percentileValue;

            // Apply gain to all RMS values
            for (int i = 0; i < state.HiResRMS.Count; i++)
            {
                // The gain comes from high-resolution values only but is applied to all three
                // resolutions. Example: TargetPeak 0.9 and percentile 0.3 give a gain of 3.
                // AllRmsValues itself is left unscaled.
                state.HiResRMS[i] *= gain;
            }
            for (int i = 0; i < state.MidResRMS.Count; i++)
            {
                state.MidResRMS[i] *= gain;
            }
            for (int i = 0; i < state.LowResRMS.Count; i++)
            {
                state.LowResRMS[i] *= gain;
            }

            return (gain, percentileValue);
        }

        private WaveformCacheFile CreateCacheFile(ChannelState state, float normalizationGain, float percentileValue)
        {
            var header = WaveformCacheHeader.Create(
                ExtractChannelIndex(state.ChannelName),
                (float)(uint)state.SampleRate,
                (ulong)state.TotalSamples,
                0,
                _settings.Processing.Normalize,
                false,
                _settings.Processing.AWeighting,
                _settings.Processing.LogScale,
                normalizationGain,
                percentileValue,
                _settings.Processing.OutlierPercentile,
                _settings.Processing.TargetPeak
            );

            // Set resolution parameters
            header.HiResMillisPerPixel = (float)_settings.Resolutions.HiResMillisecondsPerPixel;
            header.HiResCount = (uint)state.HiResRMS.Count;
            // The three data blocks are placed back to back after byte 256, with four bytes per
            // value. Example: 1000 high-resolution values put MidResOffset at 256 + 4000 = 4256.
            header.HiResOffset = 256;

            header.MidResMillisPerPixel = (float)_settings.Resolutions.MidResMillisecondsPerPixel;
            header.MidResCount = (uint)state.MidResRMS.Count;
            header.MidResOffset = header.HiResOffset + (uint)(state.HiResRMS.Count * sizeof(float));

            // Low resolution records the computed, unrounded duration per pixel rather than a
            // configured setting, because its width depends on the length of the track.
            header.LowResMillisPerPixel = (float)state.LowResMsPerPixel;
            header.LowResCount = (uint)state.LowResRMS.Count;
            header.LowResOffset = header.MidResOffset + (uint)(state.MidResRMS.Count * sizeof(float));

            header.Crc32 = 0;

            return new WaveformCacheFile
            {
                Header = header,
                HiResData = state.HiResRMS.ToArray(),
                MidResData = state.MidResRMS.ToArray(),
                LowResData = state.LowResRMS.ToArray()
            };
        }

        /// <summary>
        /// Turns a channel name into the numeric index stored in the header. "CH05" or "ch12" parse
        /// to 5 and 12, "stereo" gives 98 and "combinedmono" gives 99. Any other name, including
        /// "CH" followed by non-digits, gives 0.
        /// </summary>
        private uint ExtractChannelIndex(string channelName)
        {
            // Extract channel index from CHXX format
            if (channelName.StartsWith("CH", StringComparison.OrdinalIgnoreCase) && channelName.Length >= 3)
            {
                if (uint.TryParse(channelName.Substring(2), out uint index))
                {
                    return index;
                }
            }

            // Special synthetic channels
            if (channelName.Equals("stereo", StringComparison.OrdinalIgnoreCase))
            {
                return 98; // Special index for stereo
            }

            if (channelName.Equals("combinedmono", StringComparison.OrdinalIgnoreCase))
            {
                return 99; // Special index for combined mono
            }

            return 0;
        }

        /// <summary>
        /// Per-channel processing state
        /// </summary>
        private class ChannelState
        {
            public string ChannelName { get; set; } = "";
            public int SampleRate { get; set; }
            public long TotalSamples { get; set; }
            public long SamplesProcessed { get; set; }
            
            // RMS accumulation windows
            public float[] HiResWindow { get; set; } = Array.Empty<float>();
            /// <summary>
            /// Next write slot in HiResWindow. Between calls it stays below HiResSamplesPerPixel,
            /// because reaching that size resets it to 0.
            /// </summary>
            public int HiResWindowIndex { get; set; }
            public float[] MidResWindow { get; set; } = Array.Empty<float>();
            public int MidResWindowIndex { get; set; }
            public float[] LowResWindow { get; set; } = Array.Empty<float>();
            public int LowResWindowIndex { get; set; }
            
            // RMS values for each resolution
            public List<float> HiResRMS { get; set; } = new();
            public List<float> MidResRMS { get; set; } = new();
            public List<float> LowResRMS { get; set; } = new();
            
            // Resolution parameters
            public int HiResSamplesPerPixel { get; set; }
            public int MidResSamplesPerPixel { get; set; }
            public int LowResSamplesPerPixel { get; set; }
            /// <summary>
            /// Kept as a double separately from LowResSamplesPerPixel, because the header stores
            /// this unrounded figure.
            /// </summary>
            public double LowResMsPerPixel { get; set; }
            
            // Normalization tracking
            public List<float> AllRmsValues { get; set; } = new();
            /// <summary>
            /// Largest high-resolution RMS seen, updated by both the accumulate and flush tracking
            /// paths.
            /// </summary>
            public float MaxRmsValue { get; set; }
            
            // Processing filters
            public AWeightingFilter? AWeightingFilter { get; set; }
        }
    }
}
