/*
 * Copies a WMI object's properties into a case-insensitive dictionary. Arrays other than byte
 * arrays become List<object?>, while byte arrays and scalar values are kept as they are.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace WindowsPrinterDiagnostic;

internal static class WmiHelpers
{
    public static Dictionary<string, object?> ToDictionary(this ManagementBaseObject obj)
    {
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var data in obj.Properties)
            result[data.Name] = NormalizeWmiValue(data.Value);
        return result;
    }

    private static object? NormalizeWmiValue(object? value)
    {
        if (value is null)
            return null;

        // Byte arrays stay whole instead of splitting into one entry per byte. A string array of
        // two IDs, by contrast, becomes a two-item list.
        if (value is Array array && value is not byte[])
        {
            var list = new List<object?>();
            foreach (var item in array)
                list.Add(item);
            return list;
        }

        return value;
    }
}
