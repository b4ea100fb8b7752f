using Models.Attributes;

namespace Models.Dto;

/// <summary>
/// A directory computer account that no WorkSpace uses.
/// </summary>
public class ComputerObject
{
    [CsvHeader("Name")]
    public string Name { get; set; }

    [CsvHeader("Description")]
    public string Description { get; set; }

    [CsvHeader("Distinguished Name")]
    public string DistinguishedName { get; set; }

    [CsvHeader("Directory ID")]
    public string DirectoryId { get; set; }

    [CsvHeader("Directory")]
    public string Directory { get; set; }

    [CsvHeader("Enabled")]
    public bool? Enabled { get; set; }

    [CsvHeader("Last Logon")]
    public DateTime? LastLogon { get; set; }

    /// <summary>Set only when the report asked for a ping; null otherwise.</summary>
    [CsvHeader("Ping")]
    public string PingStatus { get; set; }
}
