/*
 * Per-device base for voip detection. It keeps the device id and flow, and caches the last seen
 * voip executables so that each poll can report whether anything changed.
 */
using ElteRen.Interfaces;
using TelbeRia.Interfaces;
using NAudio.CoreAudioApi;
using System.Collections.Generic;
using System.Linq;

namespace ElteRen.Models
{
    public abstract class VoipDetectionDeviceModelBase : IProvideVoipDeviceDetection
    {
        public abstract IEnumerable<string> VoipExes { get; }

        private IEnumerable<string> CachedVoipExes { get; set; } = [];
        public string DeviceId { get; }
        public DataFlow Flow { get; }
        public abstract bool IsFake { get; }
        protected VoipDetectionDeviceModelBase(IDevice device)
        {
            DeviceId = device.Id;
            Flow = device.Flow;
        }

        /// <summary>
        /// The first call compares against an empty cache, so it returns true if any voip exe is
        /// present. A different order of the same names also counts as a change.
        /// </summary>
        public bool CheckChangedAndUpdateCache()
        {
            var currentVoipExes = VoipExes.ToList();
            var exesChanged = !currentVoipExes.SequenceEqual(CachedVoipExes);
            CachedVoipExes = currentVoipExes;

            // Called before the || so it runs on every poll, even when the exe list already
            // changed.
            var sessionsChanged = DidSessionStatesChange();

            return exesChanged || sessionsChanged;
        }

        protected abstract bool DidSessionStatesChange();

        public abstract void Invalidate();
    }
}
