/*
 * Plays either a WAV file or a generated sine tone on one device. InitializeSineGeneration or
 * InitializeFromWavFile only chooses the source and stores its settings; Play then builds a new
 * provider and player each time. The Level, Frequency and ChannelConfiguration setters pass the
 * new value to a live reader or generator when one exists, and always store it for the next Play.
 * For WAV files a background task loops the file or reports the stop, and it locks on Device
 * together with Stop.
 */
using TelbeRia.Enums;
using TelbeRia.Events;
using TelbeRia.Interfaces;
using NAudio.Wave;

namespace TelbeRia.Helper;

public sealed class AudioPlaybackHelper
{
    public AudioPlaybackHelper(ICLMMDevice device)
    {
        Device = device;
    }

    private enum AudioSource
    {
        WavFile,
        SineGeneration,
    }

    private IWavePlayer? _player;
    private AudioSource? _audioSource;
    private SignalGeneratorHelper? _signalGeneratorHelper;
    private AudioFileReader? _audioFileReader;
    private ChannelConfig _channelConfiguration;
    private double _frequency;
    /// <summary>
    /// Level starts at 1, which is 0 dBFS, until an initialize call or the setter changes it.
    /// </summary>
    private double _level = 1;
    private string? _wavFilePath;
    private bool _shouldLoop;
    public event EventHandler<AudioPlaybackEventArgs>? OnAudioPlaybackChanged;

    public bool IsPlaying => _player?.PlaybackState == PlaybackState.Playing;
    public ICLMMDevice Device { get; }

    public ChannelConfig ChannelConfiguration
    {
        get => _channelConfiguration;
        set
        {
            _signalGeneratorHelper?.SetChannelConfiguration(value);
            _channelConfiguration = value;
        }
    }

    public double Frequency
    {
        get => _frequency;
        set
        {
            _signalGeneratorHelper?.SetFrequency(value);
            _frequency = value;
        }
    }

    public double Level
    {
        get => _level;
        set
        {
            // Setting Level before either initialize call throws. With a WAV source and no reader
            // yet, the value is only stored, and CreateWaveProvider applies it when Play runs.
            switch (_audioSource)
            {
                case AudioSource.SineGeneration:
                    _signalGeneratorHelper?.SetLevel(value);
                    break;
                case AudioSource.WavFile:
                    if (_audioFileReader != null) { _audioFileReader.Volume = (float)value; }
                    break;
                default:
                    throw new InvalidOperationException("Unknown audio source");
            }
            _level = value;
        }
    }

    public double LevelDbFs
    {
        // For example, a Level of 0.5 reads as about -6.02 dBFS, and setting -20 dBFS stores
        // 10^(-1) = 0.1. A Level of 0 reads as negative infinity.
        get => 20 * Math.Log10(Level);
        set => Level = Math.Pow(10, (value / 20));
    }

    public void InitializeSineGeneration(double frequency, double level, ChannelConfig channelConfig)
    {
        // Nothing is built here; the generator is created only when Play runs.
        _audioSource = AudioSource.SineGeneration;
        _channelConfiguration = channelConfig;
        _frequency = frequency;
        _level = level;
    }

    public void InitializeFromWavFile(string filePath, bool shouldLoop = false)
    {
        // The file is not opened here, so a bad path fails only when Play runs.
        _audioSource = AudioSource.WavFile;
        _wavFilePath = filePath;
        _shouldLoop = shouldLoop;
    }

    public void Play()
    {
        // Each Play stops the earlier player and builds a new provider and player, so the file
        // reader or generator starts fresh.
        Stop();
        var waveProvider = CreateWaveProvider();
        _player = Device.CreateWavePlayer();
        _player.Init(waveProvider);
        _player.Play();
        // The playing event fires for both sources. Only the WAV polling task raises the stopped
        // event, so a sine tone stopped by Stop raises no event.
        OnAudioPlaybackChanged?.Invoke(this, new AudioPlaybackEventArgs(AudioPlaybackEventArgs.AudioState.IsPlaying));
        if (_audioSource == AudioSource.WavFile)
        {
            // Polls every 100 ms: when playback has stopped and looping is off, or Stop has dropped
            // this player, it raises the stopped event; with looping on it rewinds and restarts. Once
            // a later Play has replaced this player, it ends and leaves the event to that Play.
            var player = _player;
            Task.Run(() =>
            {
                while (true)
                {
                    // Locking on Device keeps each check and restart in one step with respect to
                    // Stop. Without it, the task could restart a player that Stop is disposing.
                    lock (Device)
                    {
                        if (_player != player && _player != null)
                        {
                            return;
                        }

                        if (_player == null || _player.PlaybackState != PlaybackState.Playing && !_shouldLoop)
                        {
                                break;
                        }
                                

                        // This point is reached only while looping is on. The reader is rewound to
                        // position 0 and the same player is restarted.
                        if (_player?.PlaybackState != PlaybackState.Playing)
                        {
                            if (_audioFileReader != null)
                            {
                                _audioFileReader.Position = 0;    
                            }
                            
                            _player?.Play();
                        }
                    }
                    Task.Delay(100).Wait();
                }
                // Raised on the thread-pool thread that runs this task, not on the caller's
                // thread.
                OnAudioPlaybackChanged?.Invoke(this, new AudioPlaybackEventArgs(AudioPlaybackEventArgs.AudioState.IsStopped));
            });
        }
    }

    public void Stop()
    {
        lock (Device)
        {
            // Dropping the player makes the polling task exit rather than restart the disposed
            // player; the loop flag stays for the next Play.
            _player?.Stop();
            _player?.Dispose();
            _player = null;
            _audioFileReader?.Dispose();
        }
    }

    private IWaveProvider CreateWaveProvider()
    {
        switch (_audioSource)
        {
            case AudioSource.WavFile:
                // Volume is taken from Level, so a level set before Play applies from the first
                // sample.
                _audioFileReader = new AudioFileReader(_wavFilePath) { Volume = (float)Level };
                return _audioFileReader;
            case AudioSource.SineGeneration:
                // Sample rate and channel count are fixed at 48000 Hz stereo. The channel
                // configuration is passed to SignalGeneratorHelper, which keeps it so later setter
                // calls can change it.
                var signalGenerator = new NAudio.Wave.SampleProviders.SignalGenerator(48000, 2)
                {
                    Gain = Level,
                    Frequency = Frequency,
                    Type = NAudio.Wave.SampleProviders.SignalGeneratorType.Sin
                };
                _signalGeneratorHelper = new SignalGeneratorHelper(signalGenerator, ChannelConfiguration);
                return _signalGeneratorHelper;
            default:
                // A null source means neither initialize method was called. Any other unmatched
                // value is reported as unsupported.
                if (_audioSource == null)
                { throw new InvalidOperationException("AudioPlaybackHelper is not initialized"); }
                throw new NotSupportedException("Type not supported: " + _audioSource);
        }
    }
}
