/*
 * Inputs for one radial bar: a nullable percentage, an element id and a prefix.
 */
namespace WSM.ViewModels
{
    public class RadialBarViewModel
    {
        public string Prefix { get; set; }
        public decimal? Percent { get; set; }
        public string Id { get; set; }
    }
}
