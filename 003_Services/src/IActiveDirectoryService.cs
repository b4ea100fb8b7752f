/*
 * Declares Active Directory operations the portal depends on. These include finding users and
 * group members, mapping between emails and account names, listing domains, the forest and trusts,
 * keeping workspace records matched to directory users, and creating computer objects. KMS client
 * and key lookups per account and region also sit behind this interface. Most members are
 * synchronous, so callers block while the directory is queried.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Models;
using Models.AD;
using Models.Context;
using Models.Dto;
using System.DirectoryServices.AccountManagement;
using System.Threading;

namespace Services
{
    public interface IActiveDirectoryService
    {
        bool AdWorkSpaceDescription();
        /// <summary>
        /// Takes the root DN, the target OU DN and the computer name. The result type reports the
        /// outcome instead of returning a bare flag.
        /// </summary>
        Task<EnsureComputerResult> EnsureComputerObjectExistsAsync(string rootDn, string ouDn, string computerName, CancellationToken cancellationToken = default);
        Dictionary<string, UserPrincipalDto> FetchDirectoryUsers(WsmContext db, string directoryId);
        ADUser FindADUser(string searchQuery, string directoryid);
        /// <summary>
        /// Searches within the PrincipalContext the caller passes in, so the caller creates and
        /// disposes that context.
        /// </summary>
        UserPrincipal FindByEmail(PrincipalContext ctx, string email);
        Task<List<string>> GetDomains();
        string GetEmailFromAdUsername(string username);
        string GetForest();
        List<ADUser> GetGroupMembers(string directory, string grp);
        Task<AmazonKeyManagementServiceClient> GetKMSClient(string account, string region);
        Task<List<AliasListEntry>> GetKMSKeys(string account, string region);
        string GetSamAccountNameByEmail(string email, string adUser, string adPassword);
        List<ActiveDirectoryUser> GetUsers(string search, string netBiosName, DirectoryAccount directoryAccount);
        Task<List<string>> OneWayTrustAsync();
        Task UpdateAlternateEmails();
        void UpdateFromADUser(PortalConfiguration settings, DirectoryWorkspace workspace, DirectoryAccount directoryAccount, string directoryName, string username, string directoryId);
        bool UpdateOrphans(string username);
        /// <summary>
        /// Works with the caller's WsmContext, so saving and the lifetime of that context belong to
        /// the caller.
        /// </summary>
        void UpdateWorkspaceUser(WsmContext db, string directoryId, UserPrincipalDto adUser, string username);
    }
}
