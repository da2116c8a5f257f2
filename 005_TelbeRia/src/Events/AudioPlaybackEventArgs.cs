namespace TelbeRia.Events;

public class AudioPlaybackEventArgs(AudioPlaybackEventArgs.AudioState state) : EventArgs
{
    public enum AudioState
    {
        IsPlaying,
        IsStopped
    }

    public AudioState State { get; } = state;
}
