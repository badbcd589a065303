namespace MediaController.Models
{
    /// <summary>
    /// Resolution presets for thumbnails and video proxies.
    /// </summary>
    public enum Resolution
    {
        /// <summary>High resolution</summary>
        HiRes,
        
        /// <summary>Medium resolution</summary>
        MidRes,
        
        /// <summary>Low resolution</summary>
        LowRes
    }
    
    /// <summary>
    /// Resolution presets for waveform images and JSON peaks data.
    /// </summary>
    public enum WaveformResolution
    {
        /// <summary>Low resolution</summary>
        LowRes,
        /// <summary>Medium resolution</summary>
        MidRes,
        /// <summary>High resolution</summary>
        HiRes
    }
    
    /// <summary>
    /// Processing mode for video proxy generation.
    /// </summary>
    public enum ProcessingMode
    {
        /// <summary>Process both thumbnails and video proxies</summary>
        Full,
        
        /// <summary>Process without video proxies</summary>
        NoVideoProxy,
        
        /// <summary>Process video proxies only</summary>
        VideoProxyOnly
    }
}
