#region Using Directives

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.EC2.Model;
using Models;
using Models.Dto;
using Services.Helpers;

#endregion

namespace Services.AmazonWsm;

/// <summary>
/// Most members address a single instance by instanceId. The schedule toggles and list members take
/// no instance id.
/// </summary>
public interface IAmazonEc2Service
{
    /// <summary>
    /// Tags are saved as a Tag object but deleted by key and value strings. Both report success as
    /// a bool.
    /// </summary>
    Task<bool> DeleteEc2Tag(string instanceId, string key, string value);

    /// <summary>
    /// Enable and disable take only a username and no instance id, so they are not scoped to one
    /// instance.
    /// </summary>
    Task DisableEc2Schedules(string username);

    /// <summary>
    /// Only a weekday stop time is accepted here.
    /// </summary>
    Task EditEc2StopTime(string instanceId, TimeSpan weekdayStop, string username);

    Task EnableEc2Schedules(string username);

    Task<Dictionary<string, int>> GetAvailableIpsForDirectories(List<string> directoryIds);

    Task<List<Ec2Instance>> GetEc2ForUser(string userName, bool entra);

    Task<Ec2Instance> GetEc2Instance(string instanceId);

    Task<List<Ec2InstanceType>> GetEc2InstanceTypes();

    Task<Ec2Schedule> GetEc2Schedule(string instanceId);

    Task<List<Tag>> GetInstanceTags(string instanceId);

    Task<List<Stat>> InstanceStats(string id, int threshold);

    Task<List<Stat>> InstanceStatsComputerName(string id, int threshold);

    /// <summary>
    ///     List all Ec2 instances for all accounts
    /// </summary>
    /// <returns></returns>
    Task<List<Ec2Instance>> ListEc2Instances();
    /// <summary>
    ///     Get a paged list of EC2 instances for all accounts into the EC2 Dto model which includes Schedule
    /// </summary>
    /// <param name="page"></param>
    /// <param name="pageSize"></param>
    /// <returns></returns>
    Task<PagedResult<Ec2Dto>> ListEc2InstancesWithSchedules(int page, int pageSize, string username = null);
    Task RebootEc2Instance(string instanceId, string username);

    Task ResetEc2Schedules();

    /// <summary>
    ///     Saves tags to the specified instance
    /// </summary>
    /// <param name="instanceId">Instance to save tags to</param>
    /// <param name="tag">Name of tag</param>
    /// <returns></returns>
    Task<bool> SaveEc2Tag(string instanceId, Tag tag);

    Task StartEc2Instance(string instanceId, string username);

    /// <summary>
    /// scheduled and userAction are separate flags, so a call may set both, either or neither.
    /// </summary>
    Task StopEc2Instance(string instanceId, string username, bool scheduled, bool userAction);

    Task SyncEc2Instances();

    Task SyncSchedulesToInstances();

    Task UpdateDirectorySubnets();

    /// <summary>
    /// Returns a string instead of a bool, so the caller reads the outcome from the text.
    /// </summary>
    Task<string> UpdateEc2Instance(Ec2InstanceEditDto dto, string username);

    Task UpdateEc2Schedule(Ec2Schedule schedule, string username);
}
