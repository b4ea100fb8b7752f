/*
 * Bundles the series and display settings for one bar graph; Height starts at 150 and ConnectNulls
 * at true, while every other setting starts at its type default.
 */
using Models.Dto;

namespace WSM.ViewModels
{
    public class BarGraphViewModel
    {
        public string Prefix { get; set; }
        public List<GraphSeries> DataPoints { get; set; }
        public string Type { get; set; }
        public int Height { get; set; } = 150;
        public string Name { get; set; }
        public string Id { get; set; }
        public bool ShowLabels { get; set; }
        public int YDecimalPlaces { get; set; }
        public int MarkerSize { get; set; }
        public bool ConnectNulls { get; set; } = true;

    }
}
