/*
 * Reads 16-bit PCM WAV files and turns one channel at a time into floats. Open must be called
 * first: it opens the stream and parses the header by walking the RIFF chunks until it reaches the
 * data chunk. It then rejects any file that is not PCM, not 16-bit, or has zero channels.
 * ReadSamples seeks to the data offset stored in the header and de-interleaves one channel. Above
 * 100 MB it reads in 64 MB blocks, and below that it reads the whole data chunk at once.
 * GetAllChannels repeats this for each channel, and Dispose closes the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Buffers.Binary;

namespace MediaController.Processing.Waveform
{
    /// <summary>
    /// Managed WAV file reader using .NET FileStream.
    /// Supports 16-bit PCM WAV files, reading large data chunks in buffered blocks.
    /// </summary>
    public class WAVFileReader : IDisposable
    {
        private readonly string _filePath;
        private FileStream? _fileStream;
        private WAVHeader? _header;
        /// <summary>
        /// Used only on the large-file path. For 16-bit stereo each block holds 64 MiB / 4 bytes =
        /// 16,777,216 frames.
        /// </summary>
        private const int BufferSize = 64 * 1024 * 1024; // 64 MB buffer for large files

        public WAVFileReader(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Open WAV file and parse header
        /// </summary>
        public WAVHeader Open()
        {
            if (!File.Exists(_filePath))
            {
                throw new FileNotFoundException($"WAV file not found: {_filePath}");
            }

            // FileShare.Read lets other readers open the file while this one holds it.
            _fileStream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 8192);
            // The header is printed before it is validated, so a rejected file still has its
            // format logged.
            _header = ParseHeader();

            Console.Error.WriteLine($"WAV header parsed successfully:");
            Console.Error.WriteLine($"  - Format: {(_header.AudioFormat == 1 ? "PCM" : $"Non-PCM ({_header.AudioFormat})")}");
            Console.Error.WriteLine($"  - Channels: {_header.NumChannels}");
            Console.Error.WriteLine($"  - Sample rate: {_header.SampleRate} Hz");
            Console.Error.WriteLine($"  - Bits per sample: {_header.BitsPerSample}");
            Console.Error.WriteLine($"  - Data size: {_header.DataChunkSize} bytes");

            // Validate supported format
            if (_header.AudioFormat != 1) // 1 = PCM
            {
                throw new InvalidDataException($"Unsupported audio format: {_header.AudioFormat} (only PCM is supported)");
            }

            if (_header.BitsPerSample != 16)
            {
                throw new InvalidDataException($"Unsupported bit depth: {_header.BitsPerSample} (only 16-bit is supported)");
            }

            // A channel count of zero would cause a division by zero in ReadSamples when the
            // sample count is computed.
            if (_header.NumChannels == 0)
            {
                throw new InvalidDataException("Invalid WAV file: channel count is zero");
            }

            return _header;
        }

        /// <summary>
        /// Parse WAV file header
        /// </summary>
        private WAVHeader ParseHeader()
        {
            if (_fileStream == null)
            {
                throw new InvalidOperationException("File stream not initialized");
            }

            var header = new WAVHeader();

            // Read RIFF chunk
            _fileStream.Seek(0, SeekOrigin.Begin);
            Span<byte> riffBuffer = stackalloc byte[12];
            // ReadExactly throws EndOfStreamException if the file is shorter than 12 bytes.
            _fileStream.ReadExactly(riffBuffer);

            header.RiffChunkID = System.Text.Encoding.ASCII.GetString(riffBuffer.Slice(0, 4));
            if (header.RiffChunkID != "RIFF")
            {
                throw new InvalidDataException("Invalid WAV file: missing RIFF header");
            }

            header.FileSize = BinaryPrimitives.ReadUInt32LittleEndian(riffBuffer.Slice(4, 4));
            header.Format = System.Text.Encoding.ASCII.GetString(riffBuffer.Slice(8, 4));

            if (header.Format != "WAVE")
            {
                throw new InvalidDataException("Invalid WAV file: missing WAVE format");
            }

            // Read chunks
            int position = 12;
            Span<byte> chunkBuffer = stackalloc byte[8];

            // Each chunk starts with an 8-byte header: a 4-character ID followed by a
            // little-endian uint32 size. The loop begins right after the RIFF/WAVE preamble, at
            // offset 12.
            while (position < _fileStream.Length)
            {
                _fileStream.Seek(position, SeekOrigin.Begin);
                if (_fileStream.Read(chunkBuffer) < 8)
                {
                    break;
                }

                string chunkID = System.Text.Encoding.ASCII.GetString(chunkBuffer.Slice(0, 4));
                uint chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(chunkBuffer.Slice(4, 4));

                if (chunkID == "fmt ")
                {
                    header.FmtChunkID = chunkID;
                    header.FmtChunkSize = chunkSize;

                    Span<byte> fmtBuffer = stackalloc byte[16];
                    // At most 16 bytes are read, which covers the basic PCM fields. Any extension
                    // bytes in a larger fmt chunk are skipped when the next position is computed
                    // below.
                    _fileStream.ReadExactly(fmtBuffer.Slice(0, (int)Math.Min(chunkSize, 16u)));

                    header.AudioFormat = BinaryPrimitives.ReadUInt16LittleEndian(fmtBuffer.Slice(0, 2));
                    header.NumChannels = BinaryPrimitives.ReadUInt16LittleEndian(fmtBuffer.Slice(2, 2));
                    header.SampleRate = BinaryPrimitives.ReadUInt32LittleEndian(fmtBuffer.Slice(4, 4));
                    header.ByteRate = BinaryPrimitives.ReadUInt32LittleEndian(fmtBuffer.Slice(8, 4));
                    header.BlockAlign = BinaryPrimitives.ReadUInt16LittleEndian(fmtBuffer.Slice(12, 2));
                    header.BitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(fmtBuffer.Slice(14, 2));
                }
                else if (chunkID == "data")
                {
                    header.DataChunkID = chunkID;
                    // The declared size is clamped to the bytes actually present. For example, a
                    // data chunk at position 36 that declares 1,000,000 bytes in a 400,044-byte
                    // file gets 400,044 − 44 = 400,000.
                    long remaining = Math.Max(0L, _fileStream.Length - ((long)position + 8));
                    header.DataChunkSize = (uint)Math.Min((long)chunkSize, remaining);
                    header.DataOffset = position + 8;
                    // Chunks after data are never examined, so a fmt chunk placed after the data
                    // chunk is not read.
                    break; // Found data chunk, stop parsing
                }

                long nextPosition = (long)position + 8 + chunkSize;
                // Odd-sized chunks carry a pad byte. A 5-byte chunk at 12 gives 12 + 8 + 5 = 25,
                // which rounds up to 26.
                if (chunkSize % 2 != 0) nextPosition++; // WAV chunks are word-aligned
                // position is an int, so parsing stops before an offset that would overflow it or
                // run past the end of the file.
                if (nextPosition > int.MaxValue || nextPosition > _fileStream.Length)
                {
                    break;
                }
                position = (int)nextPosition;
            }

            // Any data chunk sets DataOffset to at least 20, so zero means the loop ended without
            // finding one.
            if (header.DataOffset == 0)
            {
                throw new InvalidDataException("Invalid WAV file: missing data chunk");
            }

            return header;
        }

        /// <summary>
        /// Read specific channel from WAV file
        /// </summary>
        public float[] ReadSamples(int channelIndex)
        {
            if (_fileStream == null || _header == null)
            {
                throw new InvalidOperationException("WAV file not opened");
            }

            if (channelIndex < 0 || channelIndex >= _header.NumChannels)
            {
                throw new ArgumentOutOfRangeException(nameof(channelIndex));
            }

            int bytesPerSample = _header.BitsPerSample / 8;
            // For example, a stereo 16-bit chunk of 192,000 bytes gives 192,000 / (2 × 2) = 48,000
            // samples per channel. Integer division drops a trailing partial frame.
            int sampleCount = (int)(_header.DataChunkSize / (bytesPerSample * _header.NumChannels));
            int totalChannels = _header.NumChannels;

            float[] samples = new float[sampleCount];

            // Seek to data chunk
            _fileStream.Seek(_header.DataOffset, SeekOrigin.Begin);

            // Read samples sequentially for better performance
            // For each sample, we need to skip to the specific channel

            if (_header.DataChunkSize > 100 * 1024 * 1024) // > 100 MB
            {
                // Large file: memory-efficient reading with explicit buffer management
                int samplesRead = 0;
                byte[] readBuffer = new byte[BufferSize];

                while (samplesRead < sampleCount)
                {
                    // Each block holds whole frames only, so a frame's channels are never split
                    // across two reads.
                    int samplesInBuffer = Math.Min(sampleCount - samplesRead, BufferSize / (bytesPerSample * totalChannels));
                    int bytesToRead = samplesInBuffer * bytesPerSample * totalChannels;

                    int bytesRead = _fileStream.Read(readBuffer, 0, bytesToRead);
                    // Zero bytes means end of stream. Any entries not yet filled stay at 0.
                    if (bytesRead == 0) break;

                    var bufferSpan = readBuffer.AsSpan(0, bytesRead);

                    for (int i = 0; i < samplesInBuffer; i++)
                    {
                        // Frames are interleaved. For stereo, channel 1, frame 3: (3 × 2 + 1) × 2
                        // = byte 14 of the block.
                        int sampleOffset = (i * totalChannels + channelIndex) * bytesPerSample;
                        // This check skips any sample whose two bytes fall outside what Read
                        // returned, so those entries stay at 0.
                        if (sampleOffset + 1 < bufferSpan.Length)
                        {
                            short sample = BinaryPrimitives.ReadInt16LittleEndian(bufferSpan.Slice(sampleOffset, 2));
                            // Dividing by 32768 maps −32768..32767 onto −1.0 to just under 1.0.
                            samples[samplesRead + i] = sample / 32768.0f;
                        }
                    }

                    samplesRead += samplesInBuffer;
                }
            }
            else
            {
                // Smaller file: read all into memory with safer approach
                byte[] fullBuffer = new byte[_header.DataChunkSize];
                // The data size was clamped to the file length during parsing, so the bytes
                // requested here exist in the file.
                _fileStream.ReadExactly(fullBuffer);

                var fullSpan = (ReadOnlySpan<byte>)fullBuffer;

                for (int i = 0; i < sampleCount; i++)
                {
                    int sampleOffset = (i * totalChannels + channelIndex) * bytesPerSample;
                    if (sampleOffset + 1 < fullSpan.Length)
                    {
                        short sample = BinaryPrimitives.ReadInt16LittleEndian(fullSpan.Slice(sampleOffset, 2));
                        samples[i] = sample / 32768.0f;
                    }
                }
            }

            return samples;
        }

        /// <summary>
        /// Get all channels as a list
        /// </summary>
        public List<float[]> GetAllChannels()
        {
            if (_header == null)
            {
                throw new InvalidOperationException("WAV file not opened");
            }

            var channels = new List<float[]>();
            for (int channel = 0; channel < _header.NumChannels; channel++)
            {
                // ReadSamples seeks back to DataOffset on each call, so a 6-channel file is read
                // six times.
                channels.Add(ReadSamples(channel));
            }

            return channels;
        }

        /// <summary>
        /// Get channel name based on total channels
        /// </summary>
        public static string GetChannelName(int index, int totalChannels)
        {
            // Names are given only for 1, 2, 6 and 8 channels. For stereo, any index other than 0
            // is "Right". Every other layout uses 1-based numbering, so 5 channels with index 2
            // gives "Channel 3".
            return totalChannels switch
            {
                1 => "Mono",
                2 => index == 0 ? "Left" : "Right",
                6 => index switch
                {
                    0 => "Front Left",
                    1 => "Front Right",
                    2 => "Center",
                    3 => "LFE",
                    4 => "Surround Left",
                    5 => "Surround Right",
                    _ => $"Channel {index + 1}"
                },
                8 => index switch
                {
                    0 => "Front Left",
                    1 => "Front Right",
                    2 => "Center",
                    3 => "LFE",
                    4 => "Back Left",
                    5 => "Back Right",
                    6 => "Side Left",
                    7 => "Side Right",
                    _ => $"Channel {index + 1}"
                },
                _ => $"Channel {index + 1}"
            };
        }

        public void Dispose()
        {
            _fileStream?.Dispose();
            // After Dispose, ReadSamples throws InvalidOperationException because the stream is
            // null. Calling Dispose again does nothing.
            _fileStream = null;
        }
    }
}
