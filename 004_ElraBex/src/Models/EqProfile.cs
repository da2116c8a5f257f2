using System;
using System.Collections.Generic;
using ElraBex.Enums;

namespace ElraBex.Models
{
    /// <summary>
    /// Represents a profile of equalizer settings with multiple bands for each channel.
    /// </summary>
    public class EqProfile
    {
        /// <summary>
        /// The five fixed frequencies used only when SetBands is given an empty list, so every
        /// generated set has exactly these five bands in this order.
        /// </summary>
        private static readonly List<double> DefaultFreqs = [500.0, 1000.0, 2000.0, 4000.0, 8000.0];

        /// <summary>
        /// Gets or sets the name of the equalizer profile.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets the collection of equalizer bands for each audio channel.
        /// </summary>
        public Dictionary<Channel, List<EqBand>> EqBands { get; set; } = new()
        {
            {Channel.Left, []},
            {Channel.Right, []},
        };

        /// <summary>
        /// Gets or sets a value indicating whether the profile is currently expanded in the UI.
        /// </summary>
        public bool IsExpanded { get; set; } = false;

        /// <summary>
        /// Gets or sets a value indicating whether this profile is locked and cannot be modified.
        /// </summary>
        public bool IsLocked { get; set; } = false;

        /// <summary>
        /// Stores the current use case index for the profile.
        /// </summary>
        public Dictionary<Channel, int> UseCaseIndexMap { get; set; } = new()
        {
            {Channel.Left, 0},
            {Channel.Right, 0},
        };

        /// <summary>
        /// Sets or generates equalizer bands for a specific audio channel.
        /// </summary>
        /// <param name="channel">The audio channel to set bands for.</param>
        /// <param name="eqBands">The equalizer bands to set. If empty, fake bands will be generated.</param>
        public void SetBands(Channel channel, List<EqBand> eqBands)
            => EqBands[channel] = eqBands.Count == 0 ? GenerateFakeEqBands() : eqBands;

        /// <summary>
        /// Generates a list of fake equalizer bands with random gain levels for default frequencies.
        /// </summary>
        /// <returns>A list of equalizer bands with random gain levels between 0.0 and 1.0.</returns>
        private static List<EqBand> GenerateFakeEqBands()
        {
            List<EqBand> eqBands = [];
            // A new Random is created per call, so generated levels differ from one call to the
            // next and cannot be reproduced.
            var random = new Random();

            foreach (var freq in DefaultFreqs)
            {
                // NextDouble returns at least 0.0 and below 1.0, so generated levels are never
                // negative and never reach 1.0.
                eqBands.Add(new EqBand(freq, random.NextDouble()));
            }

            return eqBands;
        }
    }
}
