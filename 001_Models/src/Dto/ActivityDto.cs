using Models.Attributes;

namespace Models.Dto;

/// <summary>
/// Userful for reports from Activity Entity.
/// </summary>
public class ActivityDto
{
    /// <summary>
    /// Id is the only non-string column; every other value is preformatted text.
    /// </summary>
    [CsvHeader("ID")]
    public int Id { get; set; }

    /// <summary>
    /// Contains only the ComputeTypeName of the activity description.     
    /// </summary>
    [CsvHeader("Compute Type Name")]
    public string ComputeTypeName { get; set; }

    [CsvHeader("Username")]
    public string Username { get; set; }

    /// <summary>
    /// Contains the activity description without the ComputeTypeName.     
    /// </summary>
    [CsvHeader("Activity")]
    public string ActivityDescription { get; set; }

    /// <summary>
    /// Contains the activity time
    /// </summary>
    [CsvHeader("Activity Time")]
    public string ActivityTime { get; set; }

    [CsvHeader("Login IP Address")]
    public string LoginIpAddress { get; set; }

    [CsvHeader("Location")]
    public string Location { get; set; }
}
