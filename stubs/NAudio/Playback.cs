// Stand-in for NAudio.Wasapi 2.2.1's AudioClient, WasapiOut and MediaFoundationResampler. A started
// AudioClient or a playing WasapiOut is an active session of this process on its endpoint in
// $STANDIN_HOME/audio/endpoints.json; WasapiOut appends the bytes it plays, in real time, to
// $STANDIN_HOME/audio/played/<sanitized endpoint id>.raw (format line in .format). The resampler hands
// its work to NAudio.Core's WDL resampler.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using NAudio.CoreAudioApi;
using NAudio.StandIn;
using NAudio.Wave.SampleProviders;
using static NAudio.StandIn.AudioState;

namespace NAudio.CoreAudioApi
{
    public enum AudioClientShareMode { Shared, Exclusive }

    [Flags]
    public enum AudioClientStreamFlags : uint
    {
        None = 0, CrossProcess = 0x10000, Loopback = 0x20000, EventCallback = 0x40000, NoPersist = 0x80000,
        RateAdjust = 0x100000, SrcDefaultQuality = 0x8000000, AutoConvertPcm = 0x80000000
    }

    public class AudioClient : IDisposable
    {
        private readonly string _deviceId;
        private bool _initialized, _started;

        internal AudioClient(string deviceId) => _deviceId = deviceId;

        public Wave.WaveFormat MixFormat
        {
            get
            {
                var e = Find(Read(), _deviceId) ?? throw NotFound(_deviceId);
                return Wave.WaveFormat.CreateIeeeFloatWaveFormat((int)Num(e, "sampleRate", 48000), (int)Num(e, "channels", 2));
            }
        }

        /// <summary>
        /// Only the endpoint's state is checked. Share mode, flags, durations, format and session
        /// GUID are ignored, so a format Windows would refuse is accepted.
        /// </summary>
        public void Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long bufferDuration,
            long periodicity, Wave.WaveFormat waveFormat, Guid audioSessionGuid)
        {
            if (_initialized) throw new COMException("AUDCLNT_E_ALREADY_INITIALIZED", unchecked((int)0x88890002));
            OwnSession.CheckActive(_deviceId);
            _initialized = true;
        }

        public void Start()
        {
            if (!_initialized) throw new COMException("AUDCLNT_E_NOT_INITIALIZED", unchecked((int)0x88890001));
            OwnSession.Set(_deviceId, true);
            _started = true;
        }

        public void Stop()
        {
            if (!_initialized) throw new COMException("AUDCLNT_E_NOT_INITIALIZED", unchecked((int)0x88890001));
            if (_started) OwnSession.Set(_deviceId, false);
            _started = false;
        }

        public void Dispose()
        {
            if (_started) Stop();
        }
    }
}

namespace NAudio.Wave
{
    public class WasapiOut : IWavePlayer
    {
        private readonly string _deviceId;
        private readonly int _latency;
        private IWaveProvider? _source;
        private Thread? _thread;
        private volatile PlaybackState _state = PlaybackState.Stopped;

        /// <summary>
        /// The share mode and useEventSync arguments are ignored by this stub.
        /// </summary>
        public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency)
        {
            _deviceId = device.ID;
            _latency = latency;
        }

        public PlaybackState PlaybackState => _state;
        /// <summary>
        /// This stub only stores the value. Played bytes are not scaled and there is no range
        /// check, unlike NAudio, which throws outside 0 to 1.
        /// </summary>
        public float Volume { get; set; } = 1;
        public WaveFormat OutputWaveFormat => _source?.WaveFormat ?? throw new InvalidOperationException("Not initialized");
        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        private string PlayedPath(string extension) => Path.Combine(Home, "audio", "played", Sanitize(_deviceId) + extension);

        public void Init(IWaveProvider waveProvider)
        {
            OwnSession.CheckActive(_deviceId);
            _source = waveProvider;
            Directory.CreateDirectory(Path.GetDirectoryName(PlayedPath(""))!);
            var f = waveProvider.WaveFormat;
            File.WriteAllText(PlayedPath(".format"), $"{f.Encoding} {f.SampleRate} {f.Channels} {f.BitsPerSample}");
        }

        public void Play()
        {
            if (_source == null) throw new InvalidOperationException("Must call Init first");
            if (_state == PlaybackState.Playing) return;
            var wasStopped = _state == PlaybackState.Stopped;
            _state = PlaybackState.Playing;
            if (!wasStopped) return;
            OwnSession.Set(_deviceId, true);
            _thread = new Thread(PlayThread) { IsBackground = true, Name = "WasapiOut stand-in" };
            _thread.Start();
        }

        private void PlayThread()
        {
            Exception? error = null;
            try
            {
                var format = _source!.WaveFormat;
                var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond * _latency / 1000 / format.BlockAlign * format.BlockAlign)];
                using var played = new FileStream(PlayedPath(".raw"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                while (_state != PlaybackState.Stopped)
                {
                    if (_state == PlaybackState.Paused) { Thread.Sleep(10); continue; }
                    var read = _source.Read(buffer, 0, buffer.Length);
                    if (read == 0) break;
                    played.Write(buffer, 0, read);
                    played.Flush();
                    Thread.Sleep(read * 1000 / format.AverageBytesPerSecond);
                }
            }
            catch (Exception e) { error = e; }
            _state = PlaybackState.Stopped;
            try { OwnSession.Set(_deviceId, false); } catch (Exception) { /* endpoint gone */ }
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void Pause()
        {
            if (_state == PlaybackState.Playing) _state = PlaybackState.Paused;
        }

        public void Stop()
        {
            _state = PlaybackState.Stopped;
            if (_thread != Thread.CurrentThread) _thread?.Join();
            _thread = null;
        }

        public void Dispose() => Stop();
    }

    /// <summary>Converts any PCM or IEEE-float source to the output format with NAudio.Core's WDL resampler.</summary>
    public class MediaFoundationResampler : IWaveProvider, IDisposable
    {
        private readonly IWaveProvider _output;
        private int _quality = 60;

        public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat)
        {
            ISampleProvider samples = sourceProvider.ToSampleProvider();
            if (samples.WaveFormat.Channels == 1 && outputFormat.Channels == 2) samples = samples.ToStereo();
            if (samples.WaveFormat.Channels == 2 && outputFormat.Channels == 1) samples = samples.ToMono();
            if (samples.WaveFormat.SampleRate != outputFormat.SampleRate) samples = new WdlResamplingSampleProvider(samples, outputFormat.SampleRate);
            _output = outputFormat.Encoding == WaveFormatEncoding.IeeeFloat ? new SampleToWaveProvider(samples)
                : outputFormat.BitsPerSample == 24 ? new SampleToWaveProvider24(samples)
                : new SampleToWaveProvider16(samples);
            WaveFormat = outputFormat;
        }

        public MediaFoundationResampler(IWaveProvider sourceProvider, int outputSampleRate)
            : this(sourceProvider, new WaveFormat(outputSampleRate, sourceProvider.WaveFormat.Channels)) { }

        public WaveFormat WaveFormat { get; }

        /// <summary>1 (linear) to 60 (best), as Media Foundation's resampler takes it.</summary>
        public int ResamplerQuality
        {
            get => _quality;
            set => _quality = value is >= 1 and <= 60 ? value : throw new ArgumentOutOfRangeException(nameof(value), "Resampler quality must be between 1 and 60");
        }

        public int Read(byte[] buffer, int offset, int count) => _output.Read(buffer, offset, count);

        public void Dispose() { }
    }
}

namespace NAudio.StandIn
{
    /// <summary>This process's own audio session on an endpoint (what a started stream creates on Windows).</summary>
    internal static class OwnSession
    {
        public static void CheckActive(string deviceId)
        {
            var e = Find(Read(), deviceId) ?? throw NotFound(deviceId);
            if (State(e) != DeviceState.Active) throw new COMException("AUDCLNT_E_DEVICE_INVALIDATED", unchecked((int)0x88890004));
        }

        public static void Set(string deviceId, bool active) => Update(root =>
        {
            var endpoint = Find(root, deviceId) ?? throw NotFound(deviceId);
            var id = $"{deviceId}|standin%b{Environment.ProcessId}";
            if (FindSession(endpoint, id) is not { } session)
            {
                if (endpoint["sessions"] is not JsonArray sessions) endpoint["sessions"] = sessions = new JsonArray();
                sessions.Add(session = new JsonObject
                {
                    ["id"] = id, ["pid"] = Environment.ProcessId, ["exe"] = Path.GetFileName(Environment.ProcessPath ?? "dotnet"),
                    ["peak"] = 0.0, ["mute"] = false, ["volume"] = 1.0
                });
            }
            session["state"] = active ? "Active" : "Inactive";
        });
    }
}
