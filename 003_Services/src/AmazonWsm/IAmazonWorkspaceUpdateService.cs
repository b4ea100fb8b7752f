#region Using Directives

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models;
using Models.Context;

#endregion

namespace Services.AmazonWsm;

/// <summary>
///     Functionality to update the database with information from various levels in the stack for Amazon Workspaces
/// </summary>
public interface IAmazonWorkspaceUpdateService
{
    Task BatchFullUpdateWorkSpaces(DescribeWorkspaceDirectoriesResponse directories,
        IAmazonWorkSpaces client, string account);

    /// <summary>
    /// Three connection-status batch variants: two keyed by username and one keyed by account.
    /// </summary>
    Task BatchUpdateConnectionStatus(string username);
    Task BatchUpdateConnectionStatusForUsername(string username);
    Task BatchUpdateConnectionStatusForAccount(string account);

    Task BatchUpdateWorkSpaces(string username);

    Task BatchUpdateWorkSpacesForUsername(string username);

    /// <summary>
    /// Keyed by account only, and reports a bool.
    /// </summary>
    Task<bool> CheckPasswords(string account);

    Task<bool> FullUpdateWorkSpaces(string username);

    Task<List<ServiceQuotaMetric>> GetWorkspaceLimits();

    Task ProcessTemporaryWorkspaces();

    Task UpdateAppStreamPricing();

    /// <summary>
    /// Two UpdateAwsBundles overloads: this one is for one account with a caller-supplied client,
    /// and the other takes only a cancellation token.
    /// </summary>
    Task UpdateAwsBundles(IAmazonWorkSpaces client, string accountid,
        CancellationToken cancellationToken);

    Task UpdateAwsBundles(CancellationToken cancellationToken);

    Task UpdateChargeDataAsync();

    /// <summary>
    ///     Updates the connection status for a collection of workspaces
    /// </summary>
    /// <param name="master">If master then we update the db - otherwise single ws from the app function</param>
    /// <param name="ws">Directory Workspaces retreived from the database we are going to update</param>
    /// <param name="awsAccount">AWS account record from the database that these workspaces belong to</param>
    /// <param name="region">the region in that account these workspaces are in</param>
    /// <param name="ctx">Database context used for the update</param>
    /// <returns></returns>
    Task UpdateConnectionStatusForWorkspaces(bool master, IEnumerable<DirectoryWorkspace> ws,
        AWSAccount awsAccount, string region, WsmContext ctx);

    /// <summary>
    /// The only synchronous member. It works from a directories response that has already been
    /// fetched.
    /// </summary>
    void UpdateDirectories(DescribeWorkspaceDirectoriesResponse awsDirectories, string region, string account);

    /// <summary>
    /// This overload is keyed by username and can be cancelled, unlike the synchronous overload
    /// above.
    /// </summary>
    Task UpdateDirectories(string username, CancellationToken cancellationToken);

    Task UpdateDirectoriesAndBundles(CancellationToken cancellationToken);

    /// <summary>
    ///     Functionality to update the DNS Alias for users in and out of the VPC for a WorkspaceProtocol directory
    /// </summary>
    /// <param name="directoryId">Directory Id directly from AWS</param>
    /// <param name="alias">The new value of the alias to use</param>
    /// <param name="region">The region this directory where resides</param>
    /// <param name="account">The account these workspaces reside in</param>
    /// <returns>On success "Completed" - Otherwise "Error"</returns>
    Task<string> UpdateDirectoryAlias(string directoryId, string alias, string region,
        string account);

    Task UpdateGlobalAutoStop();

    Task UpdateGlobalAutoStopTime();

    /// <summary>
    /// Returns the orphaned workspaces it found as a list.
    /// </summary>
    Task<List<DirectoryWorkspace>> UpdateOrphans(string username);

    /// <summary>
    ///     Process the Quota CSV File from AWS (updated daily) that stores specific quotas for workspace that are not
    ///     available via the AWS API
    /// </summary>
    /// <returns></returns>
    Task UpdateQuota();

    Task UpdateWorkspace(int id);

    Task UpdateWorkSpacePricing();

    /// <summary>
    /// The batch form takes the same arguments as UpdateConnectionStatusForWorkspaces, including
    /// the master flag. The username form below returns a bool.
    /// </summary>
    Task UpdateWorkSpaces(bool master, IEnumerable<DirectoryWorkspace> ws, AWSAccount awsAccount, string region,
        WsmContext db);
    Task<bool> UpdateWorkSpaces(string username);

    /// <summary>
    /// Takes only the account.
    /// </summary>
    Task UpdateWorkSpacesSchedule(string account);
}
