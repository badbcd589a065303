namespace MediaController.Processing.Waveform
{
    /// <summary>
    /// The 256-byte header of a .wfcache file (version 2). CacheManager.WriteHeader writes the
    /// properties in declaration order, little-endian: 232 bytes of fields, then zero padding up
    /// to HiResOffset.
    /// </summary>
    public record struct WaveformCacheHeader
    {
        /// <summary>
        /// "WFCH": the first four bytes of every cache file.
        /// </summary>
        public static ReadOnlySpan<byte> MagicBytesExpected => "WFCH"u8;

        public byte[] MagicBytes { get; set; }                // bytes 0..3
        public uint Version { get; set; }                     // 4..7
        public uint ChannelIndex { get; set; }                // 8..11
        public float SampleRate { get; set; }                 // 12..15
        public ulong TotalSamples { get; set; }               // 16..23
        public ulong FileSizeBytes { get; set; }              // 24..31
        public byte WasNormalized { get; set; }               // 32
        public byte DcOffsetRemoved { get; set; }             // 33
        public byte AWeighted { get; set; }                   // 34
        public byte LogScale { get; set; }                    // 35
        public float NormalizationGain { get; set; }          // 36..39
        public float PercentileValue { get; set; }            // 40..43
        public float OutlierPercentile { get; set; }          // 44..47
        public float TargetPeak { get; set; }                 // 48..51
        public float HiResMillisPerPixel { get; set; }        // 52..55
        public uint HiResCount { get; set; }                  // 56..59
        public ulong HiResOffset { get; set; }                // 60..67
        public float MidResMillisPerPixel { get; set; }       // 68..71
        public uint MidResCount { get; set; }                 // 72..75
        public ulong MidResOffset { get; set; }               // 76..83
        public float LowResMillisPerPixel { get; set; }       // 84..87
        public uint LowResCount { get; set; }                 // 88..91
        public ulong LowResOffset { get; set; }               // 92..99
        public uint Crc32 { get; set; }                       // 100..103
        public byte[] Reserved { get; set; }                  // 104..231, 128 bytes

        /// <summary>
        /// A version 2 header with the processing fields set; the resolution counts, offsets and
        /// checksum are left 0 for the caller to fill in once the data lengths are known.
        /// </summary>
        public static WaveformCacheHeader Create(
            uint channelIndex,
            float sampleRate,
            ulong totalSamples,
            ulong fileSizeBytes,
            bool wasNormalized,
            bool dcOffsetRemoved,
            bool aWeighted,
            bool logScale,
            float normalizationGain,
            float percentileValue,
            float outlierPercentile,
            float targetPeak)
        {
            return new WaveformCacheHeader
            {
                MagicBytes = MagicBytesExpected.ToArray(),
                Version = 2,
                ChannelIndex = channelIndex,
                SampleRate = sampleRate,
                TotalSamples = totalSamples,
                FileSizeBytes = fileSizeBytes,
                WasNormalized = (byte)(wasNormalized ? 1 : 0),
                DcOffsetRemoved = (byte)(dcOffsetRemoved ? 1 : 0),
                AWeighted = (byte)(aWeighted ? 1 : 0),
                LogScale = (byte)(logScale ? 1 : 0),
                NormalizationGain = normalizationGain,
                PercentileValue = percentileValue,
                OutlierPercentile = outlierPercentile,
                TargetPeak = targetPeak,
                Reserved = new byte[128]
            };
        }
    }
}
