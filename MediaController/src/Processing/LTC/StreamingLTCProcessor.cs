using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MediaController.Logging;
using MediaController.Models;
using MediaController.Processing.Audio;
using NAudio.Wave;

namespace MediaController.Processing.LTC;

/// <summary>
/// Streaming counterpart of LTCProcessor: decodes LTC from the samples AudioExtractor hands on
/// while it decodes, so no WAV files are needed. Writes the same timecode.json and regions.json,
/// under ltc-&lt;channel&gt;/ in the destination folder.
/// </summary>
public class StreamingLTCProcessor : IAudioStreamConsumer
{
    private readonly string _destinationPath;
    private readonly DebugLogger? _debugLogger;
    /// <summary>
    /// Frame and region building is LTCProcessor's, so both paths give the same results.
    /// </summary>
    private readonly LTCProcessor _ltcProcessor;
    private readonly Dictionary<int, ChannelState> _channels = new();

    public StreamingLTCProcessor(string destinationPath, DebugLogger? debugLogger = null, ProgressReporter? progressReporter = null)
    {
        _destinationPath = destinationPath;
        _debugLogger = debugLogger;
        _ltcProcessor = new LTCProcessor(debugLogger, progressReporter);
    }

    public void OnChannelStart(int channelIndex, string channelName, int sampleRate, long totalSamples)
    {
        _debugLogger?.LogStep("LTC-STREAM", $"Starting LTC detection on {channelName}", $"{sampleRate}Hz, ~{totalSamples:N0} samples");

        // As in LTCProcessor, the folder exists for every channel, with files only where LTC
        // was found.
        var outputPath = Path.Combine(_destinationPath, $"ltc-{channelName}");
        Directory.CreateDirectory(outputPath);

        _channels[channelIndex] = new ChannelState
        {
            ChannelName = channelName,
            OutputPath = outputPath,
            Format = new WaveFormat(sampleRate, 16, 1),
            Decoder = new LTCDecoder(sampleRate, fps: 30)
        };
    }

    public void OnAudioChunk(int channelIndex, short[] samples, int count, long sampleOffset)
    {
        if (!_channels.TryGetValue(channelIndex, out var state))
        {
            return;
        }

        // The samples go through LTCProcessor's 8-bit conversion, so the decoder sees what it
        // sees when reading the WAV. The caller reuses its buffer, so the valid part is copied.
        var bytes = new byte[count * sizeof(short)];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        state.Decoder.WriteSamples(_ltcProcessor.ConvertToUInt8Samples(bytes, count, state.Format), sampleOffset);

        while (state.Decoder.TryReadFrame(out var timecode, out var seconds))
        {
            _ltcProcessor.AddDecodedFrame(timecode, seconds, state.FrameBuffer, state.Frames, state.Regions,
                ref state.CurrentRegion, ref state.PrevTimecode, channelIndex);
        }
    }

    public async Task OnChannelCompleteAsync(int channelIndex)
    {
        if (!_channels.Remove(channelIndex, out var state))
        {
            return;
        }

        using (state.Decoder)
        {
            await _ltcProcessor.FinishChannelAsync(state.OutputPath, state.Frames, state.Regions, state.CurrentRegion);
        }
        _debugLogger?.LogStep("LTC-STREAM", $"LTC detection complete on {state.ChannelName}");
    }

    private class ChannelState
    {
        public string ChannelName = "";
        public string OutputPath = "";
        public WaveFormat Format = null!;
        public LTCDecoder Decoder = null!;
        public readonly InitialFrameBuffer FrameBuffer = new();
        public readonly Dictionary<double, SMPTETimecode> Frames = new();
        public readonly List<LTCRegion> Regions = new();
        public LTCRegion? CurrentRegion;
        public SMPTETimecode? PrevTimecode;
    }
}
