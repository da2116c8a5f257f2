/*
 * Lists six audio signal processing modes, from Raw through Communications, numbered from zero in
 * declaration order.
 */
using ElraBex.Helper;

namespace TelbeRia.Enums;

 /// <summary>
 /// https://docs.microsoft.com/en-us/windows/win32/api/audioenginebaseapo/ne-audioenginebaseapo-audio_signal_processing_mode
 /// </summary>
 public enum AudioSignalProcessingMode
 {
     Raw,
     Default,
     Notification,
     Movie,
     Media,
     Communications
 }
