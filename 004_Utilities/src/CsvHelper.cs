/*
 * Turns a sequence of objects into an in-memory UTF-8 CSV stream that is positioned at its start,
 * and every cell goes through EscapeForCsv. The generic overload takes its columns from properties
 * that carry a CSV header or display attribute. It also adds one column for each key found in any
 * Dictionary<string, string> property. The WorkspaceItem overload reads the boolean switches of a
 * user column configuration, maps each one that is on to a WorkspaceItem property through its
 * export attribute, and sorts those columns. It can then add one column for each tag name. Both
 * overloads build the whole text in a StringBuilder before writing it to the stream.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text;
using Models;
using Models.Attributes;
using Models.Dto;


namespace Utilities;

public static class CsvHelper
{
    /// <summary>
    /// Enumerates items several times (Any, then the key scan, then the rows), so a lazy sequence
    /// runs again each time. Null or empty input throws ArgumentException.
    /// </summary>
    public static MemoryStream ConvertToCsvStream<T>(IEnumerable<T> items)
    {
        if (items == null || !items.Any())
            throw new ArgumentException("The collection is empty.");

        var csv = new StringBuilder();

        // Get properties with a CsvHeaderAttribute or a DisplayAttribute
        var properties = typeof(T).GetProperties()
            .Where(p => (p.GetCustomAttribute<CsvHeaderAttribute>() != null 
            || p.GetCustomAttribute<DisplayAttribute>() != null)
            && !typeof(System.Collections.IDictionary).IsAssignableFrom(p.PropertyType)) // ignore Dictionary<,> properties; their entries are added as separate CSV columns below
            .ToList();

        // Get all Dictionary<string,string> properties
        var dictionaryProps = typeof(T).GetProperties()
            .Where(p => p.PropertyType == typeof(Dictionary<string, string>))
            .ToList();

        // Collect all unique keys from all dictionary properties
        var dictKeys = new HashSet<string>();
        // Dictionary properties are picked by exact type and need no attribute. A key seen on any
        // item becomes a column, and items without that key get an empty cell.
        foreach (var item in items)
        {
            foreach (var dictProp in dictionaryProps)
            {
                var dict = dictProp.GetValue(item) as Dictionary<string, string>;
                if (dict != null)
                {
                    foreach (var key in dict.Keys)
                        dictKeys.Add(key);
                }
            }
        }

        // Build header
        var header = properties.Select(p => p.GetCustomAttribute<CsvHeaderAttribute>()?.Header ?? p.GetCustomAttribute<DisplayAttribute>()?.Name ?? p.Name).ToList();
        // A property's header comes from CsvHeader, then the Display name, then the property name.
        // Dictionary keys follow, taken from the same unchanged set that the row loop walks, so
        // each value lands under its own key.
        header.AddRange(dictKeys);
        csv.AppendLine(string.Join(",", header.Select(EscapeForCsv)));


        // Add rows
        foreach (var item in items)
        {
            var values = new List<string>();

            // Add normal properties
            values.AddRange(properties.Select(p =>
            {
                var value = p.GetValue(item)?.ToString() ?? string.Empty;
                return EscapeForCsv(value);
            }));

            // Collect all key-value pairs from dictionary properties
            var allDict = new Dictionary<string, string>();
            // When two dictionary properties hold the same key, the one read later overwrites the
            // earlier value.
            foreach (var dictProp in dictionaryProps)
            {
                var dict = dictProp.GetValue(item) as Dictionary<string, string>;
                if (dict != null)
                {
                    foreach (var kv in dict)
                        allDict[kv.Key] = kv.Value;
                }
            }

            // Add dictionary values in the same order as header keys
            foreach (var key in dictKeys)
            {
                // A key missing from this item leaves val null, which is written as an empty cell.
                allDict.TryGetValue(key, out var val);
                values.Add(EscapeForCsv(val ?? string.Empty));
            }

            csv.AppendLine(string.Join(",", values));
        }

        // Convert to MemoryStream
        var memoryStream = new MemoryStream();
        // Encoding.UTF8 writes a byte-order mark first. leaveOpen true keeps the MemoryStream
        // usable after the writer is disposed.
        using (var writer = new StreamWriter(memoryStream, Encoding.UTF8, 1024, true))
        {
            writer.Write(csv.ToString());
            writer.Flush();
        }

        memoryStream.Position = 0; // Reset stream position
        return memoryStream;
    }

    /// <summary>
    /// Checks both arguments, then copies items into a list once so the tag scan and the row loop
    /// see the same items. Throws InvalidOperationException when there are no selected columns and
    /// no tag names.
    /// </summary>
    public static MemoryStream ConvertToCsvStream(
        IEnumerable<WorkspaceItem> items,
        UserWorkspaceColumnConfiguration configuration)
    {
        if (items == null)
            throw new ArgumentNullException(nameof(items));

        if (configuration == null)
            throw new ArgumentNullException(nameof(configuration));

        var itemList = items.ToList();

        if (itemList.Count == 0)
            throw new ArgumentException("The collection is empty.", nameof(items));

        var workspaceColumns = GetSelectedWorkspaceColumns(configuration);
        var dynamicTagNames = GetDynamicTagNames(itemList, configuration.DynamicTags);

        if (workspaceColumns.Count == 0 && dynamicTagNames.Count == 0)
            throw new InvalidOperationException("No workspace columns are selected for export.");

        var csv = new StringBuilder();

        var header = workspaceColumns
            .Select(column => column.Header)
            .Concat(dynamicTagNames)
            .Select(EscapeForCsv);

        csv.AppendLine(string.Join(",", header));

        foreach (var item in itemList)
        {
            var values = new List<string>();

            // Cells follow the header order: the sorted workspace columns first, then the tag
            // columns.
            foreach (var column in workspaceColumns)
            {
                var value = column.Property.GetValue(item)?.ToString() ?? string.Empty;
                values.Add(EscapeForCsv(value));
            }

            foreach (var tagName in dynamicTagNames)
            {
                var tagValue = GetTagValue(item.Tags, tagName);
                values.Add(EscapeForCsv(tagValue));
            }

            csv.AppendLine(string.Join(",", values));
        }

        return ConvertStringToMemoryStream(csv.ToString());
    }

    /// <summary>
    /// Builds a case-insensitive lookup of WorkspaceItem's public properties. It keeps each public
    /// bool property of the configuration that has WorkspaceExportAttribute and is set to true. The
    /// attribute's WorkspaceProperty, or else the switch's own name, must match a WorkspaceItem
    /// property, or InvalidOperationException is thrown. Columns sort by Order, and ties sort by
    /// header.
    /// </summary>
    private static IReadOnlyList<WorkspaceExportColumn> GetSelectedWorkspaceColumns(
        UserWorkspaceColumnConfiguration configuration)
    {
        var workspaceProperties = typeof(WorkspaceItem)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .ToDictionary(
                property => property.Name,
                property => property,
                StringComparer.OrdinalIgnoreCase);

        var selectedColumns = new List<WorkspaceExportColumn>();

        foreach (var configurationProperty in typeof(UserWorkspaceColumnConfiguration)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (configurationProperty.PropertyType != typeof(bool))
                continue;

            var exportAttribute = configurationProperty
                .GetCustomAttribute<WorkspaceExportAttribute>();

            if (exportAttribute == null)
                continue;

            var isSelected = configurationProperty.GetValue(configuration) is bool selected
                && selected;

            if (!isSelected)
                continue;

            var workspaceProperty = exportAttribute.WorkspaceProperty
                ?? configurationProperty.Name;

            if (!workspaceProperties.TryGetValue(workspaceProperty, out var resolvedProperty))
            {
                throw new InvalidOperationException(
                    $"The property '{workspaceProperty}' configured by " +
                    $"'{configurationProperty.Name}' was not found on " +
                    $"'{nameof(WorkspaceItem)}'.");
            }

            selectedColumns.Add(
                new WorkspaceExportColumn
                {
                    Header = string.IsNullOrWhiteSpace(exportAttribute.Header)
                        ? SplitPascalCase(resolvedProperty.Name)
                        : exportAttribute.Header,
                    Order = exportAttribute.Order,
                    Property = resolvedProperty
                });
        }

        return selectedColumns
            .OrderBy(column => column.Order)
            .ThenBy(column => column.Header)
            .ToList();
    }

    /// <summary>
    /// Returns nothing when DynamicTags is off. Otherwise it gathers non-blank tag keys from all
    /// items and merges keys that differ only in case, keeping the first spelling met. For example,
    /// "env" on one item and "Env" on a later one give a single "env" column.
    /// </summary>
    private static IReadOnlyList<string> GetDynamicTagNames(
        IEnumerable<WorkspaceItem> items,
        bool includeDynamicTags)
    {
        if (!includeDynamicTags)
            return Array.Empty<string>();

        return items
            .Where(item => item.Tags != null)
            .SelectMany(item => item.Tags!.Keys)
            .Where(key => !string.IsNullOrWhiteSpace(key))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(key => key)
            .ToList();
    }

    private static string GetTagValue(
        IDictionary<string, string>? tags,
        string tagName)
    {
        if (tags == null || tags.Count == 0)
            return string.Empty;

        // The exact lookup uses the dictionary's own comparer. If it misses, a case-insensitive
        // scan finds the key in another spelling, for example column "env" reading key "Env". With
        // no match, FirstOrDefault returns a default pair, and its null Value becomes empty.
        if (tags.TryGetValue(tagName, out var value))
            return value ?? string.Empty;

        return tags
            .FirstOrDefault(tag => string.Equals(tag.Key, tagName, StringComparison.OrdinalIgnoreCase))
            .Value ?? string.Empty;
    }

    /// <summary>
    /// Puts a space before each uppercase letter that follows a non-uppercase one. "CreatedBy"
    /// becomes "Created By" and "Item2Name" becomes "Item2 Name", while a run of capitals stays
    /// together, so "HTMLParser" is unchanged.
    /// </summary>
    private static string SplitPascalCase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return value;

        var builder = new StringBuilder();

        for (var index = 0; index < value.Length; index++)
        {
            var current = value[index];

            if (index > 0
                && char.IsUpper(current)
                && !char.IsUpper(value[index - 1]))
            {
                builder.Append(' ');
            }

            builder.Append(current);
        }

        return builder.ToString();
    }
    
    // This helper method converts a string to a MemoryStream, with UTF-8 encoding and emoji support
    private static MemoryStream ConvertStringToMemoryStream(string csvContent)
    {
        var memoryStream = new MemoryStream();
        // The encoder writes a byte-order mark before the text. leaveOpen keeps the stream alive
        // after the writer is disposed.
        using (var writer = new StreamWriter(memoryStream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true), bufferSize: 1024, leaveOpen: true))
        {
            writer.Write(csvContent);
            writer.Flush(); 
        }

        memoryStream.Position = 0; // Reset stream position
        return memoryStream;
    }

    // This helper method escapes a string for CSV format, quoting values with commas, quotes or line breaks
    private static string EscapeForCsv(string value)
    {
        // Example: He said "hi", ok becomes "He said ""hi"", ok" with outer quotes. Other values
        // pass through unchanged. Each caller here passes a non-null string.
        if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
        {
            value = value.Replace("\"", "\"\""); // Escape double quotes
            return $"\"{value}\""; // Wrap in double quotes
        }
        return value;
    }

    /// <summary>
    /// Pairs a resolved WorkspaceItem property with its header text and the sort order from its
    /// attribute.
    /// </summary>
    private sealed class WorkspaceExportColumn
    {
        public required string Header { get; init; }
        public required int Order { get; init; }
        public required PropertyInfo Property { get; init; }
    }
}
