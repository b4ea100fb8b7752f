namespace Models.Dto;

/// <summary>
/// Number of workspaces whose login address resolves to a place. City is null when the totals
/// are per region.
/// </summary>
public class LocationRegionTotal
{
    public string Country { get; set; }

    public string CountryCode { get; set; }

    public string Region { get; set; }

    public string City { get; set; }

    public int Count { get; set; }
}
