using System;

namespace Models.Attributes;

/// <summary>
/// Carries a property's CSV column header and can only be placed on properties.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class CsvHeaderAttribute : Attribute
{
    public string Header { get; }

    public CsvHeaderAttribute(string header)
    {
        Header = header;
    }
}
    
/// <summary>
/// At most one per property. When Order is unset it is zero, so unordered entries all tie.
/// </summary>
[AttributeUsage(
    AttributeTargets.Property,
    AllowMultiple = false)]
public sealed class WorkspaceExportAttribute : Attribute
{
    /// <summary>
    /// Column header in the CSV.
    /// Example: "Instance Name"
    /// </summary>
    public string Header { get; init; }

    /// <summary>
    /// Property name on Workspace.
    /// Example: nameof(Workspace.InstanceName)
    /// </summary>
    public string WorkspaceProperty { get; init; }

    /// <summary>
    /// Optional ordering
    /// </summary>
    public int Order { get; init; }
}
