namespace Models.Dto;

/// <summary>
/// A workspace's login address with its cached location. Region is the location's region and
/// AwsRegion the workspace's own region; City, Username and AwsRegion are filled only for a
/// single-country listing.
/// </summary>
public class IpLocationCacheDto
{
    public string IpAddress { get; set; }

    public string Country { get; set; }

    public string Region { get; set; }

    public string City { get; set; }

    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public string Username { get; set; }

    public string AwsRegion { get; set; }
}
