namespace Models.Dto
{
    /// <summary>
    /// One directory's latency and launch time series for the directory cards. Id is the
    /// directory's key; Label names it.
    /// </summary>
    public class DirectoryGraph
    {
        public string Id { get; set; }

        public string Label { get; set; }

        public List<GraphSeries> LatencyGraph { get; set; }

        public List<GraphSeries> LaunchTimeGraph { get; set; }
    }
}
