using Models;

namespace Services;

/// <summary>
/// Provides an interface for managing and retrieving WorkSpace usage statistics.
/// </summary>
/// <remarks>The IStatService interface defines methods for adding activities, updating statistics, and retrieving
/// recent stat information for WorkSpaces withing your Amazon environment. Implementations of this interface are
/// typically used to collect and analyze performance and usage data for monitoring and reporting purposes. All methods
/// are asynchronous and designed to be used with long-running data operations.</remarks>
public interface IStatService
{
    /// <summary>
    /// Adds an activity to the WorkSpace as a background job
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    Task AddActivity(WorkspaceActivity request);

    /// <summary>
    /// Creates a new compute alert. Could be WorkSpace, EC2 etc
    /// </summary>
    /// <param name="alert"></param>
    /// <returns></returns>
    Task CreateComputeAlert(ComputeAlert alert);

    /// <summary>
    /// Gets the last X stats by type
    /// </summary>
    /// <param name="computeTypeName">The compute type name</param>
    /// <param name="takeCount">The number of records to take</param>
    /// <returns></returns>
    Task<List<Stat>> GetLastXStats(string computeTypeName, int takeCount);
    
    /// <summary>
    /// Updates WorkSpace stats, usage, disk, health
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    Task UpdateStats(Stat request);

    /// <summary>
    /// Updates current workspace statistics
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    Task UpdateWorkspaceStats(Stat request);
}
