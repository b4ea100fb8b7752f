/*
 * Wraps the WorkSpaces client to list every workspace in a directory, reading all pages through
 * the SDK paginator into one list.
 */
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Services.AmazonWsm.Strategies;

namespace Services.AmazonWsm.Facades
{
  public class AmazonWorkspacesFacade
  {
    private readonly IAmazonWorkSpaces _client;
    private readonly AmazonRetryStrategy _retryStrategy;

    public AmazonWorkspacesFacade(IAmazonWorkSpaces client, AmazonRetryStrategy retryStrategy)
    {
      _client = client;
      _retryStrategy = retryStrategy;
    }

    public async Task<List<Workspace>> GetAllWorkspacesAsync(string directoryId)
    {
      DescribeWorkspacesRequest request = new DescribeWorkspacesRequest { DirectoryId = directoryId };
      IDescribeWorkspacesPaginator paginator = _client.Paginators.DescribeWorkspaces(request);
      List<Workspace> results = new List<Workspace>();

      // A null Workspaces enumerable yields an empty list rather than an exception.
      if (paginator.Workspaces == null)
      {
        return results;
      }

      // Each page is requested lazily as the loop advances, so service errors surface inside this
      // loop.
      await foreach (Workspace item in paginator.Workspaces)
      {
        results.Add(item);
      }

      return results;
    }
  }
}
