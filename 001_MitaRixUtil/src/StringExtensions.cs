/*
 * Adds a substring test with a chosen comparison, where a null source gives false.
 */
using System;

namespace MitaRix.Util
{
    public static class StringExtensions
    {
        public static bool Contains(this string source, string target, StringComparison comparisonType)
        {
            return source?.IndexOf(target, comparisonType) >= 0;
        }
    }
}
