using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.DirectoryService;
using Amazon.DirectoryService.Model;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Amazon.Runtime;
using Microsoft.AspNetCore.Mvc.Rendering;
using Models.Dto;
using Directory = Models.Directory;
using Tag = Amazon.WorkSpaces.Model.Tag;
using Amazon.ServiceQuotas;
using Amazon.ServiceQuotas.Model;
using Models;

namespace Services;

/// <summary>
/// Defines a set of operations for managing resources related to AWS WorkSpaces, EC2 instances, bundles, directories,
/// images, and related configurations.
/// </summary>
/// <remarks>The IResourcesService interface provides methods to manage and retrieve information about resources
/// such as WorkSpaces bundles, EC2 instance types and schedules, directories, images, email templates, regions, and
/// related filters. It supports both administrative and user-level operations, including creation, update, deletion, and
/// discovery of resources within the AWS ecosystem. Implementations are expected to handle resource lifecycle
/// management, configuration, and reporting in a consistent and thread-safe manner. These methods are typically invoked
/// by backend services or APIs that coordinate provisioning, automation, and inventory management of cloud
/// infrastructure.</remarks>
public interface IResourcesService
{

    Task AddRegion(Region region);
    Task<List<Region>> GetAvailableAwsRegions();
    Task CreateEmailReminder(EmailReminder emailReminder);
    Task DeleteEmailReminder(int id);

    Task DeleteRegion(int regionId);


    /// <summary>
    /// Looks up by the numeric key. Use GetBundleByBundleId for the string bundle id.
    /// </summary>
    Task<Bundle> GetBundle(int id);

    Task<Bundle> GetBundleByBundleId(string bundleId);

    Task<BundleFilter> GetBundleFilter();

    Task<List<Bundle>> GetBundles();

    /// <summary>
    /// Takes account before region. The directory overloads with the same two strings take region
    /// first, and a swapped call still compiles.
    /// </summary>
    Task<List<Bundle>> GetBundles(string account, string region);

    Task<List<BundleDto>> GetBundlesAndWorkSpaceCount(string search, string adminName);

    /// <summary>
    /// hidePools is a nullable bool defaulting to false, so callers may also pass null.
    /// </summary>
    Task<List<Directory>> GetDirectories(bool? hidePools = false);

    /// <summary>
    /// Takes region before account, the reverse of GetBundles. Both are strings, so swapped
    /// arguments compile without warning.
    /// </summary>
    Task<List<Directory>> GetDirectories(string region, string account);

    Task<List<Directory>> GetDirectories(string account);

    Task<List<Directory>> GetDirectoriesForAdmin(string adminName);

    /// <summary>
    /// Returns null when no directory matches the id.
    /// </summary>
    Task<Directory?> GetDirectory(string id);

    Task<EmailReminder> GetEmailReminder(int id);

    Task<List<EmailReminder>> GetEmailReminders();

    Task<List<Ec2InstanceType>> GetEc2InstanceTypes();

    Task<Ec2ScheduleType> GetEc2ScheduleType(int id);

    Task<List<Ec2ScheduleType>> GetEc2ScheduleTypes();

    Task<EmailTemplate> GetEmailTemplate(int id);

    Task<List<EmailTemplate>> GetEmailTemplates();

    /// <summary>
    /// This overload takes one combined region value. The two-argument overload takes account and
    /// region separately.
    /// </summary>
    Task<List<Bundle>> GetFilteredBundles(string customRegion);

    Task<List<Bundle>> GetFilteredBundles(string accountId, string regionId);

    /// <summary>
    /// Takes a string id. GetImageFromId takes the numeric key.
    /// </summary>
    Task<Image> GetImage(string id);

    Task<List<Image>> GetImages(string adminName);

    Task<List<Bundle>> GetNonAmazonBundles(string account, string region);

    Task<Region> GetRegion(int id);

    Task<List<Region>> GetRegions();

    Task<EmailTemplate> GetUnusedEmailTemplate();

    /// <summary>
    /// Region comes first here as well, matching GetDirectories(region, account).
    /// </summary>
    Task<List<Directory>> GetWorkSpacePersonalDirectories(string region, string account);

    Task TestEmailTemplate(int id, string emailTo);

    Task UpdateBundleFilter(string filter);

    Task UpdateBundleImage(string bundleId, string imageId, bool byol);

    Task UpdateDirectory(Directory directory);

    Task UpdateEmailReminder(EmailReminder emailReminder);

    Task UpdateEmailTemplate(EmailTemplate emailTemplate);

    Task UpdateRegion(Region region);
    
    Task<Ec2ScheduleType> UpdateEc2ScheduleType(Ec2ScheduleType scheduledType);
    
    Task<Ec2ScheduleType> AddEc2ScheduleType(Ec2ScheduleType scheduledType);

    Task<Ec2InstanceType> UpdateEc2InstanceType(Ec2InstanceType instanceType);
    Task<Ec2InstanceType> AddEc2InstanceType(Ec2InstanceType instanceType);
    Task<Ec2InstanceType> GetEc2InstanceType(int id);
    /// <summary>
    /// Returns select-list items for the account dropdown. The string overload below returns one
    /// account instead.
    /// </summary>
    Task<List<SelectListItem>> GetAWSAccount();
    Task<List<SelectListItem>> GetAccountImages(string awsAccountId);
    Task<Image> GetImageFromId(int imageId);
    Task<bool> CheckBundleNameUnique(string awsAccountId, string bundleName);

    Task SeedRegionLocationData();
    /// <summary>
    /// Shares its name with the parameterless overload but returns a single account, or null when
    /// the id has no match.
    /// </summary>
    Task<AWSAccount?> GetAWSAccount(string accountId);
    /// <summary>
    /// Fully qualified, so the summary type comes from Models even if an imported namespace
    /// declares the same name.
    /// </summary>
    Task<Models.ServiceQuotaSummaryDto> GetQuotasSummery();

    Task<int> GetWorkspacesNoEmailNumber();
}
