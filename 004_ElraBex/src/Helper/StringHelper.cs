using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraBex.Helper;

/// <summary>
/// Comma-separated lists as they come from feature toggles and INI files. A null or empty text
/// gives an empty list; entries are trimmed and empty entries dropped.
/// </summary>
public static class StringHelper
{
    private const char LIST_SEPARATOR = ',';

    public static string Join(IEnumerable<string> values, string separator)
    {
        return string.Join(separator, values);
    }

    private static string[] SplitList(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? []
            : value.Split(LIST_SEPARATOR, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Returns null when any entry is not an integer, so callers can fall back to a default.
    /// </summary>
    public static List<int>? ToIntList(string? value)
    {
        var list = new List<int>();
        foreach (var item in SplitList(value))
        {
            if (!int.TryParse(item, out var number))
            {
                return null;
            }

            list.Add(number);
        }

        return list;
    }

    /// <summary>
    /// Names (case-insensitive) or numbers of T; entries naming no member are skipped.
    /// </summary>
    public static List<T> ToEnumList<T>(string? value) where T : struct, Enum
    {
        return SplitList(value)
            .Select(item => Enum.TryParse(item, true, out T parsed) ? (T?)parsed : null)
            .Where(parsed => parsed.HasValue)
            .Select(parsed => parsed!.Value)
            .ToList();
    }

    public static List<string> ToLowerStringList(string? value)
    {
        return SplitList(value).Select(item => item.ToLowerInvariant()).ToList();
    }
}
