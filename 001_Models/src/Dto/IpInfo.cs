namespace Models.Dto
{
    /// <summary>
    /// The answer of the licensing server's IP lookup (/api/iplookup/?ip=…): where an address is,
    /// read by name from its JSON.
    /// </summary>
    public class ipInfo
    {
        public string cityName { get; set; }
        public string regionName { get; set; }
        public string countryName { get; set; }
        public string countryCode { get; set; }
        public double latitude { get; set; }
        public double longitude { get; set; }
    }
}
