/*
 * Numeric helpers: tolerance comparison of doubles, min and max over an array prefix, random draws
 * that avoid a given value, and packing of 16-bit samples into 24-bit words and back.
 */
using System;
using System.Linq;

namespace ElraBex.Helper;

public static class MathHelper
{
    private static readonly Random Rand = new Random();

    public static bool AreEquivalent(this double valueA, double valueB, int digitsOfPrecision)
    {
        // Two digits give 0.01, so 1.004 and 1.012, 0.008 apart, are equivalent, while values
        // exactly 0.01 apart are not.
        double precision = 1.0 / Math.Pow(10, digitsOfPrecision);
        return Math.Abs(valueA - valueB) < precision;
    }

    /// <summary>
    /// Scans the first numberElements items; a negative or too large count means the whole array,
    /// and a count of 0 or 1 still returns array[0] as both. For [5, 2, 9, 1] with 3 the result is
    /// (2, 9).
    /// </summary>
    public static (T min, T max) GetMinMax<T>(T[] array, int numberElements = -1) where T : IComparable
    {
        if (array.Length == 0)
        {
            throw new InvalidOperationException("Array cannot be empty");
        }

        var elementsToCheck = numberElements;
        if (numberElements < 0 || array.Length < numberElements)
        {
            elementsToCheck = array.Length;
        }

        var min = array[0];
        var max = array[0];

        for (int i = 1; i < elementsToCheck; i++)
        {
            if (array[i].CompareTo(min) < 0)
            {
                min = array[i];
            }

            if (array[i].CompareTo(max) > 0)
            {
                max = array[i];
            }
        }

        return (min, max);
    }

    /// <summary>
    /// Draws uniformly from [min, max) until the result differs from comparison by at least
    /// 10^-digitsOfPrecision; the range must contain such values, or the loop doesn't end.
    /// </summary>
    public static double GenerateUniqueRandomNumber(double comparison, double min = 0, double max = 1,
        int digitsOfPrecision = 2)
    {
        var range = max - min;
        double randomValue;
        do
        {
            randomValue = Rand.NextDouble() * range + min;
        } while (AreEquivalent(comparison, randomValue, digitsOfPrecision));

        return randomValue;
    }

    /// <summary>
    /// Packs each group of three samples into two words of 24 bits: the first holds sample0 in bits
    /// 0-15 and sample1's low byte in bits 16-23, the second holds sample1's high byte in bits 0-7
    /// and sample2 in bits 8-23. Missing trailing samples count as zero, and a group with only one
    /// sample yields one word, so 4 samples give ceil(8/3) = 3 words.
    /// </summary>
    public static uint[] SamplesToDspWords(ushort[] samples)
    {
        var dspWords = new uint[(int)Math.Ceiling(samples.Length * 2 / 3.0)];

        var currentIndex = 0;
        for (var i = 0; i < samples.Length; i += 3)
        {
            // Ensure we don't exceed the array bounds  
            var hasNext = i + 1 < samples.Length;
            ushort sample0 = samples[i];
            ushort sample1 = hasNext ? samples[i + 1] : (ushort)0;
            ushort sample2 = (i + 2) < samples.Length ? samples[i + 2] : (ushort)0;

            dspWords[currentIndex++] = (uint)(sample0 | ((sample1 & 0xFF) << 16));

            if (hasNext)
            {
                dspWords[currentIndex++] = (uint)(((uint)sample1 >> 8) | (sample2 << 8));
            }
        }

        return dspWords;
    }

    /// <summary>
    /// Reverses SamplesToDspWords: each pair of words gives three samples, and a lone final word
    /// gives one sample from its low 16 bits, so 3 words yield floor(4.5) = 4 samples.
    /// </summary>
    public static ushort[] DspWordsToSamples(uint[] dspWords)
    {
        var samples = new ushort[(int)Math.Floor((dspWords.Length * 3 / 2.0))];

        var currentIndex = 0;

        for (var i = 0; i < dspWords.Length; i += 2)
        {
            uint word0 = dspWords[i];

            // Extract sample0 from the first 16 bits [15:0]
            if (i + 1 >= dspWords.Length)
            {
                samples[currentIndex++] = (ushort)(word0 & 0xFFFF);
                break;
            }

            uint word1 = dspWords[i + 1];

            // Extract sample0 from the first 16 bits [15:0]
            samples[currentIndex++] = (ushort)(word0 & 0xFFFF);

            samples[currentIndex++] = (ushort)(((word0 >> 16) & 0xFF) | ((word1 & 0xFF) << 8));

            samples[currentIndex++] = (ushort)((word1 >> 8) & 0xFFFF);
        }


        return samples;
    }
}
