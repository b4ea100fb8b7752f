using Models.Dto.Snow;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;

namespace Services;

/// <summary>
/// Defines operations for provisioning and managing WorkSpaces and related resources through a service interface.
/// </summary>
/// <remarks>The ISnowService interface provides methods for creating WorkSpaces and EC2 instances, managing user
/// profiles, configuring litigation hold, and retrieving or updating resource metadata. These operations are designed to
/// support automated provisioning scenarios, such as those used by Snow devices, where cloud and on-premises resources
/// must be orchestrated in a secure and auditable manner. Implementations are expected to handle AWS API calls, resource
/// configuration, and error reporting in a consistent way suitable for backend automation or administrative tooling. All
/// methods return a Task to support asynchronous execution and are not guaranteed to be thread-safe unless explicitly
/// stated by the implementation.</remarks>
public interface ISnowService
{
    /// <summary>
    /// At this point we can't assume anything about the user. They could have a normal Windows profile, configured
    /// profile or...have never logged onto the portal. We will simply check using AD and create.
    /// </summary>
    /// <param name="samaccount"></param>
    /// <param name="directoryid"></param>
    /// <param name="bundleid"></param>
    /// <param name="mode"></param>
    /// <param name="user"></param>
    /// <param name="root"></param>
    /// <param name="apiKey"></param>
    /// <param name="tags"></param>
    /// <returns></returns>
    Task<SnowCreateResultDto> SnowCreate(string samaccount, string directoryid, string bundleid, string mode, bool root,
        bool user, string apiKey, List<Tag> tags);

    /// <summary>
    /// Create an EC2 instance compute using Snow API
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    Task<SnowCreateResultDto> SnowCreateEc2(SnowProvisionDto model);

    /// <summary>
    /// Looks up the schedule by name. IResourcesService offers the same lookup by numeric id.
    /// </summary>
    Task<Models.Ec2ScheduleType> GetEc2ScheduleType(string scheduleName);

    /// <summary>
    /// Looks up the instance type by its friendly name, not by id.
    /// </summary>
    Task<Models.Ec2InstanceType> GetEc2InstanceType(string friendlyName);

    /// <summary>
    /// The result is nullable, so the WorkSpace id and directory id pair may have no match. Check
    /// before use.
    /// </summary>
    Task<int?> GetWorkSpaceId(string workSpaceId, string directoryId);


    /// <summary>
    /// Create a WorkSpace using Snow API and AppStream profile data. We do not need to create a Directory account or check the users status.
    /// The directories will be created but set to be inactive.
    /// </summary>
    /// <param name="samaccount"></param>
    /// <param name="apProfile"></param>
    /// <param name="tags"></param>
    /// <returns></returns>
    Task<SnowCreateResultDto> ApProfileCreateWorkSpace(string samaccount, string apProfile, List<Tag> tags);

    /// <summary>
    /// Changes the hold for the user's account and records who requested it. It reports through the
    /// same result type as the create calls, so callers handle all Snow outcomes alike.
    /// </summary>
    Task<SnowCreateResultDto> ChangeLitigationHoldStatus(string samaccount, bool litigationHold, string requester);

    /// <summary>
    /// Updates the directory account credentials for a specified user. Called by Snow API.
    /// </summary>
    /// <remarks>At least one run of the portal synchronize is required to populate the necessary directory,
    /// bundle, and computer information in the database before calling this method.</remarks>
    /// <param name="model">The model containing the credentials update.</param>
    /// <returns>A task that represents the asynchronous update operation.</returns>
    Task UpdateDirectoryAccountCredentials(SnowUpdateCredentialDto model);
}
