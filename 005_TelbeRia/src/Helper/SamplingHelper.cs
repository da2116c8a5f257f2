using NAudio.Wave;

namespace TelbeRia.Helper;

public static class SamplingHelper
{
    /// <summary>
    /// Samples are copied in the machine's byte order, which gives little-endian 16-bit PCM on the
    /// usual x86/ARM targets.
    /// </summary>
    public static byte[] ResampleAudio(ushort[] inputSamples, int inputRate = 16000, int outputRate = 24000)
    {
        // Convert the input ushort array to a byte array
        var inputBytes = new byte[inputSamples.Length * sizeof(ushort)];
        Buffer.BlockCopy(inputSamples, 0, inputBytes, 0, inputBytes.Length);

        return ResampleAudio(inputBytes, inputRate, outputRate);
    }
    
    /// <summary>
    /// Input is taken as headerless 16-bit mono PCM. The result is a complete WAV file with its
    /// header, not raw samples, so feeding it back in would play the header as audio.
    /// </summary>
    public static byte[] ResampleAudio(byte[] inputBytes, int inputRate, int outputRate)
    {
        // Create a RawSourceWaveStream with the input audio format
        using var rawStream = new RawSourceWaveStream(new MemoryStream(inputBytes), new WaveFormat(inputRate, 16, 1));

        //resample to target sample rate
        using var resampler = new MediaFoundationResampler(rawStream, new WaveFormat(outputRate, 16, 1));
        // 60 is the highest quality MediaFoundationResampler accepts.
        resampler.ResamplerQuality = 60;

        //write samples to buffer
        using var resampledStream = new MemoryStream();
        WaveFileWriter.WriteWavFileToStream(resampledStream, resampler);
        return resampledStream.ToArray();
    }
}
