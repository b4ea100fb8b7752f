/*
 * Request body carrying one free-text Search term for cost optimiser data.
 */
namespace Models.Filtering
{
    public class CostOptimiserDataFilterRequest
    {
        public string Search { get; set; }
    }
}
