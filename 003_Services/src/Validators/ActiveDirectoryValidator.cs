/*
 * Runs Active Directory setup checks by creating and deleting a fixed test user and a fixed test
 * computer. Each outcome, success or failure, is returned as a SetupError: Test names the check
 * and Error holds the message. Connection details come from a stored directory account in forest
 * mode, or otherwise from the portal configuration's AD credentials. Exceptions are caught,
 * written to the core service's file log through HandleException, and returned rather than thrown.
 * The directory work runs synchronously and the tasks are already completed when returned. Each
 * delete looks up the object made by the matching create and does nothing if it is absent.
 */
using System.DirectoryServices.AccountManagement;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Services.AmazonWsm;

namespace Services.Validators
{
    public class ActiveDirectoryValidator
    {
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly WsmContext _dbContext;

        public ActiveDirectoryValidator(IAmazonCoreService amazonCoreService, WsmContext dbContext)
        {
            _amazonCoreService = amazonCoreService;
            _dbContext = dbContext;
        }

        /// <summary>
        /// The enabled argument is false, so the test user is created disabled. Save writes it into
        /// the container the principal context is rooted at.
        /// </summary>
        public Task<SetupError> TestCreateUserAsync(PortalConfiguration settings)
        {
            try
            {
                // Outside forest mode the context is rooted at DefaultUserOU, so the user lands
                // there. In forest mode no container is given, so the domain's default container
                // is used.
                using var principalContext = GetPrincipalContext(settings);
                var userPrincipal = new UserPrincipal(principalContext, "WSMTestUserAccount", "<test-user-password>",
                    false)
                {
                    UserPrincipalName = "WSMTestUserAccount",
                    Name = "WSMTestUserAccount WSMTestUserAccount",
                    GivenName = "WSMTestUserAccount",
                    Surname = "WSMTestUserAccount",
                    DisplayName = "WSMTestUserAccount",
                    EmailAddress = "test@corp.example",
                };
                userPrincipal.Save();
                AddAudit($"Test Create User OK in {settings.DefaultUserOU}", settings.ADUser, "WSMTestUserAccount");
                return Task.FromResult(CreateSetupError("Test Create User",
                    $"User Created in {settings.DefaultUserOU} using account {settings.ADUser}"));
            }
            catch (Exception ex)
            {
                // Any failure, including a missing forest directory account, becomes a returned
                // SetupError that carries ex.Message.
                HandleException("Test Create User Failed", ex, settings, "WSMTestUserAccount");
                return Task.FromResult(CreateSetupError("Test Create User",
                    $"User Create failed in {settings.DefaultUserOU} using account {settings.ADUser}. Detail = {ex.Message}"));
            }
        }

        public Task<SetupError> TestDeleteUserAsync(PortalConfiguration settings)
        {
            try
            {
                using var principalContext = GetPrincipalContext(settings);
                // FindByIdentity returns null when nothing matches, and the null-conditional then
                // skips Delete. A missing test user therefore still reports a successful delete.
                var userPrincipal = UserPrincipal.FindByIdentity(principalContext, "WSMTestUserAccount");
                userPrincipal?.Delete();
                AddAudit($"Test Delete User OK in {settings.DefaultUserOU}", settings.ADUser, "WSMTestUserAccount");
                return Task.FromResult(CreateSetupError("Test Delete User",
                    $"User Deleted from {settings.DefaultUserOU} using account {settings.ADUser}"));
            }
            catch (Exception ex)
            {
                HandleException("Test Delete User Failed", ex, settings, "WSMTestUserAccount");
                return Task.FromResult(CreateSetupError("Test Delete User",
                    $"User Delete failed in {settings.DefaultUserOU} using account {settings.ADUser}. Detail = {ex.Message}"));
            }
        }

        /// <summary>
        /// The constructor is given settings.Account as the SAM name, but the object initializer
        /// runs afterwards and replaces it with WSMTestComputerObj$. The trailing $ follows the
        /// directory convention for computer accounts. The password stays
        /// settings.PasswordDecrypted.
        /// </summary>
        public Task<SetupError> TestCreateComputerAsync(DirectoryAccount settings, string computerOu, PortalConfiguration PortalConfiguration)
        {
            try
            {
                using var principalContext = GetPrincipalContextForComputer(settings, computerOu, PortalConfiguration);
                var computerPrincipal = new ComputerPrincipal(principalContext, settings.Account,
                    settings.PasswordDecrypted, false)
                {
                    DisplayName = "WSMTestComputerObj",
                    SamAccountName = "WSMTestComputerObj$",
                    Name = "WSMTestComputerObj"
                };
                computerPrincipal.Save();
                AddAudit("Test Create Computer OK", "", "WSMTestComputerObj");
                return Task.FromResult(CreateSetupError("Test Create Computer",
                    $"Create Computer for DirectoryId {settings.DirectoryId} in {computerOu} was successful using account {settings.Account}"));
            }
            catch (Exception ex)
            {
                // Resolves to the DirectoryAccount overload, so the file log shows
                // settings.Account and settings.DefaultOu rather than computerOu.
                HandleException("Test Create Computer Failed", ex, settings, "WSMTestComputerObj");
                return Task.FromResult(CreateSetupError("Test Create Computer",
                    $"Create Computer for DirectoryId {settings.DirectoryId} in {computerOu} failed using account {settings.Account}. Error = {ex.Message}"));
            }
        }

        public Task<SetupError> TestDeleteComputerAsync(DirectoryAccount settings, string computerOu, PortalConfiguration PortalConfiguration)
        {
            try
            {
                using var principalContext = GetPrincipalContextForComputer(settings, computerOu, PortalConfiguration);
                var computerPrincipal = ComputerPrincipal.FindByIdentity(principalContext, "WSMTestComputerObj");
                computerPrincipal?.Delete();
                AddAudit("Test Delete Computer OK", "", "WSMTestComputerObj");
                return Task.FromResult(CreateSetupError("Test Delete Computer",
                    $"Delete Computer for DirectoryId {settings.DirectoryId} in {computerOu} was successful using account {settings.Account}"));
            }
            catch (Exception ex)
            {
                HandleException("Test Delete Computer Failed", ex, settings, "WSMTestComputerObj");
                return Task.FromResult(CreateSetupError("Test Delete Computer",
                    $"AC 5044 Delete Computer for DirectoryId {settings.DirectoryId} in {computerOu} failed using account {settings.Account}. Error = {ex.Message}"));
            }
        }

        /// <summary>
        /// In forest mode, binds with the stored directory account whose NetBios matches the
        /// portal's NetBiosName. If there is no match, the dereference throws and the caller
        /// reports a failure. Otherwise, binds to the process's domain at DefaultUserOU with the
        /// portal's AD user.
        /// </summary>
        private PrincipalContext GetPrincipalContext(PortalConfiguration settings)
        {
            if (settings.Forest)
            {
                var directoryAccount = _dbContext.DirectoryAccounts.FirstOrDefault(x=> x.NetBios == settings.NetBiosName);
                return new PrincipalContext(ContextType.Domain, directoryAccount!.NetBios, directoryAccount.Account,
                    directoryAccount.PasswordDecrypted);
            }
            else
            {
                // This is the domain of the account the process runs under, not a configured
                // value.
                var domainName = Environment.UserDomainName;
                return new PrincipalContext(ContextType.Domain, domainName, settings.DefaultUserOU, settings.ADUser,
                    settings.ADPwdDecrypted);
            }
        }

        /// <summary>
        /// Both branches root the context at computerOu. Forest mode connects by the directory
        /// account's NetBios name with its credentials. Otherwise it connects by the portal's FQDN
        /// with the portal's AD user.
        /// </summary>
        private PrincipalContext GetPrincipalContextForComputer(DirectoryAccount settings, string computerOu, PortalConfiguration PortalConfiguration)
        {
            var principalContext = PortalConfiguration.Forest
                ? new PrincipalContext(ContextType.Domain, settings.NetBios, computerOu, settings.Account,
                    settings.PasswordDecrypted)
                : new PrincipalContext(ContextType.Domain, PortalConfiguration.FQDN, computerOu, PortalConfiguration.ADUser,
                    PortalConfiguration.ADPwdDecrypted);
            if (principalContext == null)
            {
                throw new Exception("Could not create PrincipalContext for computer operations.");
            }

            return principalContext;
        }

        /// <summary>
        /// The two overloads differ only in which account and OU appear in the file message; the
        /// audit call is the same in both.
        /// </summary>
        private void HandleException(string action, Exception ex, PortalConfiguration settings,
            string targetObject)
        {
            AddAudit($"{action} - {ex.Message}", "", targetObject);
            _amazonCoreService.WriteToFile($"Error with {action} using Account {settings.ADUser} in {settings.DefaultUserOU}. Error = {ex.Message}");
        }
        
        private void HandleException(string action, Exception ex, DirectoryAccount settings,
            string targetObject)
        {
            AddAudit($"{action} - {ex.Message}", "", targetObject);
            _amazonCoreService.WriteToFile($"Error with {action} using Account {settings.Account} in {settings.DefaultOu}. Error = {ex.Message}");
        }

        private void AddAudit(string action, string user, string targetObject)
        {
        }

        /// <summary>
        /// Used on both the success and failure paths, so the Error text alone tells callers which
        /// outcome occurred.
        /// </summary>
        private SetupError CreateSetupError(string test, string error)
        {
            return new SetupError()
            {
                Test = test, Error = error
            };
        }
    }
}
