/*
 * Describes VoIP detection for one audio device and data flow: its executables, a fake flag, and
 * cache checking.
 */
using NAudio.CoreAudioApi;
using System.Collections.Generic;

namespace ElteRen.Interfaces;

public interface IProvideVoipDeviceDetection
{
  string DeviceId { get; }
  DataFlow Flow { get; }
  IEnumerable<string> VoipExes { get; }
  bool IsFake { get; }
  bool CheckChangedAndUpdateCache();
  void Invalidate();
}
