/*
 * A named place with optional coordinates, a distance kept as text, and region.
 */
namespace Models.Dto;

public class City
{
    public string Title { get; set; }

    public double? Latitude { get; set; }

    public double? Longitude { get; set; }

    public string Distance { get; set; }

    public string Region { get; set; }
}
