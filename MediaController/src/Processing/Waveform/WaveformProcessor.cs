using MediaController.Models;

namespace MediaController.Processing.Waveform
{
    /// <summary>
    /// RMS waveform of one channel at the three cache resolutions.
    /// </summary>
    public class WaveformData
    {
        public float[] HiRes { get; set; } = Array.Empty<float>();
        public float[] MidRes { get; set; } = Array.Empty<float>();
        public float[] LowRes { get; set; } = Array.Empty<float>();
        public bool WasNormalized { get; set; }
        public float NormalizationGain { get; set; } = 1.0f;
        public float PercentileValue { get; set; }
        /// <summary>
        /// Milliseconds per low-res pixel that spread the duration over the requested width.
        /// </summary>
        public double ActualLowResMsPerPixel { get; set; }
    }

    /// <summary>
    /// Computes waveform data from a whole channel held in memory. This is the batch form of
    /// StreamingWaveformCacheGenerator: the same windows, RMS, log scale and normalisation, so
    /// both give the same values for the same samples and options. DC offset removal needs the
    /// whole channel first and is done here only.
    /// </summary>
    public class WaveformProcessor
    {
        private readonly ProcessingOptions _options;
        private readonly ResolutionSettings _resolutions;

        public WaveformProcessor(ProcessingOptions options, ResolutionSettings resolutions)
        {
            _options = options;
            _resolutions = resolutions;
        }

        /// <summary>
        /// Process one channel of samples in [-1, 1).
        /// </summary>
        /// <param name="samples">Channel samples; the array is not changed.</param>
        /// <param name="sampleRate">Sample rate in Hz.</param>
        /// <param name="lowResWidth">Number of low-res pixels over the whole duration.</param>
        public WaveformData ProcessChannel(float[] samples, uint sampleRate, int lowResWidth = 16384)
        {
            int hiResSamplesPerPixel = (int)Math.Round(sampleRate * _resolutions.HiResMillisecondsPerPixel / 1000.0);
            int midResSamplesPerPixel = (int)Math.Round(sampleRate * _resolutions.MidResMillisecondsPerPixel / 1000.0);
            double lowResMsPerPixel = ((double)samples.Length / sampleRate * 1000.0) / lowResWidth;
            int lowResSamplesPerPixel = Math.Max(1, (int)Math.Round(sampleRate * lowResMsPerPixel / 1000.0));

            float[] signal = samples;
            if (_options.RemoveDCOffset && samples.Length > 0)
            {
                double mean = 0;
                foreach (float s in samples)
                {
                    mean += s;
                }
                float offset = (float)(mean / samples.Length);
                signal = samples.Select(s => s - offset).ToArray();
            }

            if (_options.AWeighting)
            {
                // A new filter per channel: it carries the previous samples as state.
                var filter = new AWeightingFilter(sampleRate);
                signal = signal.Select(filter.Process).ToArray();
            }

            var result = new WaveformData
            {
                HiRes = WindowedRMS(signal, hiResSamplesPerPixel),
                MidRes = WindowedRMS(signal, midResSamplesPerPixel),
                LowRes = WindowedRMS(signal, lowResSamplesPerPixel),
                WasNormalized = _options.Normalize,
                ActualLowResMsPerPixel = lowResMsPerPixel
            };

            // The percentile is taken from the hi-res values before log scaling, then log-scaled
            // like them (the scale keeps their order), since the gain is applied to the log-scaled
            // values.
            if (_options.Normalize && result.HiRes.Length > 0)
            {
                var sorted = (float[])result.HiRes.Clone();
                Array.Sort(sorted);
                int percentileIndex = Math.Min((int)Math.Floor(sorted.Length * _options.OutlierPercentile), sorted.Length - 1);
                result.PercentileValue = sorted[percentileIndex];
                if (_options.LogScale && result.PercentileValue > 0)
                {
                    result.PercentileValue = (float)(Math.Log10(result.PercentileValue + 1) / Math.Log10(2.0));
                }
                if (result.PercentileValue > 0)
                {
                    result.NormalizationGain = _options.TargetPeak / result.PercentileValue;
                }
            }

            foreach (var values in new[] { result.HiRes, result.MidRes, result.LowRes })
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (_options.LogScale && values[i] > 0)
                    {
                        values[i] = (float)(Math.Log10(values[i] + 1) / Math.Log10(2.0));
                    }
                    if (result.PercentileValue > 0)
                    {
                        values[i] *= result.NormalizationGain;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// RMS of consecutive windows of samplesPerPixel samples; a shorter last window is
        /// averaged over the samples it has.
        /// </summary>
        private static float[] WindowedRMS(float[] signal, int samplesPerPixel)
        {
            var rms = new float[(signal.Length + samplesPerPixel - 1) / samplesPerPixel];
            for (int pixel = 0; pixel < rms.Length; pixel++)
            {
                int start = pixel * samplesPerPixel;
                int count = Math.Min(samplesPerPixel, signal.Length - start);
                double sum = 0;
                for (int i = start; i < start + count; i++)
                {
                    sum += signal[i] * signal[i];
                }
                rms[pixel] = (float)Math.Sqrt(sum / count);
            }
            return rms;
        }
    }
}
