// Replacement for AWSSDK.AppStream (not served here): the calls the code makes; each runs on the AWS stand-in's fleets, stacks, images and sessions (AppStream/StandIn.cs).
using Amazon.AppStream.Model;

namespace Amazon.AppStream
{
    public partial interface IAmazonAppStream
    {
        Task<DescribeFleetsResponse> DescribeFleetsAsync(DescribeFleetsRequest request, CancellationToken cancellationToken = default);
        Task<DescribeImagesResponse> DescribeImagesAsync(DescribeImagesRequest request, CancellationToken cancellationToken = default);
        Task<DescribeSessionsResponse> DescribeSessionsAsync(DescribeSessionsRequest request, CancellationToken cancellationToken = default);
        Task<DescribeStacksResponse> DescribeStacksAsync(DescribeStacksRequest request, CancellationToken cancellationToken = default);
        Task<ExpireSessionResponse> ExpireSessionAsync(ExpireSessionRequest request, CancellationToken cancellationToken = default);
        Task<ListAssociatedStacksResponse> ListAssociatedStacksAsync(ListAssociatedStacksRequest request, CancellationToken cancellationToken = default);
        Task<StartFleetResponse> StartFleetAsync(StartFleetRequest request, CancellationToken cancellationToken = default);
        Task<StopFleetResponse> StopFleetAsync(StopFleetRequest request, CancellationToken cancellationToken = default);
        Task<UpdateFleetResponse> UpdateFleetAsync(UpdateFleetRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonAppStreamClient
    {
        /// <summary>
        /// Each method here hands its request to the matching StandIn method through Call, which
        /// supplies the region state r. No request reaches the AppStream service as it would
        /// through the SDK's client, so every error comes from StandIn's own checks.
        /// </summary>
        public Task<DescribeFleetsResponse> DescribeFleetsAsync(DescribeFleetsRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeFleets(r, request), cancellationToken);

        public Task<DescribeImagesResponse> DescribeImagesAsync(DescribeImagesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeImages(r, request), cancellationToken);

        public Task<DescribeSessionsResponse> DescribeSessionsAsync(DescribeSessionsRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeSessions(r, request), cancellationToken);

        public Task<DescribeStacksResponse> DescribeStacksAsync(DescribeStacksRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeStacks(r, request), cancellationToken);

        public Task<ExpireSessionResponse> ExpireSessionAsync(ExpireSessionRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.ExpireSession(r, request), cancellationToken);

        public Task<ListAssociatedStacksResponse> ListAssociatedStacksAsync(ListAssociatedStacksRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.ListAssociatedStacks(r, request), cancellationToken);

        public Task<StartFleetResponse> StartFleetAsync(StartFleetRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.StartFleet(r, request), cancellationToken);

        public Task<StopFleetResponse> StopFleetAsync(StopFleetRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.StopFleet(r, request), cancellationToken);

        public Task<UpdateFleetResponse> UpdateFleetAsync(UpdateFleetRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.UpdateFleet(r, request), cancellationToken);
    }
}
