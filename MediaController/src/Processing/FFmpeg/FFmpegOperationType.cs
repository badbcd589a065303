namespace MediaController.Processing.FFmpeg
{
    /// <summary>
    /// Categories of FFmpeg operations for tracking and debugging.
    /// </summary>
    public enum FFmpegOperationType
    {
        /// <summary>Format context operations (file opening, stream info).</summary>
        FormatContext,
        
        /// <summary>Codec context operations (decoder opening, packet/frame management).</summary>
        CodecContext,
        
        /// <summary>Audio resampling operations.</summary>
        Resample,
        
        /// <summary>File I/O and stream operations.</summary>
        FileIO
    }
}
