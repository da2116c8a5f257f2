/*
 * Carries one published change to event subscribers: a required data string plus an optional new
 * use case and optional serialized contortion and VoIP app bytes. All four are set once in the
 * constructor and are read-only after that.
 */
using ElteRen.Models.UseCaseModels;
using ElraBex.Events;
using ElraBex.Models;
using NAudio.CoreAudioApi.Interfaces;
using Windows.Devices.Sensors;
using Windows.Media.Devices;
using ElteRen.Interfaces;

namespace ElteRen.Events;

public class PublishedChangedEventArgs : EventArgs
{
  public string Data { get; }
  public UseCase? NewUseCase { get; }
  public byte[]? SerializedContortion { get; }
  public byte[]? SerializedVoipApps { get; }

  public PublishedChangedEventArgs(string data, UseCase? newUseCase = null, byte[]? serializedContortion = null, byte[]? serializedVoipApps = null)
  {
    Data = data;
    NewUseCase = newUseCase;
    SerializedContortion = serializedContortion;
    SerializedVoipApps = serializedVoipApps;
  }
}
