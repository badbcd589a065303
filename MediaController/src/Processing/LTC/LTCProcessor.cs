/*
 * Decodes SMPTE LTC timecode from the per-channel mono WAV files in a destination folder. For each
 * channel it writes the decoded frames and the runs of consecutive timecode ("regions") as JSON.
 * ProcessChannelsAsync lists the channel files and starts ProcessSingleChannelAsync for each one.
 * That method reads the audio in chunks, converts it to unsigned 8-bit samples, feeds an
 * LTCDecoder and hands every decoded frame to AddDecodedFrame. The frames dictionary, region list,
 * open region and previous timecode belong to one channel and are threaded through by ref until
 * FinishChannelAsync closes the last region and writes the files.
 */
using System.Text;
using System.Threading.Tasks;
using MediaController.Logging;
using MediaController.Models;
using NAudio.Wave;

namespace MediaController.Processing.LTC;

public class LTCProcessor
{
    /// <summary>
    /// Both collaborators are optional, and every use goes through a null-conditional call, so a
    /// null logger or reporter just skips logging or progress.
    /// </summary>
    private readonly DebugLogger? _debugLogger;
    private readonly ProgressReporter? _progressReporter;

    public LTCProcessor(DebugLogger? debugLogger = null, ProgressReporter? progressReporter = null)
    {
        _debugLogger = debugLogger;
        _progressReporter = progressReporter;
    }

    public async Task ProcessChannelsAsync(string sourcePath, string destinationPath)
    {
        using var _ = _debugLogger?.BeginScope($"LTCProcessor: {Path.GetFileName(sourcePath)}");
        
        _debugLogger?.LogStep("LTC", "Starting LTC detection on audio channels");

        // The digit check rejects names such as "chx.wav" that match the wildcard. Sorting is by
        // full path, so "ch10.wav" comes before "ch2.wav", and the list position, not the number
        // in the name, becomes the channel index.
        var channelFiles = Directory.GetFiles(destinationPath, "ch*.wav")
            .Where(f => Path.GetFileName(f).StartsWith("ch") && 
                       char.IsDigit(Path.GetFileName(f)[2]))
            .OrderBy(f => f)
            .ToList();

        if (channelFiles.Count == 0)
        {
            _debugLogger?.LogStep("LTC", "No channel files found - skipping LTC detection");
            return;
        }

        _debugLogger?.LogStep("LTC", $"Found {channelFiles.Count} channel(s) to process");

        // Each task's index ends up in StripedAudioChannel. The chunk-reading loop has no await,
        // so each channel decodes on the calling thread before the next task is created, until the
        // channel reaches an awaited file write.
        var tasks = channelFiles.Select(async (channelPath, index) =>
        {
            await ProcessSingleChannelAsync(sourcePath, channelPath, destinationPath, index);
        });

        await Task.WhenAll(tasks);
        _debugLogger?.LogStep("LTC", "LTC detection complete for all channels");
    }

    private async Task ProcessSingleChannelAsync(
        string sourcePath, 
        string channelWavPath, 
        string destinationPath, 
        int channelIndex)
    {
        var channelName = Path.GetFileNameWithoutExtension(channelWavPath);
        
        using var _ = _debugLogger?.BeginScope($"LTC-{channelName}");
        
        _progressReporter?.ReportOperation(sourcePath, $"Detecting LTC on {channelName}", -1);
        
        _debugLogger?.LogStep("LTC", $"Processing channel: {channelName}");

        // For channel "ch1" this gives "ltc-ch1". The folder is created before the format check,
        // so it exists even when the channel is skipped or fails.
        var ltcOutputPath = Path.Combine(destinationPath, $"ltc-{channelName}");
        Directory.CreateDirectory(ltcOutputPath);

        try
        {
            using var reader = new WaveFileReader(channelWavPath);
            var format = reader.WaveFormat;

            if (format.Channels != 1)
            {
                _debugLogger?.LogStep("LTC", $"Skipping {channelName} - not mono");
                return;
            }

            _debugLogger?.LogStep("LTC", $"WAV format: {format.SampleRate}Hz, {format.BitsPerSample}-bit");

            // The decoder is told 30 fps up front. The frame rate actually recorded per region is
            // learned from the frame numbers seen, in AddDecodedFrame.
            using var decoder = new LTCDecoder(format.SampleRate, fps: 30);
            
            // Frames are keyed by their time in seconds; a second frame at the same time replaces
            // the first.
            var frames = new Dictionary<double, SMPTETimecode>();
            var regions = new List<LTCRegion>();
            LTCRegion? currentRegion = null;
            SMPTETimecode? prevTimecode = null;

            var frameBuffer = new InitialFrameBuffer();

            // Each read covers one 30th of a second. At 48000 Hz, 16-bit mono, that is 1600
            // samples times a BlockAlign of 2, or 3200 bytes.
            var buffer = new byte[format.SampleRate / 30 * format.BlockAlign];
            long sampleOffset = 0;

            while (true)
            {
                int bytesRead = reader.Read(buffer, 0, buffer.Length);
                if (bytesRead == 0) break;

                // Bytes past the last whole block are dropped from this count.
                int samplesRead = bytesRead / format.BlockAlign;
                
                var audioBuffer = ConvertToUInt8Samples(buffer, samplesRead, format);

                // sampleOffset counts every sample written before this chunk, so it grows across
                // reads rather than restarting at each chunk.
                decoder.WriteSamples(audioBuffer, sampleOffset);

                // One chunk can complete zero, one or several frames, so the decoder is drained
                // before the next read.
                while (decoder.TryReadFrame(out var timecode, out var seconds))
                {
                    AddDecodedFrame(timecode, seconds, frameBuffer, frames, regions, ref currentRegion, ref prevTimecode, channelIndex);
                }

                sampleOffset += samplesRead;
            }

            await FinishChannelAsync(ltcOutputPath, frames, regions, currentRegion);
            
            _progressReporter?.ReportOperation(sourcePath, $"LTC detection complete on {channelName}", -1);
        }
        catch (Exception ex)
        {
            // Any failure, including an unsupported bit depth from the conversion, ends this
            // channel only. No JSON is written and the other channels carry on.
            _debugLogger?.LogException("LTC", ex);
            _debugLogger?.LogStep("LTC", $"Failed to process {channelName} - may not contain LTC");
        }
    }

    /// <summary>
    /// Adds one decoded frame to the channel's frames and regions. Shared by the WAV pass here and
    /// StreamingLTCProcessor, which feed frames in decode order.
    /// </summary>
    internal void AddDecodedFrame(
        SMPTETimecode timecode,
        double seconds,
        InitialFrameBuffer frameBuffer,
        Dictionary<double, SMPTETimecode> frames,
        List<LTCRegion> regions,
        ref LTCRegion? currentRegion,
        ref SMPTETimecode? prevTimecode,
        int channelIndex)
    {
        // The first three decoded frames are held back so their timestamps can be
        // checked together before they seed the regions; after that every frame
        // goes through the branch below.
        if (!frameBuffer.Processed && frameBuffer.Frames.Count < 3)
        {
            frameBuffer.Frames.Add(new InitialFrameBuffer.FrameInfo 
            { 
                Seconds = seconds, 
                Timecode = timecode 
            });

            if (frameBuffer.Frames.Count == 3)
            {
                ProcessInitialFrames(frameBuffer, frames, regions, ref currentRegion, ref prevTimecode, channelIndex);
                frameBuffer.Processed = true;
            }
        }
        else
        {
            // From the fourth frame on, each frame is stored directly and either extends the open
            // region or starts a new one.
            frames[seconds] = timecode;

            if (currentRegion == null)
            {
                // The frame rate starts as the frame number plus one and only grows. A region
                // starting at frame 12 begins at 13, and reaches 30 once frame 29 has been seen.
                currentRegion = new LTCRegion
                {
                    FrameRate = timecode.Frame + 1,
                    RegionStartSec = seconds,
                    RegionStartTimecode = timecode.ToString(),
                    RegionEndSec = seconds,
                    RegionEndTimecode = timecode.ToString(),
                    RegionFrames = 1,
                    DropFrameFrames = timecode.DropFrame ? 1 : 0,
                    StripedAudioChannel = channelIndex
                };
            }
            else if (prevTimecode.HasValue && IsConsecutive(prevTimecode.Value, timecode, currentRegion.FrameRate))
            {
                currentRegion.RegionEndSec = seconds;
                currentRegion.RegionEndTimecode = timecode.ToString();
                currentRegion.RegionFrames++;
                if (timecode.DropFrame)
                    currentRegion.DropFrameFrames++;
                
                // Raising the rate here is what lets the wrap in IsConsecutive work. When frame 29
                // arrives the rate becomes 30, so the next frame 0 is checked against a maximum
                // frame of 29.
                if (timecode.Frame >= currentRegion.FrameRate)
                    currentRegion.FrameRate = timecode.Frame + 1;
            }
            else
            {
                // A frame that does not follow the previous one closes the open region and starts
                // a new one with this frame.
                regions.Add(currentRegion);
                currentRegion = new LTCRegion
                {
                    FrameRate = timecode.Frame + 1,
                    RegionStartSec = seconds,
                    RegionStartTimecode = timecode.ToString(),
                    RegionEndSec = seconds,
                    RegionEndTimecode = timecode.ToString(),
                    RegionFrames = 1,
                    DropFrameFrames = timecode.DropFrame ? 1 : 0,
                    StripedAudioChannel = channelIndex
                };
            }

            // The previous timecode is kept even across a break, so the next frame is compared
            // with the one that started the new region.
            prevTimecode = timecode;
        }
    }

    /// <summary>
    /// Closes the channel's last region and writes timecode.json and regions.json into ltcOutputPath.
    /// </summary>
    internal async Task FinishChannelAsync(
        string ltcOutputPath,
        Dictionary<double, SMPTETimecode> frames,
        List<LTCRegion> regions,
        LTCRegion? currentRegion)
    {
        // The open region is not yet in the list and would be lost from regions.json without this
        // step.
        if (currentRegion != null)
        {
            regions.Add(currentRegion);
        }

        _debugLogger?.LogStep("LTC", $"Found {frames.Count} LTC frames in {regions.Count} region(s)");

        // A channel with no decoded frames gets no JSON files, only its empty output folder.
        if (frames.Count > 0)
        {
            await WriteTimecodeJsonAsync(Path.Combine(ltcOutputPath, "timecode.json"), frames);
            await WriteRegionsJsonAsync(Path.Combine(ltcOutputPath, "regions.json"), regions);
        }
    }

    internal byte[] ConvertToUInt8Samples(byte[] buffer, int sampleCount, WaveFormat format)
    {
        var samples = new byte[sampleCount];

        for (int i = 0; i < sampleCount; i++)
        {
            // The files are mono here, so one block holds exactly one sample.
            int byteOffset = i * format.BlockAlign;

            double normalizedSample;
            
            switch (format.BitsPerSample)
            {
                case 16:
                    short sample16 = BitConverter.ToInt16(buffer, byteOffset);
                    // Dividing by the size of the negative range maps -32768 to exactly -1.0.
                    normalizedSample = sample16 / 32768.0;
                    break;
                    
                case 24:
                    // The three little-endian bytes are assembled into the low 24 bits of an int.
                    int sample24 = buffer[byteOffset] | 
                                   (buffer[byteOffset + 1] << 8) | 
                                   (buffer[byteOffset + 2] << 16);
                    // The sign bit of the 24-bit value is copied into the top byte. Bytes 00 00 80
                    // become -8388608, which normalises to -1.0.
                    if ((sample24 & 0x800000) != 0)
                        sample24 |= unchecked((int)0xFF000000);
                    normalizedSample = sample24 / 8388608.0;
                    break;
                    
                case 32:
                    // A 32-bit float WAV holds samples already in -1.0..1.0.
                    if (format.Encoding == WaveFormatEncoding.IeeeFloat)
                    {
                        normalizedSample = BitConverter.ToSingle(buffer, byteOffset);
                        break;
                    }
                    // Integer 32-bit PCM is scaled by 2^31 the same way as the other integer
                    // depths.
                    int sample32 = BitConverter.ToInt32(buffer, byteOffset);
                    normalizedSample = sample32 / 2147483648.0;
                    break;
                    
                default:
                    throw new NotSupportedException($"Bit depth {format.BitsPerSample} not supported");
            }

            // This maps -1.0..1.0 onto 0..255: -1.0 gives 0, 0.0 gives 127.5 and 1.0 gives 255.
            // The cast below truncates, so silence becomes 127.
            double converted = (normalizedSample + 1.0) * 127.5;

            // Float samples can lie outside -1.0..1.0, and these clamps keep the result within a
            // byte.
            if (converted < 0) converted = 0;
            if (converted > 255) converted = 255;

            samples[i] = (byte)converted;
        }

        return samples;
    }

    private void ProcessInitialFrames(
        InitialFrameBuffer frameBuffer, 
        Dictionary<double, SMPTETimecode> frames,
        List<LTCRegion> regions,
        ref LTCRegion? currentRegion,
        ref SMPTETimecode? prevTimecode,
        int channelIndex)
    {
        // AddDecodedFrame only calls this once three frames are held, so the guard does not
        // trigger from there.
        if (frameBuffer.Frames.Count != 3)
            return;

        // The gap between the second and third frames is taken as the frame spacing.
        var deltaTime = frameBuffer.Frames[2].Seconds - frameBuffer.Frames[1].Seconds;

        // A first timestamp below one millisecond is replaced by stepping back one spacing from
        // the second frame. For frames at 0.000, 0.100 and 0.133, the spacing is 0.033 and the
        // first frame moves to 0.067.
        if (frameBuffer.Frames[0].Seconds < 0.001)
        {
            frameBuffer.Frames[0].Seconds = frameBuffer.Frames[1].Seconds - deltaTime;
            _debugLogger?.LogStep("LTC", $"Corrected first frame timestamp: {frameBuffer.Frames[0].Seconds:F3}s");
        }

        foreach (var frame in frameBuffer.Frames)
        {
            // The frame is stored under its possibly corrected time, so the correction also shows
            // up in timecode.json.
            frames[frame.Seconds] = frame.Timecode;

            // A break among the first three frames ends the region, as in AddDecodedFrame, and
            // the frame starts a new one below.
            if (currentRegion != null && !(prevTimecode.HasValue && IsConsecutive(prevTimecode.Value, frame.Timecode, currentRegion.FrameRate)))
            {
                regions.Add(currentRegion);
                currentRegion = null;
            }

            // The first buffered frame always lands here, because no region exists before the
            // first buffered frame is handled.
            if (currentRegion == null)
            {
                currentRegion = new LTCRegion
                {
                    FrameRate = frame.Timecode.Frame + 1,
                    RegionStartSec = frame.Seconds,
                    RegionStartTimecode = frame.Timecode.ToString(),
                    RegionEndSec = frame.Seconds,
                    RegionEndTimecode = frame.Timecode.ToString(),
                    RegionFrames = 1,
                    DropFrameFrames = frame.Timecode.DropFrame ? 1 : 0,
                    StripedAudioChannel = channelIndex
                };
            }
            else if (prevTimecode.HasValue && IsConsecutive(prevTimecode.Value, frame.Timecode, currentRegion.FrameRate))
            {
                currentRegion.RegionEndSec = frame.Seconds;
                currentRegion.RegionEndTimecode = frame.Timecode.ToString();
                currentRegion.RegionFrames++;
                if (frame.Timecode.DropFrame)
                    currentRegion.DropFrameFrames++;
                
                if (frame.Timecode.Frame >= currentRegion.FrameRate)
                    currentRegion.FrameRate = frame.Timecode.Frame + 1;
            }

            // The corrected buffer leaves prevTimecode at the third frame, ready for the normal
            // path in AddDecodedFrame.
            prevTimecode = frame.Timecode;
        }
    }

    private bool IsConsecutive(SMPTETimecode prev, SMPTETimecode curr, int frameRate)
    {
        // Drop-frame continuity is delegated only when both frames carry the flag and the learned
        // rate is at least 29. Otherwise plain counting below applies.
        if (prev.DropFrame && curr.DropFrame && frameRate >= 29)
        {
            return SMPTETimecode.IsNextDropFrame(prev, curr);
        }

        // At a rate of 30, 00:00:59:29 followed by 00:01:00:00 passes through the second and
        // minute checks. 23:59:59:29 wraps to hour 0 through the modulo.
        int maxFrame = frameRate - 1;

        if (prev.Frame == maxFrame && curr.Frame == 0)
        {
            if (prev.Secs == 59 && curr.Secs == 0)
            {
                if (prev.Mins == 59 && curr.Mins == 0)
                {
                    return ((prev.Hours + 1) % 24) == curr.Hours;
                }
                else
                {
                    return curr.Mins == prev.Mins + 1;
                }
            }
            else
            {
                return curr.Secs == prev.Secs + 1;
            }
        }
        else
        {
            // Inside a second, the next frame must be exactly one higher, with the seconds,
            // minutes and hours unchanged.
            return curr.Frame == prev.Frame + 1 &&
                   curr.Secs == prev.Secs &&
                   curr.Mins == prev.Mins &&
                   curr.Hours == prev.Hours;
        }
    }

    private async Task WriteTimecodeJsonAsync(string path, Dictionary<double, SMPTETimecode> frames)
    {
        // The JSON is built by hand as one object: each key is a time in seconds with three
        // decimals, and each value is the timecode's text.
        var sb = new StringBuilder();
        sb.AppendLine("{");
        
        var first = true;
        // Entries are written in ascending time order, whatever order the dictionary holds them
        // in.
        foreach (var kvp in frames.OrderBy(x => x.Key))
        {
            if (!first) sb.AppendLine(",");
            sb.Append($"  \"{kvp.Key:F3}\": \"{kvp.Value}\"");
            first = false;
        }
        
        sb.AppendLine();
        sb.AppendLine("}");

        await File.WriteAllTextAsync(path, sb.ToString());
    }

    private async Task WriteRegionsJsonAsync(string path, List<LTCRegion> regions)
    {
        // The regions are wrapped in an object under "ltc_regions", and the snake_case policy
        // lowers and underscores each region property name the same way.
        var wrapper = new { ltc_regions = regions };
        var options = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower
        };
    
        var json = System.Text.Json.JsonSerializer.Serialize(wrapper, options);
        await File.WriteAllTextAsync(path, json);
    }
}
