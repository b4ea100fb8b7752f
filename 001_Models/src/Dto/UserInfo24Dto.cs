namespace Models.Dto;

/// <summary>
/// One usage sample from the last 24 hours. ComputerName carries the sample's compute type name.
/// </summary>
public class UserInfo24Dto
{
    public string UserName { get; set; }

    public string ComputerName { get; set; }

    public DateTime Timestamp { get; set; }

    public int Processor { get; set; }

    public long Memory { get; set; }
}
