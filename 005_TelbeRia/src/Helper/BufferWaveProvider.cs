/*
 * Byte-level FIFO that feeds NAudio: AddSamples enqueues bytes one at a time, and Read dequeues
 * them in the same order. Read never blocks, and Clear drops everything still queued.
 */
using NAudio.Wave;
using System.Collections.Concurrent;

namespace TelbeRia.Helper;

public class BufferWaveProvider : IWaveProvider
{
    private readonly ConcurrentQueue<byte> _buffer = new ConcurrentQueue<byte>();
    public BufferWaveProvider(WaveFormat waveFormat)
    {
        WaveFormat = waveFormat;
    }
    public WaveFormat WaveFormat { get; }
    public int QueueLength => _buffer.Count;

    public void AddSamples(byte[] data, int offset, int count)
    {
        for (int i = 0; i < count; i++)
        {
            _buffer.Enqueue(data[offset + i]);
        }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        int bytesCopied = 0;
        // The loop stops once the queue is empty, so Read can return fewer than count bytes,
        // including zero.
        while (bytesCopied < count && !_buffer.IsEmpty)

        {
            if (_buffer.TryDequeue(out byte b) == true)
            {
                buffer[offset + bytesCopied++] = b;
            }
        }
        return bytesCopied;
    }

    public void Clear()
    {
        _buffer.Clear();
    }
}
