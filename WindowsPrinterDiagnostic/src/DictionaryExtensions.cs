/*
 * Typed readers over string-keyed object dictionaries. Each returns null when the key is missing
 * or its value is null, and otherwise converts the stored value to a string or a nullable bool.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace WindowsPrinterDiagnostic;

internal static class DictionaryExtensions
{
    public static string? GetString(this Dictionary<string, object?> dict, string key)
        => dict.TryGetValue(key, out var value) && value is not null ? Convert.ToString(value) : null;

    public static bool? GetBool(this Dictionary<string, object?> dict, string key)
    {
        if (!dict.TryGetValue(key, out var value) || value is null)
            return null;
        if (value is bool b) return b;
        return bool.TryParse(Convert.ToString(value), out var parsed) ? parsed : null;
    }

    public static bool? GetBool(this Dictionary<string, object?> dict, string key, Func<string, bool> predicate)
    {
        if (!dict.TryGetValue(key, out var value) || value is null)
            return null;
        // A collection other than a string yields true as soon as one non-null item's text
        // satisfies the predicate, and false when none does or it is empty. Any other value is
        // tested as a single string.
        if (value is IEnumerable enumerable and not string)
        {
            foreach (var item in enumerable)
            {
                if (item is not null && predicate(Convert.ToString(item) ?? string.Empty))
                    return true;
            }
            return false;
        }

        return predicate(Convert.ToString(value) ?? string.Empty);
    }
}
