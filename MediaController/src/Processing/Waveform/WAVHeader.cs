namespace MediaController.Processing.Waveform
{
    /// <summary>
    /// Fields of a RIFF/WAVE header as WAVFileReader parses them: the RIFF preamble, the first
    /// 16 bytes of the fmt chunk and where the data chunk lies.
    /// </summary>
    public class WAVHeader
    {
        public string RiffChunkID { get; set; } = "";
        public uint FileSize { get; set; }
        public string Format { get; set; } = "";

        public string FmtChunkID { get; set; } = "";
        public uint FmtChunkSize { get; set; }
        public ushort AudioFormat { get; set; }
        public ushort NumChannels { get; set; }
        public uint SampleRate { get; set; }
        public uint ByteRate { get; set; }
        public ushort BlockAlign { get; set; }
        public ushort BitsPerSample { get; set; }

        public string DataChunkID { get; set; } = "";
        /// <summary>
        /// Size of the data chunk, cut to the bytes actually present in the file.
        /// </summary>
        public uint DataChunkSize { get; set; }
        /// <summary>
        /// File offset of the first sample byte; 0 until a data chunk is found.
        /// </summary>
        public int DataOffset { get; set; }
    }
}
