/*
 * Central access to portal settings stored by the application. It covers the main
 * PortalConfiguration and custom settings, AWS and directory accounts, tag names and values,
 * auto-provision profiles with their tags and directories, custom passwords, email templates,
 * schedules and instance types. It also reports setup validation, database free space, error
 * counts and terminations due. Most members are asynchronous, but several lookups and flags are
 * synchronous and block the caller.
 */
using System;
using System.Collections.Generic;
using Models;
using Models.Dto;
using System.Linq.Expressions;

namespace Services
{
    public interface IConfigurationService
    {
        Task<PortalConfiguration> GetConfiguration();
        /// <summary>
        /// Synchronous lookup by domain search text. The overload below fetches by numeric id
        /// asynchronously.
        /// </summary>
        DirectoryAccount GetDirectoryAccount(string searchDomain);
        Task UpdateConfiguration(PortalConfiguration configuration);

        /// <summary>
        /// Synchronous lookup by account string. GetAwsAccount(int) is the asynchronous id-based
        /// form.
        /// </summary>
        AWSAccount GetAwsAccount(string account);
        Task AddAwsAccount(AWSAccount account);
        Task UpdateAwsAccount(AWSAccount account);
        void UpdateAccountId(string accountId);
        Task<CustomSettings> GetCustomSettings();
        Task<List<DirectoryAccount>> GetDirectoryAccounts();
        Task<DirectoryAccount> GetDirectoryAccount(int id);
        Task<DirectoryAccount> UpdateDirectoryAccount(DirectoryAccount directoryAccount);
        Task<DirectoryAccount> AddDirectoryAccount(DirectoryAccount directoryAccount);
        Task RemoveDirectoryAccount(int id);
        Task<AWSAccount> GetAwsAccount(int id);
        Task RemoveAwsAccount(int id);
        Task UpdateCustomSettings(CustomSettings customSettings);
        Task<List<TagName>> GetTagNames();
        Task<List<TagValue>> GetTagValues(int id);
        Task<TagName> AddTagName(TagName tagName);
        Task RemoveTagName(int id);
        Task<TagValue> AddTagValue(TagValue tagValue);
        Task RemoveTagValue(int id);
        Task<List<AutoProvision>> GetAutoProvisionProfiles();
        Task<AutoProvision> GetAutoProvisionProfile(int id);
        Task<List<AutoProvisionTag>> GetAutoProvisionTags(int id);
        Task UpdateAutoProvisionProfile(AutoProvision profile);
        Task<AutoProvision> AddAutoProvisionProfile(AutoProvision profile);
        Task<TagName> GetTagName(int id);
        Task AddProfileTag(AutoProvisionTag autoProvisionTag);
        Task RemoveProfileTag(int id);
        Task RemoveProfile(int id);
        Task<List<CustomPassword>> GetCustomPasswords();
        Task<CustomPassword> GetCustomPassword(int id);
        Task<CustomPassword> AddCustomPassword(CustomPassword customPassword);
        Task<CustomPassword> UpdateCustomPassword(CustomPassword customPassword);
        Task DeleteCustomPassword(int id);
        Task<DirectoryAccount> GetDirectoryAccountByDirectoryId(string directoryId);
        Task<EmailTemplate> GetEmailTemplate(string templateName);
        Task AddConfiguration(PortalConfiguration configuration);
        Task AddCustomSettings(CustomSettings configuration);
        Task UpdateAutoDeleteEnabledDate(DateTime newDate);
        Task<DirectoryAccount> GetDirectoryAccountByNetbios(string netbios);
        Task<List<SetupError>> ValidateActiveDirectory();
        /// <summary>
        /// The caller passes a projection expression so only the chosen configuration properties
        /// are read, for example a selector building a PortalConfiguration with just one field
        /// filled.
        /// </summary>
        Task<PortalConfiguration> GetConfigurationProperties(
            Expression<Func<PortalConfiguration, PortalConfiguration>> selector);
        Task<DatabaseDiskspaceResponse> GetPercentageSqlFree();
        Task RemoveSchedule(int id);
        Task RemoveInstanceType(int id);
        /// <summary>
        /// Links the listed directory names to the auto-provision profile with that id.
        /// GetAutoProvisionDirectories reads them back.
        /// </summary>
        Task SetAutoProvisionDirectories(int id, List<string> directories);
        Task<List<string>> GetAutoProvisionDirectories(int id);
        /// <summary>
        /// Returns the OU value together with a flag for whether a computer organisation unit is
        /// available for the directory under that AWS account.
        /// </summary>
        Task<(string value, bool computerOrgAvailable)> GetComputerOuFromAWS(Models.Directory directory, AWSAccount awsacc);
        /// <summary>
        /// Both flags are read synchronously.
        /// </summary>
        bool GetCOInUse();
        bool GetDryRunMode();
        Task ChangeGlobalAccelerater(Models.Directory directory);
        Task UpdateTagName(TagName request);
        Task<List<AutoProvisionProfileDto>> GetAutoProvisionList();
        Task<int> GetPersonalErrorCount();
        Task<int> GetTerminationsDue();
    }


}
