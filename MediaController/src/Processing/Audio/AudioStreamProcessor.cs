using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MediaController.Processing.Audio
{
    /// <summary>
    /// Manages streaming audio processing pipeline.
    /// Receives decoded samples from AudioExtractor and forwards to registered consumers.
    /// </summary>
    public class AudioStreamProcessor
    {
        /// <summary>
        /// Consumers are notified in the order they were added. The list is not synchronized, so
        /// consumers should be registered before extraction starts.
        /// </summary>
        private readonly List<IAudioStreamConsumer> _consumers = new List<IAudioStreamConsumer>();

        /// <summary>
        /// Registers a consumer to receive audio samples
        /// </summary>
        public void AddConsumer(IAudioStreamConsumer consumer)
        {
            _consumers.Add(consumer);
        }

        /// <summary>
        /// Notifies all consumers that a channel has started
        /// </summary>
        public void OnChannelStart(int channelIndex, string channelName, int sampleRate, long totalSamples)
        {
            foreach (var consumer in _consumers)
            {
                consumer.OnChannelStart(channelIndex, channelName, sampleRate, totalSamples);
            }
        }

        /// <summary>
        /// Forwards decoded audio samples to all consumers
        /// </summary>
        public void OnAudioChunk(int channelIndex, short[] samples, int count, long sampleOffset)
        {
            foreach (var consumer in _consumers)
            {
                consumer.OnAudioChunk(channelIndex, samples, count, sampleOffset);
            }
        }

        /// <summary>
        /// Notifies all consumers that a channel has completed
        /// </summary>
        public async Task OnChannelCompleteAsync(int channelIndex)
        {
            foreach (var consumer in _consumers)
            {
                await consumer.OnChannelCompleteAsync(channelIndex);
            }
        }

        /// <summary>
        /// Gets the number of registered consumers
        /// </summary>
        public int ConsumerCount => _consumers.Count;
    }
}
