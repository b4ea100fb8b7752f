// Replacement for AWSSDK.CloudWatch (not served here): the calls the code makes; each runs on the AWS stand-in's metric data (CloudWatch/StandIn.cs).
using Amazon.CloudWatch.Model;

namespace Amazon.CloudWatch
{
    public partial interface IAmazonCloudWatch
    {
        Task<GetMetricDataResponse> GetMetricDataAsync(GetMetricDataRequest request, CancellationToken cancellationToken = default);
        Task<GetMetricStatisticsResponse> GetMetricStatisticsAsync(GetMetricStatisticsRequest request, CancellationToken cancellationToken = default);
        Task<GetMetricWidgetImageResponse> GetMetricWidgetImageAsync(GetMetricWidgetImageRequest request, CancellationToken cancellationToken = default);
        Task<ListMetricsResponse> ListMetricsAsync(ListMetricsRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonCloudWatchClient
    {
        public Task<GetMetricDataResponse> GetMetricDataAsync(GetMetricDataRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.GetMetricData(r, request), cancellationToken);

        public Task<GetMetricStatisticsResponse> GetMetricStatisticsAsync(GetMetricStatisticsRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.GetMetricStatistics(r, request), cancellationToken);

        public Task<GetMetricWidgetImageResponse> GetMetricWidgetImageAsync(GetMetricWidgetImageRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.GetMetricWidgetImage(r, request), cancellationToken);

        public Task<ListMetricsResponse> ListMetricsAsync(ListMetricsRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.ListMetrics(r, request), cancellationToken);
    }
}
