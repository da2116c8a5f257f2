namespace ElraBex.Models
{
    /// <summary>
    /// Represents a single equalizer band with frequency and level
    /// </summary>
    /// <param name="frequency">Center frequency of the band in Hz</param>
    /// <param name="level">Gain level in dB</param>
    public class EqBand(double frequency, double level)
    {
        /// <summary>
        /// Gets or sets the center frequency of the equalizer band in Hertz (Hz).
        /// </summary>
        public double Frequency { get; set; } = frequency;
        
        /// <summary>
        /// Gets or sets the gain level in dB for both ears
        /// </summary>
        public double Level { get; set; } = level;
    }
}
