using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using MediaController.Core;

namespace MediaController.Processing.LTC
{
    /// <summary>
    /// Owns one native libltc decoder handle. Every member except Dispose throws
    /// ObjectDisposedException once disposed.
    /// </summary>
    public class LTCDecoder : IDisposable
    {
        private nint _decoder;
        private bool _disposed = false;
        private readonly int _sampleRate;

        public LTCDecoder(int sampleRate, int fps = 30)
        {
            _sampleRate = sampleRate;

            // Frame size for LTC is clock/fps * 8
            int queueSize = (sampleRate / fps) * 8;

            // Example: 48000 Hz at 30 fps gives 1600 * 8 = 12,800. The division is integer, and an
            // fps of 0 throws DivideByZeroException. libltc takes audio samples per video frame
            // (1600 here) to decode the first frame of a sequence.
            _decoder = LTCNative.ltc_decoder_create(sampleRate / fps, queueSize);
            if (_decoder == nint.Zero)
            {
                throw new InvalidOperationException("Failed to create LTC decoder");
            }
        }

        public void WriteSamples(double[] samples, long sampleOffset)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LTCDecoder));

            // The size passed is the array's element count. sampleOffset is handed on as the
            // stream position for these samples.
            LTCNative.ltc_decoder_write_double(_decoder, samples, (nuint)samples.Length, sampleOffset);
        }

        public void WriteSamples(float[] samples, long sampleOffset)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LTCDecoder));

            LTCNative.ltc_decoder_write_float(_decoder, samples, (nuint)samples.Length, sampleOffset);
        }

        public void WriteSamples(short[] samples, long sampleOffset)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LTCDecoder));

            LTCNative.ltc_decoder_write_s16(_decoder, samples, (nuint)samples.Length, sampleOffset);
        }

        public void WriteSamples(byte[] samples, long sampleOffset)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LTCDecoder));

            LTCNative.ltc_decoder_write(_decoder, samples, (nuint)samples.Length, sampleOffset);
        }

        /// <summary>
        /// Tries to read a decoded LTC frame with timecode and frame boundaries.
        /// </summary>
        /// <param name="timecode">Decoded SMPTE timecode</param>
        /// <param name="startSeconds">Start time of frame in seconds</param>
        /// <returns>True if a frame was available</returns>
        public bool TryReadFrame(out SMPTETimecode timecode, out double startSeconds)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LTCDecoder));

            // A return of 1 means a frame was dequeued. Anything else leaves both outputs at their
            // defaults.
            if (LTCNative.ltc_decoder_read(_decoder, out var frameExt) == 1)
            {
                // Convert to time using flags=0 (LTC_USE_DATE not requested)
                LTCNative.ltc_frame_to_time(out var tc, ref frameExt.Ltc, 0);

                // This is the outer SMPTETimecode. tc is the same-named marshalling struct nested
                // in LTCNative, and only its time fields are copied. DropFrame reads bit 2 of the
                // second data byte, and a null Data array yields false.
                timecode = new SMPTETimecode
                {
                    Hours = tc.Hours,
                    Mins = tc.Mins,
                    Secs = tc.Secs,
                    Frame = tc.Frame,
                    DropFrame = frameExt.Ltc.Data != null && (frameExt.Ltc.Data[1] & (1 << 2)) != 0
                };

                // OffStart counts samples, so 96,000 at 48,000 Hz gives 2.0 seconds.
                startSeconds = (double)frameExt.OffStart / _sampleRate;
                return true;
            }

            timecode = default;
            startSeconds = 0;
            return false;
        }

        /// <summary>
        /// Gets the queue length for debugging
        /// </summary>
        public int QueueLength
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(LTCDecoder));

                return LTCNative.ltc_decoder_queue_length(_decoder);
            }
        }

        /// <summary>
        /// Flushes the decoder queue
        /// </summary>
        public void FlushQueue()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LTCDecoder));

            LTCNative.ltc_decoder_queue_flush(_decoder);
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                if (_decoder != nint.Zero)
                {
                    // Zeroing the handle together with the _disposed flag keeps ltc_decoder_free
                    // from running twice.
                    LTCNative.ltc_decoder_free(_decoder);
                    _decoder = nint.Zero;
                }
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Represents a decoded SMPTE timecode
    /// </summary>
    public struct SMPTETimecode
    {
        /// <summary>Hours (0-23)</summary>
        public byte Hours;
        /// <summary>Minutes (0-59)</summary>
        public byte Mins;
        /// <summary>Seconds (0-59)</summary>
        public byte Secs;
        /// <summary>Frame number (0-29 for 30fps, 0-23 for 24fps)</summary>
        public byte Frame;
        /// <summary>True if this timestamp is from a drop-frame timecode (29.97fps)</summary>
        public bool DropFrame;

        /// <summary>
        /// Formats the timecode as "HH:MM:SS:FF"
        /// </summary>
        public override string ToString() => $"{Hours:D2}:{Mins:D2}:{Secs:D2}:{Frame:D2}";

        /// <summary>
        /// Computes the drop-frame timecode index for comparison.
        /// </summary>
        public long DropFrameIndex()
        {
            // Here frameNumber counts whole minutes, not frames. Two frame numbers are subtracted
            // for each minute, except every tenth minute.
            long frameNumber = Hours * 60L + Mins;
            // Example: 00:00:59:29 gives 1799 and 00:01:00:02 gives 1802 - 2 = 1800, so they count
            // as consecutive.
            return (frameNumber * 60L + Secs) * 30L + Frame - 2L * (frameNumber - frameNumber / 10L);
        }

        /// <summary>
        /// Checks if two timecodes are consecutive drop frame timecodes.
        /// </summary>
        public static bool IsNextDropFrame(SMPTETimecode prev, SMPTETimecode curr)
        {
            long prevIndex = prev.DropFrameIndex();
            long currIndex = curr.DropFrameIndex();
            // 2589407 is the index of 23:59:59:29, the last frame before midnight: 2,591,999 - 2 *
            // (1439 - 143).
            return currIndex == prevIndex + 1 || (prevIndex == 2589407 && currIndex == 0); // wrap to 00:00:00:00
        }
    }

    /// <summary>
    /// P/Invoke declarations for LTC library
    /// </summary>
    internal static class LTCNative
    {
        private const string LibName = "ltc";

        // Create an LTC decoder
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern nint ltc_decoder_create(int apv, int queueSize);

        // Free an LTC decoder
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ltc_decoder_free(nint decoder);

        // Write encoded samples
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ltc_decoder_write(nint decoder, byte[] buffer, nuint size, long posinfo);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ltc_decoder_write_float(nint decoder, float[] buffer, nuint size, long posinfo);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ltc_decoder_write_double(nint decoder, double[] buffer, nuint size, long posinfo);

        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ltc_decoder_write_s16(nint decoder, short[] buffer, nuint size, long posinfo);

        // Read decoded information
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ltc_decoder_read(nint decoder, out LTCFrameExt frame);

        // Process end of stream
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ltc_decoder_queue_flush(nint decoder);

        // Get parsed data queue length
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ltc_decoder_queue_length(nint decoder);

        // Convert timecode from LTC frame to SMPTE timecode
        [DllImport(LibName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ltc_frame_to_time(out SMPTETimecode timecode, ref LTCFrame frame, int flags);

        /// <summary>
        /// Registering the resolver here puts it in place before the first libltc call. .NET
        /// accepts only one resolver per assembly.
        /// </summary>
        static LTCNative()
        {
            NativeLibrary.SetDllImportResolver(Assembly.GetExecutingAssembly(), DllImportResolver);
        }

        // Resolve the native library from the managed library directory
        private static nint DllImportResolver(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
        {
            // Returning zero hands resolution back to the runtime's default search.
            if (libraryName != LibName)
            {
                return nint.Zero;
            }

            // Only the LibraryManager directory is checked, using the platform's file naming, e.g.
            // libltc.dylib on macOS.
            LibraryManager.Initialize();
            string platformName = GetPlatformLibraryName(LibName);
            string libraryPath = Path.Combine(LibraryManager.GetLibraryPath(), platformName);

            if (!File.Exists(libraryPath))
            {
                Console.WriteLine($"[LTCNative] Library not found: {libraryPath}");
                return nint.Zero;
            }

            try
            {
                nint handle = NativeLibrary.Load(libraryPath);
                Console.WriteLine($"[LTCNative] Loaded libltc from: {libraryPath}");
                return handle;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LTCNative] Failed to load {libraryPath}: {ex.Message}");
                return nint.Zero;
            }
        }

        private static string GetPlatformLibraryName(string baseName)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return $"{baseName}.dll";
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return $"lib{baseName}.dylib";
            }
            return $"lib{baseName}.so";
        }

        // LTCFrame structure - simplify by pinning Data array
        public struct LTCFrame
        {
            /// <summary>
            /// Ten bytes hold the 80 bits of one LTC frame.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] Data;
        }

        // Extended LTCFrame structure with boundaries
        public struct LTCFrameExt
        {
            /// <summary>
            /// ltc_decoder_read fills this struct, so field order and types must match the native
            /// layout. Reordering shifts every field after the change.
            /// </summary>
            public LTCFrame Ltc;           // LTC data block
            public long OffStart;           // Start of frame
            public long OffEnd;             // End of frame
            public int Reverse;             // Playback direction
            /// <summary>
            /// 80 entries, one per LTC bit.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10 * 8)]
            public float[] BiphaseTics;     // Array of timing tics
            public byte SampleMin;          // Minimum signal value
            public byte SampleMax;          // Maximum signal value
            public double Volume;           // Signal volume
        }

        // SMPTE timecode structure
        public struct SMPTETimecode
        {
            /// <summary>
            /// The layout mirrors the native timecode struct, including the date fields, even
            /// though only the time fields are read.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
            public string Timezone;
            public byte Years;
            public byte Months;
            public byte Days;
            public byte Hours;
            public byte Mins;
            public byte Secs;
            public byte Frame;
        }
    }

    /// <summary>
    /// Buffered frame info for initial LTC processing
    /// </summary>
    internal class InitialFrameBuffer
    {
        public System.Collections.Generic.List<FrameInfo> Frames { get; } = new();
        public bool Processed { get; set; }            // flag to skip after processing

        public class FrameInfo
        {
            public double Seconds { get; set; }
            public SMPTETimecode Timecode { get; set; }
        }
    }
}
