/*
 * Compares two read-only dictionaries by content, with array values compared element by element.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElraBex.Helper;

public static class DictionaryHelper
{
    public static bool Equals<TKey, TValue>(IReadOnlyDictionary<TKey, TValue> d1, IReadOnlyDictionary<TKey, TValue> d2)
    {
        // Equal counts plus every d1 key being in d2 mean the key sets match; values go through
        // object.Equals, so two nulls count as equal.
        return d1.Count == d2.Count && d1.Keys.All(k => d2.ContainsKey(k) && Equals(d1[k], d2[k]));
    }

    public static bool Equals<TKey, TValue>(IReadOnlyDictionary<TKey, TValue[]> d1, IReadOnlyDictionary<TKey, TValue[]> d2)
    {
        return d1.Count == d2.Count && d1.Keys.All(k => d2.ContainsKey(k) && d1[k].SequenceEqual(d2[k]));
    }
}
