using System;
using TelbeRia.Enums;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace TelbeRia.Helper;

/// <summary>
/// Adapts a float SignalGenerator to a byte stream and zeroes one channel for Left or Right.
/// </summary>
public class SignalGeneratorHelper : IWaveProvider
{
    private ChannelConfig _channelConfig;
    public WaveFormat WaveFormat => SignalGenerator.WaveFormat;
    public long Position { get; private set; }

    private SignalGenerator SignalGenerator { get; }

    public SignalGeneratorHelper(SignalGenerator signalGenerator, ChannelConfig channelConfig = ChannelConfig.Stereo)
    {
        SignalGenerator = signalGenerator;
        _channelConfig = channelConfig;
        Position = 0;
    }
    
    public int Read(byte[] buffer, int offset, int count)
    {
        //Number of bytes required.
        //NAudio uses float samples internally, so the required float[] buffer size will be 'required number of bytes' / 'size of float'.
        int sampleCount = count / 4;
        var floatBuffer = new float[sampleCount];
        var floatSampleRead = SignalGenerator.Read(floatBuffer, 0, sampleCount);
        
        //Convert the float values to byte's and insert them into the required NAudio interface byte[] buffer.
        //A float sample requires 4 bytes.
        var bufferIndex = offset;
        for (int i = 0; i < floatSampleRead; i++)
        {
            //Convert the float sample to 4 bytes, leaving silenced channels at zero.
            var sampleAsBytes = new byte[4];
            if (_channelConfig == ChannelConfig.Stereo 
                || (_channelConfig == ChannelConfig.Left && i % 2 == 0)
                || (_channelConfig == ChannelConfig.Right && i % 2 == 1))
            {
                sampleAsBytes = BitConverter.GetBytes(floatBuffer[i]);
            }
        
            buffer[bufferIndex++] = sampleAsBytes[0];
            buffer[bufferIndex++] = sampleAsBytes[1];
            buffer[bufferIndex++] = sampleAsBytes[2];
            buffer[bufferIndex++] = sampleAsBytes[3];
        }
        // Position is never advanced here; only Seek changes it.
        return floatSampleRead * 4;
    }
    
    public void Seek(long newPosition)
    {
        //There is no need for an actual seek functionality.
        Position = newPosition;
    }

    public void SetFrequency(double frequency)
    {
        SignalGenerator.Frequency = frequency;
    }

    public void SetLevel(double level)
    {
        SignalGenerator.Gain = level;
    }

    public void SetChannelConfiguration(ChannelConfig channelConfig)
    {
        _channelConfig = channelConfig;
    }
}
