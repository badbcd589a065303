using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MediaController.Models
{
    /// <summary>
    /// Command-line options parsed by Program.ParseArguments.
    /// </summary>
    public class CommandOptions
    {
        /// <summary>Path of the JSON manifest (--input-list).</summary>
        public string InputFile { get; set; } = "files.json";

        /// <summary>Number of files processed at the same time (--workers).</summary>
        public int MaxWorkers { get; set; } = 1;

        /// <summary>Which steps run with respect to the video proxy.</summary>
        public ProcessingMode Mode { get; set; } = ProcessingMode.Full;

        /// <summary>Video proxy quality, 0 = best, 100 = fastest (--proxy-quality).</summary>
        public int ProxyQuality { get; set; } = 50;

        /// <summary>Debug log file; null keeps the logger silent.</summary>
        public string? DebugLogPath { get; set; }

        /// <summary>Empty the user library folder before FFmpeg is loaded (--cleanup-local-libs).</summary>
        public bool CleanupLocalLibs { get; set; }
    }

    /// <summary>
    /// The JSON manifest given with --input-list.
    /// </summary>
    public class InputManifest
    {
        /// <summary>Files to process.</summary>
        [JsonPropertyName("files")]
        public List<FileEntry> Files { get; set; } = new();

        /// <summary>Step switches; null runs every step with its defaults.</summary>
        [JsonPropertyName("processing_options")]
        public ComponentOptions? ProcessingOptions { get; set; }

        /// <summary>Waveform resolutions and processing; null uses the defaults.</summary>
        [JsonPropertyName("waveform_settings")]
        public WaveformSettings? WaveformSettings { get; set; }
    }

    /// <summary>
    /// One manifest entry: a source media file and the folder its outputs go to.
    /// </summary>
    public class FileEntry
    {
        [JsonPropertyName("source_path")]
        public string SourcePath { get; set; } = "";

        [JsonPropertyName("destination_path")]
        public string DestinationPath { get; set; } = "";

        /// <summary>Index of the audio channel (ch&lt;N&gt;) whose waveform is rendered into PNGs/.</summary>
        [JsonPropertyName("render_png_channel")]
        public int RenderPngChannel { get; set; }
    }

    /// <summary>
    /// Switches for the processing steps MediaProcessor runs on every file.
    /// </summary>
    public class ComponentOptions
    {
        [JsonPropertyName("metadata")]
        public bool Metadata { get; set; } = true;

        [JsonPropertyName("audio_extraction")]
        public bool AudioExtraction { get; set; } = true;

        /// <summary>Write an .mp3 beside every extracted WAV.</summary>
        [JsonPropertyName("audio_mp3")]
        public bool AudioMp3 { get; set; }

        /// <summary>MP3 bitrate in kbps.</summary>
        [JsonPropertyName("audio_mp3_bitrate")]
        public int AudioMp3Bitrate { get; set; } = 320;

        /// <summary>False streams the decoded audio to LTC detection and the waveform cache without writing WAVs.</summary>
        [JsonPropertyName("audio_write_wav_files")]
        public bool AudioWriteWavFiles { get; set; } = true;

        [JsonPropertyName("waveform_cache")]
        public bool WaveformCache { get; set; } = true;

        [JsonPropertyName("waveform_png_low")]
        public bool WaveformPngLowRes { get; set; } = true;

        [JsonPropertyName("waveform_png_mid")]
        public bool WaveformPngMidRes { get; set; } = true;

        [JsonPropertyName("waveform_png_hi")]
        public bool WaveformPngHiRes { get; set; } = true;

        [JsonPropertyName("ltc_detection")]
        public bool LtcDetection { get; set; } = true;

        [JsonPropertyName("video_proxy")]
        public bool VideoProxy { get; set; } = true;

        /// <summary>Video proxy quality, 0 = best, 100 = fastest.</summary>
        [JsonPropertyName("video_quality")]
        public int VideoQuality { get; set; } = 50;

        /// <summary>True when at least one waveform PNG resolution is enabled.</summary>
        [JsonIgnore]
        public bool AnyPngEnabled => WaveformPngLowRes || WaveformPngMidRes || WaveformPngHiRes;
    }

    /// <summary>
    /// Waveform cache resolutions and sample processing, shared by the streaming and the
    /// WAV-based cache generation.
    /// </summary>
    public class WaveformSettings
    {
        [JsonPropertyName("resolutions")]
        public ResolutionSettings Resolutions { get; set; } = new();

        [JsonPropertyName("processing")]
        public ProcessingOptions Processing { get; set; } = new();
    }

    /// <summary>
    /// One run of consecutive LTC frames on a channel, as written to regions.json.
    /// </summary>
    public class LTCRegion
    {
        /// <summary>Frames per second, taken as the highest frame number seen plus one.</summary>
        public int FrameRate { get; set; }
        public double RegionStartSec { get; set; }
        public string RegionStartTimecode { get; set; } = "";
        public double RegionEndSec { get; set; }
        public string RegionEndTimecode { get; set; } = "";
        public int RegionFrames { get; set; }
        public int DropFrameFrames { get; set; }
        public int StripedAudioChannel { get; set; }
    }
}
