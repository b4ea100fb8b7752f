using Amazon.DirectoryService;
using Amazon.DirectoryService.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models.Dto;
using System.Text.Json;
using Amazon.Pricing;
using Amazon.Pricing.Model;
using Amazon.CostExplorer.Model;

namespace Services;

/// <summary>
/// Defines a set of asynchronous operations for coordinating workspace lifecycle, automation, and maintenance tasks.
/// </summary>
/// <remarks>The ISchedulerService interface provides methods for performing scheduled and ad hoc actions related
/// to Amazon WorkSpaces, Active Directory synchronization, diagnostics, and pooled workspace management. It is
/// intended to be used by automation services or administrative tools that need to programmatically manage workspace
/// deletion, provisioning, reporting, cleanup, and status checks. All methods returns a Task that supports
/// asynchronous execution, allowing non-blocking operations with potentially long-running AWS API calls or batch jobs.
/// Implementers are responsible for ensuring thread safety and appropriate error handling, logging, and throttling when
/// executing resource-intensive or AWS API-dependent operations.</remarks>
public interface ISchedulerService
{
    /// <summary>
    /// Each job here returns a Task and is awaited by the scheduler that runs it.
    /// </summary>
    Task AutoDeleteWorkSpaces();

    Task AutoProvision();

    /// <summary>
    /// Per-account jobs take the account id, so one call covers a single account. The parameterless
    /// jobs choose their own scope.
    /// </summary>
    Task CheckPasswords(string accountId);

    Task CheckTasks();

    Task CheckUnHealthy();

    Task CleanupLogs();

    Task ConsumeWorkspaceWebUserLogs();

    Task CreateASFiles();

    Task CreateMMR();

    Task GetAllHours();

    Task PopulateLocationData();

    Task ProcessTemporaryWorkspaces();

    Task RebootAllWorkSpaces();

    Task ResetEc2Schedules();

    Task SendActivityLog();

    Task SendDiagnostics();

    Task SendEmailReminders();

    Task SyncAdGroups();

    Task SyncEc2Instances();

    Task SyncGroups();

    Task TerminateAutoProvision();
    Task TestAwsSchedulerLock(string runId);

    Task UpdateAlternateEmails();

    Task UpdateAppStreamSessions();

    Task UpdateASTimeout();

    Task UpdateChargeDataAsync();

    Task UpdateCloudWatchMetrics();

    /// <summary>
    /// This is the only job here that takes a cancellation token, so it alone can be stopped by the
    /// caller mid-run.
    /// </summary>
    Task UpdateDirectoriesAndBundles(CancellationToken cancellationToken);

    Task UpdateFleets(string accountId);

    Task UpdateFleetUsageData(string accountId);

    Task UpdateLicenseUsage();

    Task UpdateOrphans();

    Task UpdatePoolSessionData();

    Task UpdatePricing();

    Task UpdateSessionData(string accountId);

    Task UpdateTags();

    Task UpdateWorkSpaces(string accountId);
}
