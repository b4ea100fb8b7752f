/*
 * Request carrying one integer LatencySpeed, which is zero when none is sent.
 */
namespace Models.Filtering
{
    public class LatencyReportFilterRequest
    {
        public int LatencySpeed { get; set; }
    }
}
