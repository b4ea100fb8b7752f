// Replacement for AWSSDK.WorkSpaces (not served here): the calls the code makes, and the client's paginators; each call runs on the AWS stand-in's state (WorkSpaces/StandIn.cs).
using Amazon.Runtime;
using Amazon.WorkSpaces.Model;

namespace Amazon.WorkSpaces
{
    public partial interface IAmazonWorkSpaces
    {
        /// <summary>
        /// The interface declares only the operations below, while the SDK's IAmazonWorkSpaces
        /// declares many more, so code that calls any other WorkSpaces operation will not compile
        /// against this stub.
        /// </summary>
        IWorkSpacesPaginatorFactory Paginators { get; }

        Task<CopyWorkspaceImageResponse> CopyWorkspaceImageAsync(CopyWorkspaceImageRequest request, CancellationToken cancellationToken = default);
        Task<CreateTagsResponse> CreateTagsAsync(CreateTagsRequest request, CancellationToken cancellationToken = default);
        Task<CreateUpdatedWorkspaceImageResponse> CreateUpdatedWorkspaceImageAsync(CreateUpdatedWorkspaceImageRequest request, CancellationToken cancellationToken = default);
        Task<CreateWorkspaceBundleResponse> CreateWorkspaceBundleAsync(CreateWorkspaceBundleRequest request, CancellationToken cancellationToken = default);
        Task<CreateWorkspaceImageResponse> CreateWorkspaceImageAsync(CreateWorkspaceImageRequest request, CancellationToken cancellationToken = default);
        Task<CreateWorkspacesResponse> CreateWorkspacesAsync(CreateWorkspacesRequest request, CancellationToken cancellationToken = default);
        Task<DeleteTagsResponse> DeleteTagsAsync(DeleteTagsRequest request, CancellationToken cancellationToken = default);
        Task<DescribeConnectionAliasesResponse> DescribeConnectionAliasesAsync(DescribeConnectionAliasesRequest request, CancellationToken cancellationToken = default);
        Task<DescribeTagsResponse> DescribeTagsAsync(DescribeTagsRequest request, CancellationToken cancellationToken = default);
        Task<DescribeWorkspaceBundlesResponse> DescribeWorkspaceBundlesAsync(DescribeWorkspaceBundlesRequest request, CancellationToken cancellationToken = default);
        Task<DescribeWorkspaceDirectoriesResponse> DescribeWorkspaceDirectoriesAsync(DescribeWorkspaceDirectoriesRequest request, CancellationToken cancellationToken = default);
        Task<DescribeWorkspaceImagesResponse> DescribeWorkspaceImagesAsync(DescribeWorkspaceImagesRequest request, CancellationToken cancellationToken = default);
        Task<DescribeWorkspacesResponse> DescribeWorkspacesAsync(DescribeWorkspacesRequest request, CancellationToken cancellationToken = default);
        Task<DescribeWorkspacesConnectionStatusResponse> DescribeWorkspacesConnectionStatusAsync(DescribeWorkspacesConnectionStatusRequest request, CancellationToken cancellationToken = default);
        Task<DescribeWorkspacesPoolsResponse> DescribeWorkspacesPoolsAsync(DescribeWorkspacesPoolsRequest request, CancellationToken cancellationToken = default);
        Task<DescribeWorkspacesPoolSessionsResponse> DescribeWorkspacesPoolSessionsAsync(DescribeWorkspacesPoolSessionsRequest request, CancellationToken cancellationToken = default);
        Task<MigrateWorkspaceResponse> MigrateWorkspaceAsync(MigrateWorkspaceRequest request, CancellationToken cancellationToken = default);
        Task<ModifyStreamingPropertiesResponse> ModifyStreamingPropertiesAsync(ModifyStreamingPropertiesRequest request, CancellationToken cancellationToken = default);
        Task<ModifyWorkspacePropertiesResponse> ModifyWorkspacePropertiesAsync(ModifyWorkspacePropertiesRequest request, CancellationToken cancellationToken = default);
        Task<RebootWorkspacesResponse> RebootWorkspacesAsync(RebootWorkspacesRequest request, CancellationToken cancellationToken = default);
        Task<RebuildWorkspacesResponse> RebuildWorkspacesAsync(RebuildWorkspacesRequest request, CancellationToken cancellationToken = default);
        Task<RestoreWorkspaceResponse> RestoreWorkspaceAsync(RestoreWorkspaceRequest request, CancellationToken cancellationToken = default);
        Task<StartWorkspacesResponse> StartWorkspacesAsync(StartWorkspacesRequest request, CancellationToken cancellationToken = default);
        Task<StopWorkspacesResponse> StopWorkspacesAsync(StopWorkspacesRequest request, CancellationToken cancellationToken = default);
        Task<TerminateWorkspacesResponse> TerminateWorkspacesAsync(TerminateWorkspacesRequest request, CancellationToken cancellationToken = default);
        Task<UpdateWorkspaceBundleResponse> UpdateWorkspaceBundleAsync(UpdateWorkspaceBundleRequest request, CancellationToken cancellationToken = default);
    }

    public partial class AmazonWorkSpacesClient
    {
        private IWorkSpacesPaginatorFactory _paginators;

        public IWorkSpacesPaginatorFactory Paginators => _paginators ??= new WorkSpacesPaginatorFactory(this);

        /// <summary>
        /// Every operation here hands its request to a StandIn method that reads or changes the
        /// in-memory region state passed in as r, rather than sending the request to the WorkSpaces
        /// service as the SDK client does.
        /// </summary>
        public Task<CopyWorkspaceImageResponse> CopyWorkspaceImageAsync(CopyWorkspaceImageRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.CopyWorkspaceImage(this, r, request), cancellationToken);

        public Task<CreateTagsResponse> CreateTagsAsync(CreateTagsRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.CreateTags(r, request), cancellationToken);

        public Task<CreateUpdatedWorkspaceImageResponse> CreateUpdatedWorkspaceImageAsync(CreateUpdatedWorkspaceImageRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.CreateUpdatedWorkspaceImage(this, r, request), cancellationToken);

        public Task<CreateWorkspaceBundleResponse> CreateWorkspaceBundleAsync(CreateWorkspaceBundleRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.CreateWorkspaceBundle(this, r, request), cancellationToken);

        public Task<CreateWorkspaceImageResponse> CreateWorkspaceImageAsync(CreateWorkspaceImageRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.CreateWorkspaceImage(this, r, request), cancellationToken);

        public Task<CreateWorkspacesResponse> CreateWorkspacesAsync(CreateWorkspacesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.CreateWorkspaces(this, r, request), cancellationToken);

        public Task<DeleteTagsResponse> DeleteTagsAsync(DeleteTagsRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DeleteTags(r, request), cancellationToken);

        public Task<DescribeConnectionAliasesResponse> DescribeConnectionAliasesAsync(DescribeConnectionAliasesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeConnectionAliases(r, request), cancellationToken);

        public Task<DescribeTagsResponse> DescribeTagsAsync(DescribeTagsRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeTags(r, request), cancellationToken);

        public Task<DescribeWorkspaceBundlesResponse> DescribeWorkspaceBundlesAsync(DescribeWorkspaceBundlesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeWorkspaceBundles(this, r, request), cancellationToken);

        public Task<DescribeWorkspaceDirectoriesResponse> DescribeWorkspaceDirectoriesAsync(DescribeWorkspaceDirectoriesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeWorkspaceDirectories(r, request), cancellationToken);

        public Task<DescribeWorkspaceImagesResponse> DescribeWorkspaceImagesAsync(DescribeWorkspaceImagesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeWorkspaceImages(r, request), cancellationToken);

        public Task<DescribeWorkspacesResponse> DescribeWorkspacesAsync(DescribeWorkspacesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeWorkspaces(r, request), cancellationToken);

        public Task<DescribeWorkspacesConnectionStatusResponse> DescribeWorkspacesConnectionStatusAsync(DescribeWorkspacesConnectionStatusRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeWorkspacesConnectionStatus(r, request), cancellationToken);

        public Task<DescribeWorkspacesPoolsResponse> DescribeWorkspacesPoolsAsync(DescribeWorkspacesPoolsRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeWorkspacesPools(r, request), cancellationToken);

        public Task<DescribeWorkspacesPoolSessionsResponse> DescribeWorkspacesPoolSessionsAsync(DescribeWorkspacesPoolSessionsRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.DescribeWorkspacesPoolSessions(r, request), cancellationToken);

        public Task<MigrateWorkspaceResponse> MigrateWorkspaceAsync(MigrateWorkspaceRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.MigrateWorkspace(this, r, request), cancellationToken);

        public Task<ModifyStreamingPropertiesResponse> ModifyStreamingPropertiesAsync(ModifyStreamingPropertiesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.ModifyStreamingProperties(r, request), cancellationToken);

        public Task<ModifyWorkspacePropertiesResponse> ModifyWorkspacePropertiesAsync(ModifyWorkspacePropertiesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.ModifyWorkspaceProperties(r, request), cancellationToken);

        public Task<RebootWorkspacesResponse> RebootWorkspacesAsync(RebootWorkspacesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => new RebootWorkspacesResponse { FailedRequests = StandIn.Change(r, request.RebootWorkspaceRequests?.Select(x => x.WorkspaceId), StandIn.Reboot) }, cancellationToken);

        public Task<RebuildWorkspacesResponse> RebuildWorkspacesAsync(RebuildWorkspacesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => new RebuildWorkspacesResponse { FailedRequests = StandIn.Change(r, request.RebuildWorkspaceRequests?.Select(x => x.WorkspaceId), StandIn.Rebuild) }, cancellationToken);

        public Task<RestoreWorkspaceResponse> RestoreWorkspaceAsync(RestoreWorkspaceRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.RestoreWorkspace(r, request), cancellationToken);

        public Task<StartWorkspacesResponse> StartWorkspacesAsync(StartWorkspacesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => new StartWorkspacesResponse { FailedRequests = StandIn.Change(r, request.StartWorkspaceRequests?.Select(x => x.WorkspaceId), StandIn.Start) }, cancellationToken);

        public Task<StopWorkspacesResponse> StopWorkspacesAsync(StopWorkspacesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => new StopWorkspacesResponse { FailedRequests = StandIn.Change(r, request.StopWorkspaceRequests?.Select(x => x.WorkspaceId), StandIn.Stop) }, cancellationToken);

        public Task<TerminateWorkspacesResponse> TerminateWorkspacesAsync(TerminateWorkspacesRequest request, CancellationToken cancellationToken = default) =>
            Call(r => new TerminateWorkspacesResponse { FailedRequests = StandIn.Change(r, request.TerminateWorkspaceRequests?.Select(x => x.WorkspaceId), StandIn.Terminate) }, cancellationToken);

        public Task<UpdateWorkspaceBundleResponse> UpdateWorkspaceBundleAsync(UpdateWorkspaceBundleRequest request, CancellationToken cancellationToken = default) =>
            Call(r => StandIn.UpdateWorkspaceBundle(this, r, request), cancellationToken);
    }

    /// <summary>
    /// This factory offers only the DescribeWorkspaceBundles, DescribeWorkspaceDirectories and
    /// DescribeWorkspaces paginators, while the SDK's paginator factory for WorkSpaces offers more.
    /// </summary>
    internal sealed class WorkSpacesPaginatorFactory : IWorkSpacesPaginatorFactory
    {
        private readonly IAmazonWorkSpaces _client;

        public WorkSpacesPaginatorFactory(IAmazonWorkSpaces client) => _client = client;

        public IDescribeWorkspaceBundlesPaginator DescribeWorkspaceBundles(DescribeWorkspaceBundlesRequest request) =>
            new DescribeWorkspaceBundlesPaginator(_client, request);

        public IDescribeWorkspaceDirectoriesPaginator DescribeWorkspaceDirectories(DescribeWorkspaceDirectoriesRequest request) =>
            new DescribeWorkspaceDirectoriesPaginator(_client, request);

        public IDescribeWorkspacesPaginator DescribeWorkspaces(DescribeWorkspacesRequest request) =>
            new DescribeWorkspacesPaginator(_client, request);
    }
}

namespace Amazon.WorkSpaces.Model
{
    public interface IWorkSpacesPaginatorFactory
    {
        IDescribeWorkspaceBundlesPaginator DescribeWorkspaceBundles(DescribeWorkspaceBundlesRequest request);
        IDescribeWorkspaceDirectoriesPaginator DescribeWorkspaceDirectories(DescribeWorkspaceDirectoriesRequest request);
        IDescribeWorkspacesPaginator DescribeWorkspaces(DescribeWorkspacesRequest request);
    }

    public interface IDescribeWorkspacesPaginator : IPaginator<DescribeWorkspacesResponse>
    {
        IPaginatedEnumerable<DescribeWorkspacesResponse> Responses { get; }
        IPaginatedEnumerable<Workspace> Workspaces { get; }
    }

    public interface IDescribeWorkspaceDirectoriesPaginator : IPaginator<DescribeWorkspaceDirectoriesResponse>
    {
        IPaginatedEnumerable<DescribeWorkspaceDirectoriesResponse> Responses { get; }
        IPaginatedEnumerable<WorkspaceDirectory> Directories { get; }
    }

    public interface IDescribeWorkspaceBundlesPaginator : IPaginator<DescribeWorkspaceBundlesResponse>
    {
        IPaginatedEnumerable<DescribeWorkspaceBundlesResponse> Responses { get; }
        IPaginatedEnumerable<WorkspaceBundle> Bundles { get; }
    }

    internal sealed class DescribeWorkspacesPaginator : AwsStandIn.StandInPaginator<DescribeWorkspacesResponse>, IDescribeWorkspacesPaginator
    {
        public DescribeWorkspacesPaginator(IAmazonWorkSpaces client, DescribeWorkspacesRequest request)
            : base(request.NextToken, (token, ct) => { request.NextToken = token; return client.DescribeWorkspacesAsync(request, ct); }, r => r.NextToken)
        {
            Workspaces = new PaginatedResultKeyResponse<DescribeWorkspacesResponse, Workspace>(this, r => r.Workspaces ?? new List<Workspace>());
        }

        public IPaginatedEnumerable<Workspace> Workspaces { get; }
    }

    internal sealed class DescribeWorkspaceDirectoriesPaginator : AwsStandIn.StandInPaginator<DescribeWorkspaceDirectoriesResponse>, IDescribeWorkspaceDirectoriesPaginator
    {
        public DescribeWorkspaceDirectoriesPaginator(IAmazonWorkSpaces client, DescribeWorkspaceDirectoriesRequest request)
            : base(request.NextToken, (token, ct) => { request.NextToken = token; return client.DescribeWorkspaceDirectoriesAsync(request, ct); }, r => r.NextToken)
        {
            Directories = new PaginatedResultKeyResponse<DescribeWorkspaceDirectoriesResponse, WorkspaceDirectory>(this, r => r.Directories ?? new List<WorkspaceDirectory>());
        }

        public IPaginatedEnumerable<WorkspaceDirectory> Directories { get; }
    }

    internal sealed class DescribeWorkspaceBundlesPaginator : AwsStandIn.StandInPaginator<DescribeWorkspaceBundlesResponse>, IDescribeWorkspaceBundlesPaginator
    {
        public DescribeWorkspaceBundlesPaginator(IAmazonWorkSpaces client, DescribeWorkspaceBundlesRequest request)
            : base(request.NextToken, (token, ct) => { request.NextToken = token; return client.DescribeWorkspaceBundlesAsync(request, ct); }, r => r.NextToken)
        {
            Bundles = new PaginatedResultKeyResponse<DescribeWorkspaceBundlesResponse, WorkspaceBundle>(this, r => r.Bundles ?? new List<WorkspaceBundle>());
        }

        public IPaginatedEnumerable<WorkspaceBundle> Bundles { get; }
    }
}
