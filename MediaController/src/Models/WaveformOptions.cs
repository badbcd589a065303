using System.Text.Json.Serialization;

namespace MediaController.Models
{
    /// <summary>
    /// Time span one pixel covers at the hi and mid waveform resolutions. The low resolution is
    /// not set here: it spreads the whole duration over a fixed number of pixels.
    /// </summary>
    public class ResolutionSettings
    {
        /// <summary>Milliseconds per hi-res pixel (10 ms is 480 samples at 48 kHz)</summary>
        [JsonPropertyName("hi_res_milliseconds_per_pixel")]
        public double HiResMillisecondsPerPixel { get; set; } = 10.0;

        /// <summary>Milliseconds per mid-res pixel</summary>
        [JsonPropertyName("mid_res_milliseconds_per_pixel")]
        public double MidResMillisecondsPerPixel { get; set; } = 50.0;
    }

    /// <summary>
    /// How RMS waveform values are computed from the samples.
    /// </summary>
    public class ProcessingOptions
    {
        /// <summary>Scale all values so the OutlierPercentile of the hi-res values reaches TargetPeak</summary>
        [JsonPropertyName("normalize")]
        public bool Normalize { get; set; } = true;

        /// <summary>Subtract the channel's mean before the RMS (batch processing only, as it needs every sample first)</summary>
        [JsonPropertyName("remove_dc_offset")]
        public bool RemoveDCOffset { get; set; }

        /// <summary>Pass samples through the A-weighting filter before the RMS</summary>
        [JsonPropertyName("a_weighting")]
        public bool AWeighting { get; set; }

        /// <summary>Map each RMS value v to log2(v + 1)</summary>
        [JsonPropertyName("log_scale")]
        public bool LogScale { get; set; }

        /// <summary>Percentile (0..1) of the hi-res RMS values taken as the peak; louder outliers are ignored</summary>
        [JsonPropertyName("outlier_percentile")]
        public float OutlierPercentile { get; set; } = 0.99f;

        /// <summary>Value the percentile is scaled to</summary>
        [JsonPropertyName("target_peak")]
        public float TargetPeak { get; set; } = 0.95f;
    }
}
