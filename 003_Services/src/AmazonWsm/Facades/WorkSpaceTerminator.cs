/*
 * Terminates an Amazon WorkSpace and then cleans up what belongs to it: the Active Directory
 * computer object, an optional Intune device retirement, auto-provision group membership,
 * monitoring rows and the portal's own database record. Each instance is bound to one
 * DirectoryWorkspace row and the user who started the action. TerminatePrimary handles that row,
 * and TerminateSecondary finds and handles the secondary workspace that the row points to. Both
 * methods follow the same order: call the WorkSpaces API, record history and logs, delete the
 * computer object, run RemoveWorkSpaceLogs, then remove the row and save. Most failures after the
 * API call are logged and swallowed so that later steps still run.
 */
using Amazon.WorkSpaces.Model;
using Amazon.Runtime;
using System.Net;
using Amazon.WorkSpaces;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Enums;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using Amazon.SecretsManager;
using Amazon.SecretsManager.Model;
using Microsoft.Graph.Models;
using Models.AnomalyDetection;
using Models.Dto;
using Newtonsoft.Json;
using Services.Entra;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace Services.AmazonWsm.Facades
{
    /// <summary>
    /// Bound to one workspace row and one initiating user, both passed to the constructor, so an
    /// instance acts on that workspace only. All database work goes through the single injected
    /// WsmContext, so any change tracked by one step is written by the next SaveChangesAsync on it.
    /// </summary>
    public class WorkSpaceTerminator
    {
        private readonly WsmContext _db;
        private readonly PortalConfiguration _config;
        private readonly CustomSettings _customSettings;
        /// <summary>
        /// The row being terminated. TerminatePrimary removes it from _db at the end, and
        /// TerminateSecondary reads its SecondaryWorkSpId to find the partner row.
        /// </summary>
        private readonly DirectoryWorkspace _workspace;
        private readonly ReportService _reportService;
        /// <summary>
        /// May be null. Every method that logs substitutes "System" in that case.
        /// </summary>
        private readonly string _username;
        private readonly ILoggingService _loggingService;
        private readonly IAmazonClientFactory _amazonClientFactory;
        private readonly IAmazonCoreService _amazonCoreService;
        private readonly IGraphGroupService _graphGroupService;
        private readonly IIntuneDeviceService _intuneDeviceService;

        /// <summary>
        /// Only stores the dependencies. No call is made here, so an instance can be built before
        /// the account, directory and configuration rows are known to be valid.
        /// </summary>
        public WorkSpaceTerminator(
            WsmContext db,
            PortalConfiguration config,
            CustomSettings customSettings,
            DirectoryWorkspace workspace,
            ReportService reportService,
            string username,
            ILoggingService loggingService,
            IAmazonClientFactory amazonClientFactory,
            IAmazonCoreService amazonCoreService,
            IGraphGroupService graphGroupService,
            IIntuneDeviceService intuneDeviceService)
        {
            _db = db;
            _config = config;
            _customSettings = customSettings;
            _workspace = workspace;
            _reportService = reportService;
            _username = username;
            _loggingService = loggingService;
            _amazonClientFactory = amazonClientFactory;
            _amazonCoreService = amazonCoreService;
            _graphGroupService = graphGroupService;
            _intuneDeviceService = intuneDeviceService;
        }

        /// <summary>
        /// Returns the terminate call's HTTP status name ("OK" on success), an error text if
        /// computer-object deletion throws, or "Bad Request" if anything escapes to the outermost
        /// catch. Cleanup only runs after the API answers OK. Any other status is returned as its
        /// name with nothing else changed.
        /// </summary>
        public async Task<string> TerminatePrimary()
        {
            try
            {
                // A null username becomes "System" so that every log line below still names who
                // started the action.
                string initiatedBy = _username ?? "System";

                // The client is built for the workspace's own account and region, because a
                // WorkSpace can only be terminated through the account that owns it.
                var amazonWorkspacesClient = await _amazonClientFactory.CreateWorkSpacesClient(_workspace.Account, _workspace.Region);

                // The request carries exactly one entry, the id of this workspace.
                var terminateWorkspacesRequest = new TerminateWorkspacesRequest
                {
                    TerminateWorkspaceRequests = new()
                    {
                        new TerminateRequest
                        {
                            WorkspaceId = _workspace.WorkSpId
                        }
                    }
                };

                var status = await amazonWorkspacesClient.TerminateWorkspacesAsync(terminateWorkspacesRequest);

                // Any status other than OK skips all cleanup, so the database row, the links and
                // the directory objects stay as they are.
                if (status.HttpStatusCode == HttpStatusCode.OK)
                {
                    // The history entry is written with the Delete action as soon as AWS accepts
                    // the termination, before any cleanup that might fail.
                    _reportService.LogCreation(_workspace.WorkSpId, _workspace.Username, Models.Enums.WorkspaceHistoryAction.Delete);

                    // When the terminated workspace is itself a secondary, its primary still
                    // points at it through SecondaryWorkSpId. That link is cleared and saved at
                    // once, before the row is removed later on.
                    if (_workspace.SecondaryWorkSpace)
                    {
                        var primaryWorkspace = _db.DirectoryWorkspaces.FirstOrDefault(x => x.SecondaryWorkSpId == _workspace.WorkSpId);
                        if (primaryWorkspace != null)
                        {
                            primaryWorkspace.SecondaryWorkSpId = null;
                            await _db.SaveChangesAsync();
                        }
                    }

                    //Log this activity
                    _loggingService.CreateLog("System Process", "Terminate Primary - Terminate WorkSpace by " + initiatedBy, _workspace.WorkSpId, _workspace.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminatePrimary");
                    _amazonCoreService.WriteToFile($"AS 6087 Terminate WorkSpace by {initiatedBy} {_workspace.Username} {_workspace.WorkSpId} {DateTime.Now}");

                    //remove from admin group if auto provisioned
                    if (_config.AutoProvision)
                    {
                        if (_workspace.ApProfileId != null)
                        {
                            await RemoveFromGroupMembership();
                        }
                    }

                    // Computer-object deletion can be switched off in configuration. When it is,
                    // the method goes straight to the database cleanup.
                    if (!_config.DisableDeleteComputerObject)
                    {
                        try
                        {
                            string computerOu = "";

                            // The AWS account row decides whether its directories are joined to
                            // Active Directory. Only AD-integrated accounts have a computer object
                            // to delete.
                            var adAware = await _db.AWSAccounts.Where(x => x.AccountId == _workspace.Account).FirstOrDefaultAsync();

                            if (adAware.ADIntegrated)
                            {
                                var directoryAccount = await _db.DirectoryAccounts.Where(x => x.DirectoryId == _workspace.DirectoryId).FirstOrDefaultAsync();

                                // A missing directory account is only logged here. In forest mode
                                // the next try block turns it into an exception, and otherwise the
                                // global AD credentials are used instead.
                                if (directoryAccount == null)
                                {
                                    _amazonCoreService.WriteToFile("Delete Computer Error AS5283 no account details " + _workspace.DirectoryId + " " + DateTime.Now);
                                    _loggingService.CreateLog("Delete Computer", $"Delete computer ({_workspace.ComputerName}) error no account details in directory ({_workspace.DirectoryId})", _workspace.WorkSpId, _workspace.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminatePrimary");
                                }

                                if (string.IsNullOrEmpty(computerOu))
                                {
                                    computerOu = directoryAccount?.DefaultOu;
                                }

                                // establish domain context
                                var principalContext = new PrincipalContext(ContextType.Domain, "");

                                try
                                {
                                    // Forest mode needs the per-directory domain and credentials.
                                    // Throwing here sends control to the inner catch below, which
                                    // logs at Fatal, skips the computer deletion and lets the
                                    // database cleanup continue.
                                    if (_config.Forest && directoryAccount == null)
                                    {
                                        throw new InvalidOperationException("No account details in directory (" + _workspace.DirectoryId + ")");
                                    }

                                    // In forest mode each directory has its own domain and service
                                    // account. Otherwise the single FQDN and AD user from the
                                    // portal configuration are used.
                                    if (_config.Forest)
                                    {
                                        principalContext = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);


                                        // If the stored account name fails validation, it is
                                        // retried with only the part after the last backslash, for
                                        // example "CORP\\svcacct" becomes "svcacct". If the retry
                                        // also fails, this is only logged and the search below
                                        // still runs with the last context built.
                                        if (!principalContext.ValidateCredentials(directoryAccount.Account, directoryAccount.PasswordDecrypted))
                                        {
                                            var accountName = directoryAccount.Account.Split('\\').Last();
                                            principalContext = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, accountName, directoryAccount.PasswordDecrypted);
                                            if (!principalContext.ValidateCredentials(accountName, directoryAccount.PasswordDecrypted))
                                            {
                                                _loggingService.CreateLog("Delete Computer", "User not validated to delete computer object (" + accountName + ")", _workspace.WorkSpId, _workspace.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminatePrimary");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Non-forest path: the global domain name and AD account
                                        // from the portal configuration, with the same fallback to
                                        // the bare account name if validation fails.
                                        principalContext = new PrincipalContext(ContextType.Domain, _config.FQDN, _config.ADUser, _config.ADPwdDecrypted);

                                        if (!principalContext.ValidateCredentials(_config.ADUser, _config.ADPwdDecrypted))
                                        {
                                            var accountName = _config.ADUser.Split('\\').Last();
                                            principalContext = new PrincipalContext(ContextType.Domain, _config.FQDN, accountName, _config.ADPwdDecrypted);
                                            if (!principalContext.ValidateCredentials(accountName, _config.ADPwdDecrypted))
                                            {
                                                _loggingService.CreateLog("Delete Computer", "User not validated to delete computer object (" + accountName + ")", _workspace.WorkSpId, _workspace.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminatePrimary");
                                                _amazonCoreService.WriteToFile("AS5849 User not validated to delete computer object  " + _workspace.DirectoryId + " " + DateTime.Now);
                                            }
                                        }

                                    }

                                    // The computer is looked up by the workspace's ComputerName. A
                                    // null result is logged as not found and is not treated as an
                                    // error.
                                    ComputerPrincipal computerObj = ComputerPrincipal.FindByIdentity(principalContext, _workspace.ComputerName);
                                    if (computerObj != null)
                                    {
                                        // Delete removes the object from the directory, and
                                        // Dispose then releases the principal.
                                        computerObj.Delete();
                                        computerObj.Dispose();

                                        //Log this activity
                                        _loggingService.CreateLog("Delete Computer", "Delete Computer Successful", _workspace.WorkSpId, _workspace.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminatePrimary");
                                        _amazonCoreService.WriteToFile("AS6649 Computer Object Deleted " + _workspace.ComputerName);

                                        // Intune retirement is only attempted after the AD
                                        // computer object has actually been deleted, and only when
                                        // Intune is enabled in configuration.
                                        if (_config.IntuneEnabled)
                                        {
                                            await _intuneDeviceService.RetireDeviceByComputerNameAsync(_workspace.ComputerName);
                                        }
                                    }
                                    else
                                    {
                                        _loggingService.CreateLog("Delete Computer", "Computer not found (" + _workspace.ComputerName + ")", _workspace.WorkSpId, _workspace.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminatePrimary");
                                        _amazonCoreService.WriteToFile("AS5333 Computer Object Not Found " + _workspace.ComputerName);
                                    }
                                }
                                catch (Exception ex) when (!ex.Message.Contains("Object reference not set to an instance of an object"))
                                {
                                    _amazonCoreService.WriteToFile("AS5338 Error Deleting Computer Object " + _workspace.ComputerName + " " + ex.Message);
                                    _loggingService.CreateErrorLog("Delete Computer Error (" + _workspace.ComputerName + "): " + ex.Message, "WorkSpaceTerminator", "TerminatePrimary", LoggingSeverity.Fatal, ex);
                                }
                            }
                        }
                        catch (Exception ex) when (!ex.Message.Contains("Object reference not set to an instance of an object"))
                        {
                            _amazonCoreService.WriteToFile("AS6671 Error Deleting Computer Object " + _workspace.ComputerName + " " + ex.Message);
                            _loggingService.CreateErrorLog("Delete Computer Error (" + _workspace.ComputerName + "): " + ex.Message, "WorkSpaceTerminator", "TerminatePrimary", LoggingSeverity.Error, ex);
                            return "Error Deleting Computer Object " + _workspace.ComputerName + " " + ex.Message;
                        }
                    }

                    // Database cleanup. Any exception here is swallowed, so the method still
                    // returns "OK" even if the row was not removed.
                    try
                    {
                        _reportService.LogDeletion(_workspace.WorkSpId, _workspace.Username);
                       
                        // The condition tests the terminated workspace's own flag, so this only
                        // finds a row when a primary is being terminated. The matched row then has
                        // its SecondaryWorkSpId cleared.
                        var secondaryWorkspace = await _db.DirectoryWorkspaces.Where(x => x.WorkSpId == _workspace.SecondaryWorkSpId && _workspace.SecondaryWorkSpace == false).FirstOrDefaultAsync();
                        if (secondaryWorkspace != null)
                        {
                            secondaryWorkspace.SecondaryWorkSpId = null;
                        }

                        // This must run before the row is removed and saved, because
                        // RemoveWorkSpaceLogs reloads the workspace by id from the database and
                        // returns without deleting anything if the row is already gone.
                        await RemoveWorkSpaceLogs(_workspace.DirectoryWorkspaceId);

                        // Only marks the row for deletion. The next line writes it together with
                        // the link cleared just above.
                        _db.DirectoryWorkspaces.Remove(_workspace);

                        await _db.SaveChangesAsync();
                       
                    }
                    catch
                    {

                    }
                }

                return status.HttpStatusCode.ToString();
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AS5896 error terminating workspace " + ex.Message + " " + DateTime.Now);
                _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceService", "TerminateWorkspace", LoggingSeverity.Fatal, ex);
                return "Bad Request";
            }
        }

        /// <summary>
        /// Terminates the secondary workspace that the bound row points to through
        /// SecondaryWorkSpId, and only a row flagged as secondary is accepted. If no such row
        /// exists, nothing happens. Unlike TerminatePrimary it returns nothing, does not check the
        /// API status and runs no group removal or Intune retirement.
        /// </summary>
        public async Task TerminateSecondary()
        {
            string initiatedBy = _username ?? "System";

            //Terminate
            var secondaryWs = await _db.DirectoryWorkspaces.Where(x => x.WorkSpId == _workspace.SecondaryWorkSpId && x.SecondaryWorkSpace == true).FirstOrDefaultAsync();

            if (secondaryWs != null)
            {
                try
                {
                    // The client uses the secondary's own account and region, which can differ
                    // from the primary's.
                    var amazonWorkspacesClient = await _amazonClientFactory.CreateWorkSpacesClient(secondaryWs.Account, secondaryWs.Region);

                    var terminateRequest = new List<TerminateRequest>
                                {
                                    new TerminateRequest
                                    {
                                        WorkspaceId = secondaryWs.WorkSpId
                                    }
                                };

                    var terminateWorkspacesRequest = new TerminateWorkspacesRequest
                    {
                        TerminateWorkspaceRequests = terminateRequest
                    };

                    // The response is not inspected, so cleanup below proceeds whatever status AWS
                    // returns. Only a thrown exception stops it, through the outermost catch.
                    await amazonWorkspacesClient.TerminateWorkspacesAsync(terminateWorkspacesRequest);

                    _reportService.LogCreation(secondaryWs.WorkSpId, secondaryWs.Username, Models.Enums.WorkspaceHistoryAction.Delete);

                    //Log this activity
                    _loggingService.CreateLog("System Process", "Terminate Secondary - Terminate WorkSpace by " + initiatedBy, _workspace.WorkSpId, _workspace.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminateSecondary");
                    _amazonCoreService.WriteToFile("AS7089 Terminate Secondary WorkSpace by " + initiatedBy + " " + secondaryWs.Username + " " + secondaryWs.WorkSpId + " " + DateTime.Now.ToString());

                    try
                    {
                        // Same computer-object deletion as in TerminatePrimary, but without
                        // exception filters. Every failure is logged and cleanup continues.
                        if (!_config.DisableDeleteComputerObject)
                        {
                            string computerOu = "";

                            var adAware = await _db.AWSAccounts.Where(x => x.AccountId == secondaryWs.Account).FirstOrDefaultAsync();

                            if (adAware.ADIntegrated)
                            {
                                var directoryAccount = await _db.DirectoryAccounts.Where(x => x.DirectoryId == secondaryWs.DirectoryId).FirstOrDefaultAsync();

                                if (directoryAccount == null)
                                {
                                    _amazonCoreService.WriteToFile("AS7106 Delete Computer Error AS5283 no account details " + secondaryWs.DirectoryId + " " + DateTime.Now);
                                    _loggingService.CreateLog("Delete Computer", $"Delete computer ({secondaryWs.ComputerName}) error no account details in directory ({secondaryWs.DirectoryId})", secondaryWs.WorkSpId, secondaryWs.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminateSecondary");
                                }

                                if (string.IsNullOrEmpty(computerOu))
                                {
                                    computerOu = directoryAccount?.DefaultOu;
                                }

                                // establish domain context
                                var principalContext = new PrincipalContext(ContextType.Domain, "");

                                try
                                {
                                    // Forest mode reads the domain and credentials from the
                                    // directory account. Unlike the primary path there is no
                                    // explicit check for a missing account first, so a null
                                    // account surfaces as an exception in the catch below.
                                    if (_config.Forest)
                                    {
                                        principalContext = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);

                                        // Retries with the name after the last backslash, as in
                                        // TerminatePrimary. If that also fails it is logged and
                                        // the search still runs.
                                        if (!principalContext.ValidateCredentials(directoryAccount.Account, directoryAccount.PasswordDecrypted))
                                        {
                                            var accountName = directoryAccount.Account.Split('\\').Last();
                                            principalContext = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, accountName, directoryAccount.PasswordDecrypted);
                                            if (!principalContext.ValidateCredentials(accountName, directoryAccount.PasswordDecrypted))
                                            {
                                                _loggingService.CreateLog("Delete Computer", "User not validated to delete computer object (" + accountName + ")", secondaryWs.WorkSpId, secondaryWs.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminateSecondary");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        principalContext = new PrincipalContext(ContextType.Domain, _config.FQDN, _config.ADUser, _config.ADPwdDecrypted);

                                        if (!principalContext.ValidateCredentials(_config.ADUser, _config.ADPwdDecrypted))
                                        {
                                            var accountName = _config.ADUser.Split('\\').Last();
                                            principalContext = new PrincipalContext(ContextType.Domain, _config.FQDN, accountName, _config.ADPwdDecrypted);
                                            if (!principalContext.ValidateCredentials(accountName, _config.ADPwdDecrypted))
                                            {
                                                _loggingService.CreateLog("Delete Computer", "User not validated to delete computer object (" + accountName + ")", secondaryWs.WorkSpId, secondaryWs.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminateSecondary");
                                                _amazonCoreService.WriteToFile("AS7144 User not validated to delete computer object  " + secondaryWs.DirectoryId + " " + DateTime.Now.ToString());
                                            }
                                        }
                                    }

                                    // A missing computer object is logged only. A found one is
                                    // deleted and disposed.
                                    ComputerPrincipal computerObj = ComputerPrincipal.FindByIdentity(principalContext, secondaryWs.ComputerName);
                                    if (computerObj != null)
                                    {
                                        computerObj.Delete();
                                        computerObj.Dispose();

                                        //Log this activity
                                        _loggingService.CreateLog("Delete Computer", "Delete Computer Successful", secondaryWs.WorkSpId, secondaryWs.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminateSecondary");
                                        _amazonCoreService.WriteToFile("AS71559 Computer Object Deleted " + secondaryWs.ComputerName);
                                    }
                                    else
                                    {
                                        _loggingService.CreateLog("Delete Computer", "Computer not found (" + secondaryWs.ComputerName + ")", secondaryWs.WorkSpId, secondaryWs.Username, initiatedBy, LoggingSeverity.Info, "WorkSpaceTerminator", "TerminateSecondary");
                                        _amazonCoreService.WriteToFile("AS7161 Computer Object Not Found " + secondaryWs.ComputerName);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    _amazonCoreService.WriteToFile("AS7166 Error Deleting Computer Object " + secondaryWs.ComputerName + " " + ex.Message);
                                    _loggingService.CreateErrorLog("Delete Computer Error (" + secondaryWs.ComputerName + "): " + ex.Message, "WorkSpaceTerminator", "TerminateSecondary", LoggingSeverity.Fatal, ex);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _amazonCoreService.WriteToFile("AS7174 Error Deleting Computer Object " + secondaryWs.ComputerName + " " + ex.Message);
                        _loggingService.CreateErrorLog("Delete Computer Error (" + secondaryWs.ComputerName + "): " + ex.Message, "WorkSpaceTerminator", "TerminateSecondary", LoggingSeverity.Fatal, ex);
                    }

                    // Same order as the primary path: log rows first, while the row still exists
                    // in the database, then remove the row and save. Errors are swallowed.
                    try
                    {
                        _reportService.LogDeletion(secondaryWs.WorkSpId, secondaryWs.Username);

                        await RemoveWorkSpaceLogs(secondaryWs.DirectoryWorkspaceId);
                       
                        _db.DirectoryWorkspaces.Remove(secondaryWs);
                       
                        await _db.SaveChangesAsync();
                      
                    }
                    catch
                    {

                    }
                }
                catch (Exception ex)
                {
                    _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceService", "TerminateWorkspace", LoggingSeverity.Fatal, ex);
                }
            }
        }

        /// <summary>
        /// Undoes auto-provisioned group membership for the bound workspace's user. It uses either
        /// Microsoft Graph or Active Directory, depending on the profile's UseEntra flag, and then,
        /// when an EIM secret is configured, sends an EIM entitlement removal. Every failure is
        /// only written to the file log, so termination never stops here.
        /// </summary>
        private async Task RemoveFromGroupMembership()
        {
            try
            {
                // The directory account supplies the NetBios domain and credentials for the Active
                // Directory branch. It is not used on the Graph path.
                var directoryAccount = await _db.DirectoryAccounts.Where(x => x.DirectoryId == _workspace.DirectoryId).FirstOrDefaultAsync();

                // Value is safe here only because TerminatePrimary calls this method after
                // checking ApProfileId for null.
                var profile = await _db.AutoProvision.FindAsync(_workspace.ApProfileId.Value);

                var workspaceUsername = _workspace.Username.Substring(_workspace.Username.LastIndexOf("\\") + 1);

                if(profile.UseEntra)
                {
                    // The group is found by name and the user by the workspace's email. Removal is
                    // then done by their Graph object ids.
                    var group = await _graphGroupService.GetGroupByNameAsync(profile.GroupName);
                    var workspaceUser = await _graphGroupService.GetUserByEmail(_workspace.Email);
                    await _graphGroupService.RemoveGroupMembersAsync(workspaceUser.Id, group.Id);
                }
                else
                {
                    try
                    {
                        // The context is created with the directory account's credentials and
                        // disposed by the using block after the group is saved.
                        using (var pc = new PrincipalContext(ContextType.Domain, directoryAccount.NetBios, directoryAccount.Account, directoryAccount.PasswordDecrypted))
                        {
                            var workspaceUser = UserPrincipal.FindByIdentity(pc, workspaceUsername);

                            var wsGroup = GroupPrincipal.FindByIdentity(pc, profile.GroupName);

                            // Removes the user from the group's member list by sAMAccountName.
                            // Nothing reaches the directory until Save below.
                            wsGroup.Members.Remove(pc, IdentityType.SamAccountName, workspaceUser.SamAccountName);

                            wsGroup.Save();
                        }

                        // Written only when the Active Directory removal finished without
                        // throwing.
                        _amazonCoreService.WriteToFile("AS6579 The terminated WorkSpace was Auto Provisioned and has now been removed from the group   " + profile.GroupName + " " + DateTime.Now.ToString());
                    }
                    catch (Exception ex)
                    {
                        _amazonCoreService.WriteToFile("AS6583 System could not remove Auto Previsioned Workspace user from Group and could be re provisioned   " + _workspace.Username + " error " + ex.Message + " " + DateTime.Now.ToString());
                    }
                }
               
                // The EIM step runs whether or not the group removal above succeeded, and only
                // when a secret name is configured.
                try
                {
                    if (!string.IsNullOrEmpty(_customSettings.EIMSecret))
                    {
                        // The EIM request uses the group name without its domain prefix, stripped
                        // the same way as the username.
                        var AdminGroup = profile.GroupName.Substring(profile.GroupName.LastIndexOf("\\") + 1);
                        _amazonCoreService.WriteToFile("AS70071 Request EIM Group removal " + workspaceUsername + " group name " + AdminGroup + " " + DateTime.Now);
                        await RemoveFromEIMGroup(workspaceUsername, AdminGroup);
                    }
                }
                catch
                {
                    _amazonCoreService.WriteToFile("AS7010 Error Removing from EIM group  " + profile.GroupName.Substring(profile.GroupName.LastIndexOf("\\") + 1) + " " + DateTime.Now.ToString());
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AS6589 System could not remove Auto Previsioned Workspace user from Group and could be re provisioned   " + _workspace.Username + " error " + ex.Message + " " + DateTime.Now.ToString());
            }
        }


        /// <summary>
        /// Deletes the monitoring, alert, stats and task rows tied to one workspace, inside a
        /// single transaction. ExecuteDeleteAsync sends the deletes straight to the database
        /// without loading or tracking rows, so these deletes are separate from the caller's later
        /// SaveChangesAsync. Failures are logged and not rethrown.
        /// </summary>
        public async Task RemoveWorkSpaceLogs(int id, CancellationToken ct = default)
        {
            try
            {
                // Only four columns are projected. The row must still exist in the database, which
                // is why callers run this before removing it.
                var workspace = await _db.DirectoryWorkspaces.Where(x => x.DirectoryWorkspaceId == id).Select(x => new { x.DirectoryWorkspaceId, x.WorkSpId, x.Username, x.ComputerName }).FirstOrDefaultAsync(ct);

                // An unknown id deletes nothing and writes no log.
                if (workspace is null) return;

                var instanceId = workspace?.ComputerName;
                var workspaceId = workspace?.WorkSpId;

                // Wraps every delete below so that they are committed together. Leaving through
                // the catch disposes the transaction without a commit, which rolls back the
                // deletes already made in this call.
                await using var tx = await _db.Database.BeginTransactionAsync(ct);

                // Compute alerts are keyed by the portal's numeric DirectoryWorkspaceId, not by
                // the AWS id or the computer name.
                await _db.ComputeAlerts.Where(x => x.WorkSpaceId == id).ExecuteDeleteAsync(ct);

                // The instance-keyed tables are matched by the computer name. A blank name skips
                // them all, so rows with an empty instance id are never matched.
                if (!string.IsNullOrWhiteSpace(instanceId))
                {
                    await _db.AnomalyMetricAggregates.Where(x => x.InstanceId == instanceId).ExecuteDeleteAsync(ct);
                    await _db.AnomalyAlerts.Where(x => x.InstanceId == instanceId).ExecuteDeleteAsync(ct);
                    await _db.WorkspaceStatsAgg15.Where(x => x.InstanceId == instanceId).ExecuteDeleteAsync(ct);
                    await _db.WorkspaceBaselines.Where(x => x.InstanceId == instanceId).ExecuteDeleteAsync(ct);
                    await _db.WorkspaceProcesses.Where(x => x.InstanceId == instanceId).ExecuteDeleteAsync(ct);
                    // Stats rows store the computer name in ComputeTypeName, so they are matched
                    // on that column.
                    await _db.Stats.Where(x => x.ComputeTypeName == instanceId).ExecuteDeleteAsync(ct);
                }

                // Portal tasks may reference the workspace by either the numeric row id or the AWS
                // workspace id, so both are matched.
                await _db.PortalTasks.Where(x => x.WorkSpaceDirectoryId == id || x.workspaceid == workspaceId).ExecuteDeleteAsync(ct);

                await tx.CommitAsync(ct);
                // Logged only after the commit, so this entry means that all of the deletes above
                // were applied.
                _loggingService.CreateLog("Remove Logs from Database", $"WorkSpace logs removed ({workspaceId})", workspaceId, workspace?.Username, "system", LoggingSeverity.Info, "AmazonWorkspaceLifecycleService", "RemoveWorkSpaceLogs");
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog("Error removing logs for Terminated WorkSpace", "AmazonWorkspaceLifecycleService", "RemoveWorkSpaceLogs", LoggingSeverity.Error, ex);
            }
        }

        /// <summary>
        /// Reads the named secret from AWS Secrets Manager and parses its JSON into EIMCredentials.
        /// The client is built with the SDK's default credentials and region, not through the
        /// factory used for WorkSpaces. Failures are logged and rethrown to the caller.
        /// </summary>
        private async Task<EIMCredentials> GetEIMSecret(string secretName)
        {
            var client = new AmazonSecretsManagerClient();

            var request = new GetSecretValueRequest
            {
                SecretId = secretName,
                VersionStage = "AWSCURRENT"
            };

            try
            {
                var response = await client.GetSecretValueAsync(request);
                string secret = response.SecretString;
                EIMCredentials clientCredentials = JsonConvert.DeserializeObject<EIMCredentials>(secret);
                return clientCredentials;
            }
            catch (Exception ex)
            {
                _loggingService.CreateErrorLog(ex.Message, "AmazonSupportService", "GetEIMSecret", LoggingSeverity.Fatal, ex);
                // Rethrown so RemoveFromEIMGroup stops before any HTTP call. The exception then
                // lands in RemoveFromGroupMembership's EIM catch.
                throw;
            }
        }

        /// <summary>
        /// Builds an application/x-www-form-urlencoded body. Keys and values are percent-escaped
        /// and joined with "&amp;", for example {"a b": "c&amp;d"} becomes "a%20b=c%26d". A null
        /// value makes Uri.EscapeDataString throw.
        /// </summary>
        string GetUrlEncodedFormData(Dictionary<string, string> formData)
        {
            var nameValuePairs = new List<string>();

            foreach (var kvp in formData)
            {
                var name = Uri.EscapeDataString(kvp.Key);
                var value = Uri.EscapeDataString(kvp.Value);
                nameValuePairs.Add($"{name}={value}");
            }

            return string.Join("&", nameValuePairs);
        }

        /// <summary>
        /// Two HTTP steps in order: first a form-encoded client-credentials request whose JSON
        /// reply supplies access_token, then a JSON entitlement-removal request that sends that
        /// token as a Bearer header. Each step has its own catch. If the first step fails, token
        /// stays empty and the second request is still sent.
        /// </summary>
        private async Task RemoveFromEIMGroup(string username, string groupname)
        {
            var secretName = _customSettings.EIMSecret;

            var clientCredentials = await GetEIMSecret(secretName);

            var grant_type = clientCredentials.EIMGrantType;
            var client_id = clientCredentials.EIMClientId;
            var client_secret = clientCredentials.EIMSecret;

            // Starts empty and is only set when the token response is successful.
            string token = string.Empty;

            try
            {
                using (var client = new HttpClient())
                {
                    // Set up the request message
                    var requestMessage = new HttpRequestMessage(HttpMethod.Post, clientCredentials.BearerTokenUrl);

                    // When the secret gives no token URL, the request is rebuilt against a fixed
                    // default endpoint.
                    if (string.IsNullOrEmpty(clientCredentials.BearerTokenUrl))
                    {
                        requestMessage = new HttpRequestMessage(HttpMethod.Post, "https://oauth2.identity.example/oauth2/v1/tokens/bearer");
                    }

                    requestMessage.Content = new StringContent("", Encoding.UTF8, "application/x-www-form-urlencoded");

                    // Create a form data object
                    var formData = new Dictionary<string, string>
                    {
                        { "grant_type", grant_type },
                        { "client_secret", client_secret },
                        { "client_id", client_id }
                    };

                    // Serialize form data to URL-encoded format string
                    string content = GetUrlEncodedFormData(formData);

                    // Set the Content property to a new StringContent object with the actual content
                    requestMessage.Content = new StringContent(content, Encoding.UTF8, "application/x-www-form-urlencoded");

                    // Send the request and get the response
                    var responseMessage = await client.SendAsync(requestMessage);

                    // Check if the request was successful (status code 200-299)
                    if (responseMessage.IsSuccessStatusCode)
                    {
                        string responseBody = await responseMessage.Content.ReadAsStringAsync();
                        _amazonCoreService.WriteToFile("AS11503 EIM Success " + DateTime.Now);

                        // The token is read from the access_token field of the JSON reply.
                        TokenResponse tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(responseBody);
                        token = tokenResponse.access_token;
                    }
                    else
                    {
                        // A non-success status is logged at Warning level. token stays empty and
                        // the second step still runs.
                        _amazonCoreService.WriteToFile("AS11509 EIM Error " + responseMessage.StatusCode.ToString() + " " + DateTime.Now);
                        _loggingService.CreateErrorLog($"EIM error: {responseMessage.StatusCode}", "AmazonWorkspaceLifecycleService", "RemoveFromEIMGroup", LoggingSeverity.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AS11515 EIM Error Fetching OAuth2 Token " + ex.Message + " " + DateTime.Now);
                _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceLifecycleService", "RemoveFromEIMGroup", LoggingSeverity.Fatal, ex);
            }


            try
            {
                // Runs even when the token step failed, in which case the Authorization header
                // carries "Bearer" with an empty token.
                using (var client = new HttpClient())
                {
                    // Set up the request message
                    var requestMessage = new HttpRequestMessage(HttpMethod.Post, clientCredentials.AccessTokenUrl);

                    // When the secret gives no access URL, a fixed default endpoint is used.
                    if (string.IsNullOrEmpty(clientCredentials.AccessTokenUrl))
                    {
                        requestMessage = new HttpRequestMessage(HttpMethod.Post, "https://identitylifecycle.identity.example/ils/v1/access");
                    }

                    requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    // A new GUID per call becomes the requestId, so a repeated call is sent as a
                    // separate request.
                    var newGuid = Guid.NewGuid().ToString();

                    // Only the method and the URI are logged here. The body is written to the file
                    // log separately below.
                    var requestSummary = requestMessage.Method + " " + requestMessage.RequestUri;
                    _amazonCoreService.WriteToFile("AS11534 EIM Request " + requestSummary + " " + DateTime.Now);
                    _loggingService.CreateErrorLog($"EIM Request: " + requestSummary, "AmazonWorkspaceLifecycleService", "RemoveFromEIMGroup", LoggingSeverity.Error);

                    // The body names the workspace user as both requester and target and asks for
                    // one entitlement, the group name, with the operation "remove". The values are
                    // inserted into the JSON text as they are.
                    string content = $@"{{
                        ""source"": ""Dorlafen"",
                        ""requestId"": ""{newGuid}"",
                        ""requesterLogin"": ""{username}"",
                        ""userLogin"": ""{username}"",
                        ""applicationName"": ""CloudPC"",
                        ""requestEntity"": {{
                            ""entitlements"": [{{
                                ""entitlementName"": ""{groupname}"",
                                ""operation"": ""remove""
                            }}]
                        }}
                    }}";

                    // The whole JSON body goes to the file log before sending.
                    _amazonCoreService.WriteToFile("AS11549 EIM RequestJson " + content.ToString() + " " + DateTime.Now);


                    requestMessage.Content = new StringContent(content, Encoding.UTF8, "application/json");

                    // Send the request and get the response
                    var responseMessage = await client.SendAsync(requestMessage);

                    // Check if the request was successful (status code 200-299)
                    if (responseMessage.IsSuccessStatusCode)
                    {

                        // On success the reply body is written to the file log. It is not parsed.
                        string responseBody = await responseMessage.Content.ReadAsStringAsync();
                        _amazonCoreService.WriteToFile("AS11559 EIM Remove Success " + responseBody + " " + DateTime.Now);
                        _loggingService.CreateErrorLog($"EIM Remove Success", "AmazonWorkspaceLifecycleService", "RemoveFromEIMGroup", LoggingSeverity.Error);

                    }
                    else
                    {
                        // A non-success status is only logged. No exception reaches
                        // RemoveFromGroupMembership.
                        _amazonCoreService.WriteToFile("AS11563 EIM remove Error " + responseMessage.StatusCode.ToString() + " " + DateTime.Now);
                        _loggingService.CreateErrorLog($"EIM Remove Error", "AmazonWorkspaceLifecycleService", "RemoveFromEIMGroup", LoggingSeverity.Fatal);
                    }
                }
            }
            catch (Exception ex)
            {
                _amazonCoreService.WriteToFile("AA11569 EIM Remove Error " + ex.Message + " " + DateTime.Now);
                _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceLifecycleService", "RemoveFromEIMGroup", LoggingSeverity.Fatal, ex);
            }
        }
    }
}
