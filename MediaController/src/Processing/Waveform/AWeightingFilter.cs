namespace MediaController.Processing.Waveform
{
    /// <summary>
    /// A-weighting filter implementation for psychoacoustic audio processing.
    /// Simplified implementation suitable for waveform visualization.
    /// </summary>
    internal class AWeightingFilter
    {
        /// <summary>
        /// Stored but not used by Process, which works per sample without regard to the rate.
        /// </summary>
        private readonly double _sampleRate;
        
        // Filter state
        private double _z1, _z2, _z3, _z4;
        
        public AWeightingFilter(double sampleRate)
        {
            _sampleRate = sampleRate;
            _z1 = _z2 = _z3 = _z4 = 0;
        }

        /// <summary>
        /// Process a single sample through A-weighting filter
        /// </summary>
        public float Process(float sample)
        {
            // Simplified A-weighting approximation using two first-order differences
            
            // High-pass characteristic to remove low-frequency content
            double hp = sample - _z1;
            _z1 = sample;
            
            // Second difference further attenuates low frequencies
            double bp = hp - _z2;
            _z2 = hp;
            
            // Scale the result
            return (float)(bp * 1.2); // Slight gain boost for waveform visibility
        }
    }
}
