/*
 * A region name paired with its distance in kilometres.
 */
namespace Models.Dto
{
    public sealed class RegionDistanceResult
    {
        public string RegionName { get; set; } = default!;
        public double DistanceKm { get; set; }

        /// <summary>
        /// Always shows two decimals, so 7.5 prints as "7.50 km"; the decimal separator follows the
        /// current culture.
        /// </summary>
        public override string ToString()
            => $"{RegionName}: {DistanceKm:0.00} km";
    }
}
