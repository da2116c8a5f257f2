// Stand-in for WinRT Windows.Storage.Streams (IBuffer, DataWriter, DataReader) on a non-Windows
// build: a buffer is a byte array; the writer collects bytes and the reader reads them back.
namespace Windows.Storage.Streams;

public interface IBuffer
{
    uint Capacity { get; }
    uint Length { get; set; }
}

public sealed class Buffer : IBuffer
{
    internal byte[] Bytes;

    public Buffer(uint capacity)
    {
        Bytes = new byte[capacity];
    }

    internal Buffer(byte[] bytes)
    {
        Bytes = bytes;
        Length = (uint)bytes.Length;
    }

    public uint Capacity => (uint)Bytes.Length;
    public uint Length { get; set; }

    /// <summary>The buffer's bytes (up to Length) of any IBuffer made here.</summary>
    internal static byte[] ToArray(IBuffer buffer) => ((Buffer)buffer).Bytes.AsSpan(0, (int)buffer.Length).ToArray();
}

public sealed class DataWriter
{
    private readonly MemoryStream _stream = new();

    public void WriteBytes(byte[] value) => _stream.Write(value);

    public IBuffer DetachBuffer()
    {
        var buffer = new Buffer(_stream.ToArray());
        _stream.SetLength(0);
        return buffer;
    }
}

public sealed class DataReader
{
    private readonly byte[] _bytes;
    private int _position;

    private DataReader(byte[] bytes)
    {
        _bytes = bytes;
    }

    public static DataReader FromBuffer(IBuffer buffer) => new(Buffer.ToArray(buffer));

    public uint UnconsumedBufferLength => (uint)(_bytes.Length - _position);

    public void ReadBytes(byte[] value)
    {
        if (value.Length > UnconsumedBufferLength)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Not enough data in the buffer.");
        }

        Array.Copy(_bytes, _position, value, 0, value.Length);
        _position += value.Length;
    }
}
