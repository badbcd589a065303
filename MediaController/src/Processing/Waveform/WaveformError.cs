namespace MediaController.Processing.Waveform
{
    /// <summary>
    /// Raised when a waveform cache file cannot be used (wrong magic, version or layout).
    /// </summary>
    public class WaveformError : Exception
    {
        public WaveformError(string message) : base(message)
        {
        }
    }
}
