// Stand-in for NAudio 2.2.1's AudioFileReader (the NAudio package, which needs NAudio.WinForms, not
// served here; on Windows TelbeRia compiles this file in): reads WAV files through NAudio.Core's WaveFileReader and SampleChannel and
// gives 32-bit float samples with a Volume, as the real reader does for WAV.
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly WaveFileReader _reader;
    private readonly SampleChannel _sampleChannel;
    private readonly object _lock = new();

    public AudioFileReader(string fileName)
    {
        FileName = fileName;
        _reader = new WaveFileReader(fileName);
        _sampleChannel = new SampleChannel(_reader, false);
    }

    public string FileName { get; }

    public override WaveFormat WaveFormat => _sampleChannel.WaveFormat;

    private int SourceBytesPerSample => _reader.WaveFormat.BitsPerSample / 8 * _reader.WaveFormat.Channels;

    private int DestBytesPerSample => 4 * _sampleChannel.WaveFormat.Channels;

    public override long Length => _reader.Length / SourceBytesPerSample * DestBytesPerSample;

    public override long Position
    {
        get => _reader.Position / SourceBytesPerSample * DestBytesPerSample;
        set
        {
            lock (_lock) _reader.Position = value / DestBytesPerSample * SourceBytesPerSample;
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var samples = new float[count / 4];
        var read = Read(samples, 0, samples.Length);
        Buffer.BlockCopy(samples, 0, buffer, offset, read * 4);
        return read * 4;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        lock (_lock) return _sampleChannel.Read(buffer, offset, count);
    }

    public float Volume
    {
        get => _sampleChannel.Volume;
        set => _sampleChannel.Volume = value;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _reader.Dispose();
        base.Dispose(disposing);
    }
}
