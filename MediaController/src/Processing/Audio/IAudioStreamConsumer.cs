using System.Threading.Tasks;

namespace MediaController.Processing.Audio
{
    /// <summary>
    /// Interface for consuming audio chunks from the direct audio processor.
    /// </summary>
    public interface IAudioStreamConsumer
    {
        /// <summary>
        /// Called once per channel prior to streaming audio samples.
        /// </summary>
        void OnChannelStart(int channelIndex, string channelName, int sampleRate, long totalSamples);
        
        /// <summary>
        /// Called for each audio chunk with Int16 samples (raw PCM).
        /// The samples buffer may be reused by the caller after this method returns,
        /// so implementations must process/copy the data immediately.
        /// </summary>
        void OnAudioChunk(int channelIndex, short[] samples, int count, long sampleOffset);
        
        /// <summary>
        /// Called when channel processing completes.
        /// </summary>
        Task OnChannelCompleteAsync(int channelIndex);
    }
}
