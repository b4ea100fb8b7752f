namespace Models.Dto
{
    /// <summary>
    /// Space in the database's data files, in MB. The cap figures are null when the effective size
    /// cap cannot be determined.
    /// </summary>
    public class DatabaseDiskspaceResponse
    {
        /// <summary>
        /// True when less than 10% of the cap is free.
        /// </summary>
        public bool HasWarning { get; set; }
        public decimal? PctFreeToCap { get; set; }
        public decimal? FreeToCapMb { get; set; }
        public decimal? EffectiveCapMb { get; set; }
        public decimal? PctFreeInFiles { get; set; }
        public decimal? FreeMb { get; set; }
        public decimal? CurrentMb { get; set; }

        public string DatabaseName { get; set; }
        public string Edition { get; set; }
        public string DatabaseVersion { get; set; }
        public bool IsExpress { get; set; }
    }
}
