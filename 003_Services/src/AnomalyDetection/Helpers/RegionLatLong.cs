namespace Services.AnomalyDetection.Helpers;

/// <summary>
/// Where an AWS region's data centres are, as a point: the region code (e.g. "eu-west-2") and
/// its latitude and longitude in degrees.
/// </summary>
public sealed record RegionLatLong(string Region, double Latitude, double Longitude);
