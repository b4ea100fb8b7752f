/*
 * Manages PortalTask records: add one, delete by id or as a list, and query all tasks, tasks for a
 * workspace directory id, or tasks for a workspace id and step number.
 */
using Models;

namespace Services;

public interface ITaskService
{
    Task<PortalTask> Add(PortalTask task);

    Task Delete(int id);

    Task Delete(List<PortalTask> tasks);

    Task<List<PortalTask>> Get();

    Task<List<PortalTask>> Get(int workSpaceDirectoryId);

    Task<List<PortalTask>> Get(string workSpaceId, int step);

    /// <summary>
    /// Unlike the other queries here, this one is synchronous and returns a plain count.
    /// </summary>
    int GetIncompleteTasksCount();

    Task<bool> GetLitigationStatus(int workSpaceDirectoryId);

    Task UpdateHangFireScheduling(bool isDisabled);
}
