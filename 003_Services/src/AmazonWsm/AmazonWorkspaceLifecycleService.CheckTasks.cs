/*
 * Runs one pass over every unfinished portal task and moves each one through a numbered step
 * machine. The steps create or copy an Active Directory user, request and tag an Amazon WorkSpace,
 * send notification emails, remove a stale computer object after a rebuild, reboot, or terminate
 * on schedule. CheckTasks opens a single database context, loads the portal settings and all
 * incomplete tasks, then tests a series of Step conditions in source order, so one pass can carry
 * a task through several steps. Progress is written to the tracked task rows through SaveChanges
 * on that shared context, and a step that cannot finish yet leaves the task open for the next
 * call. Errors inside one task are logged and the loop moves on; only failures outside the loop
 * make the method return false.
 */
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Azure.Core;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using NodaTime.Extensions;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Net;
using System.Threading.Channels;


namespace Services.AmazonWsm
{

        public partial class AmazonWorkspaceLifecycleService : IAmazonWorkspaceLifecycleService
        {
        /// <summary>
        /// Returns true when the pass finishes, including when no portal configuration exists. It
        /// returns false only when an exception escapes the per-task handling. A task that fails is
        /// recorded on its own row instead of failing the whole call.
        /// </summary>
        public async Task<bool> CheckTasks()
        {
            try
            {
                // One context serves the whole pass, and it tracks every task loaded below. Any
                // SaveChanges call therefore persists all pending edits on every task, not just
                // the one being worked on.
                using (WsmContext db = _contextFactory.CreateDbContext())
                {
                    // FirstOrDefaultAsync takes the first configuration row. With none, there are
                    // no AD settings to work with and the pass ends at once, reported as success.
                    var settings = await db.PortalConfiguration.FirstOrDefaultAsync();
                    if (settings == null)
                        return true;

                    // These values seed the AD work. netbios is overwritten from each task's
                    // directory account, and in forest mode ldapPath is replaced too and keeps
                    // that value for later tasks in the same pass.
                    string ldapPath = settings.DefaultUserOU;
                    string netbios = settings.NetBiosName;
                    // isForest selects, for new users, between the portal-wide default OU and the
                    // directory account's own OU.
                    bool isForest = settings.Forest;

                    // Tasks are read once at the start. Tasks added while the loop runs wait for
                    // the next call, and completed tasks are not loaded again.
                    var tasks = await db.PortalTasks.Where(x => x.Completed == false).ToListAsync();
                    // Plain-text trace line with the task count and the local time, alongside the
                    // structured log entry below.
                    _amazonCoreService.WriteToFile("AS 7485 " + tasks.Count.ToString() + " Tasks To Process " + DateTime.Now.ToString());
                    _loggingService.CreateLog("Task Processing Started", $"Task processing started. Tasks to process: {tasks.Count}", null, null, "System", LoggingSeverity.Info, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks));

                    // Each task passes through the Step checks in source order. Because a step
                    // sets the next Step value before the following check runs, a task can go from
                    // user creation to a WorkSpace request in one pass.
                    foreach (var task in tasks)
                    {
                        // Per-task guard: an exception anywhere below is logged and the loop
                        // continues with the next task. This task keeps whatever state was last
                        // saved.
                        try
                        {
                            // Finds the AWS account by the task's Account id. Its ADIntegrated
                            // flag gates the creation, notification, rebuild and reboot steps; the
                            // scheduled termination step further down sits outside that branch.
                            AWSAccount account = await db.AWSAccounts.FirstOrDefaultAsync(x => x.AccountId == task.Account);
                            if (account.ADIntegrated == true)
                            {
                                // The directory account for the task's DirectoryId supplies the
                                // NetBIOS domain name and the service credentials for every AD
                                // call on this task.
                                var directoryAccount = await db.DirectoryAccounts.FirstOrDefaultAsync(x => x.DirectoryId == task.DirectoryId);
                                // Replaces the settings value for this task and for the rest of
                                // the pass, so each task works against its own directory's domain.
                                netbios = directoryAccount.NetBios;
                                string account_user = directoryAccount.Account;
                                // The decrypted password is used only to bind the principal
                                // contexts for this task.
                                string account_password = directoryAccount.PasswordDecrypted;

                                // User creation starts only at step 0 and only when the task asks
                                // for a new user. It ends at step 3 on success, or with the task
                                // completed and a message on failure.
                                if (task.Step == 0 && task.CreateUser == true)
                                {
                                    string newUsername = netbios + @"\" + task.UserName;
                                    // Domain context bound with the directory account's
                                    // credentials. It serves the existence check, the source-user
                                    // lookup and, in copy mode, the re-read of the new account.
                                    PrincipalContext ctx = new PrincipalContext(ContextType.Domain, netbios, account_user, account_password);

                                    // In forest mode the default OU for new users comes from the
                                    // directory account's DefaultOu instead of the portal-wide
                                    // DefaultUserOU. The context is rebuilt from the same
                                    // directory account values.
                                    if (isForest)
                                    {
                                        netbios = directoryAccount.NetBios; account_user = directoryAccount.Account; account_password = directoryAccount.PasswordDecrypted;
                                        ctx = new PrincipalContext(ContextType.Domain, netbios, account_user, account_password);
                                        ldapPath = directoryAccount.DefaultOu;
                                        string domain = directoryAccount.NetBios;
                                    }

                                    // The existence check is the first network call to AD, so a
                                    // failure here is treated as a connection problem rather than
                                    // a missing user.
                                    try
                                    {
                                        UserPrincipal searchUser = UserPrincipal.FindByIdentity(ctx, newUsername);
                                        _amazonCoreService.WriteToFile("Check Username " + newUsername + " " + DateTime.Now.ToString());
                                        // A match means the logon name is taken. The task is
                                        // closed with a message instead of retried, because a
                                        // later pass would find the same account.
                                        if (searchUser != null)
                                        {
                                            task.message = "New Username Exists";
                                            task.Completed = true;
                                            task.CompletedDateTime = System.DateTime.Now;
                                            task.UpdateTime = System.DateTime.Now;
                                            _amazonCoreService.WriteToFile("Create User " + newUsername + " Failed - Already Exists " + DateTime.Now.ToString());
                                            // Persists the closed task before skipping to the next
                                            // one.
                                            db.SaveChanges();
                                            continue;
                                        }
                                    }
                                    catch
                                    {
                                        // The task row is not touched, so it stays at step 0 and
                                        // the whole creation is retried on the next call.
                                        _amazonCoreService.WriteToFile("Error Connecting to AD, Check DNS and Service Account " + DateTime.Now.ToString());
                                        continue;
                                    }

                                    // Copy mode builds the new user next to an existing account.
                                    // It gets the same container, home drive and group
                                    // memberships, and the same company and department when those
                                    // are set.
                                    if (task.CopyUser == true)
                                    {
                                        string sourceUsername = netbios + @"\" + task.UserToCopy;
                                        // The source is looked up in the same domain context and
                                        // in the same NETBIOS\name form as the new user.
                                        UserPrincipal sourceUser = UserPrincipal.FindByIdentity(ctx, sourceUsername);

                                        // A missing source leaves the task open at step 0, so it
                                        // is retried on every call until the source account is
                                        // found.
                                        if (sourceUser == null)
                                        {
                                            _amazonCoreService.WriteToFile("Source Account " + task.UserToCopy + " Not found " + DateTime.Now.ToString());
                                            continue;
                                        }

                                        DirectoryEntry auth_user_de = sourceUser.GetUnderlyingObject() as DirectoryEntry;
                                        // DirectoryEntry.Name is the source's relative name, so
                                        // removing it plus the comma leaves the parent container.
                                        // For example, "CN=Jo Smith,OU=Staff,DC=corp,DC=local"
                                        // with Name "CN=Jo Smith" gives
                                        // "OU=Staff,DC=corp,DC=local".
                                        string ldapPath_user = sourceUser.DistinguishedName.Replace(auth_user_de.Name + ",", "");

                                        string password = task.Password;
                                        // A context rooted at that container makes the Save below
                                        // create the new account in the source's OU.
                                        PrincipalContext newUserContext = new PrincipalContext(ContextType.Domain, netbios, ldapPath_user, account_user, account_password);
                                        string principalName = newUserContext.UserName;
                                        // The constructor sets the account name, password and
                                        // enabled state. The user principal name is the bare
                                        // UserName with no suffix. Null first name, surname or
                                        // email become empty strings, while Name and DisplayName
                                        // join first name and surname with a space.
                                        UserPrincipal newUser = new UserPrincipal(newUserContext, task.UserName, password, true)
                                        {
                                            UserPrincipalName = task.UserName,
                                            Name = task.FirstName + " " + task.Surname,
                                            GivenName = task.FirstName ?? string.Empty,
                                            Surname = task.Surname ?? string.Empty,
                                            DisplayName = task.FirstName + " " + task.Surname,
                                            EmailAddress = task.Email ?? string.Empty,
                                            HomeDrive = sourceUser.HomeDrive == null ? null : sourceUser.HomeDrive,
                                            SamAccountName = task.UserName,
                                            Enabled = true
                                        };

                                        try
                                        {
                                            // Save creates the object in AD. Step 2 and
                                            // UserCreated are saved right after, so the row shows
                                            // the account exists even if a later part of this
                                            // block fails.
                                            newUser.Save();
                                            // The log entry names both accounts and credits the
                                            // initiator, or "System" when none is recorded.
                                            _loggingService.CreateLog("User Copied from Task", $"New user {newUsername} copied from {sourceUsername} Task", null, newUsername, task.InitiatorEmail ?? "System", LoggingSeverity.Debug, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks));
                                            task.Step = 2;
                                            task.UserCreated = true;
                                            task.UpdateTime = System.DateTime.Now;
                                            await db.SaveChangesAsync();
                                            _amazonCoreService.WriteToFile("Create User " + newUsername + " Success " + DateTime.Now.ToString());

                                            // Copy group memberships
                                            Thread.Sleep(5000);
                                            // After a five-second blocking pause, each group of
                                            // the source is joined separately. Errors are
                                            // swallowed, so one group that cannot be changed does
                                            // not stop the others or fail the task.
                                            foreach (GroupPrincipal group in sourceUser.GetGroups())
                                            {
                                                try
                                                {
                                                    group.Members.Add(newUser);
                                                    group.Save();
                                                }
                                                catch { }
                                            }
                                            // The new account is read back by UserName through
                                            // UserPrincipalEx, which exposes Company and
                                            // Department for the attribute copy.
                                            var instertedUser = UserPrincipalEx.FindByIdentity(ctx, task.UserName);
                                            // Only non-empty values are copied, so a blank
                                            // attribute on the source leaves the new account's
                                            // value unset.
                                            if (!string.IsNullOrEmpty(sourceUser.GetProperty("company")))
                                            {
                                                instertedUser.Company = sourceUser.GetProperty("company");
                                            }
                                            if (!string.IsNullOrEmpty(sourceUser.GetProperty("department")))
                                            {
                                                instertedUser.Department = sourceUser.GetProperty("department");
                                            }
                                            // Commits the copied attributes. Reaching step 3 makes
                                            // the task eligible for the completion or WorkSpace
                                            // checks that follow in this same pass.
                                            instertedUser.Save();
                                            task.Step = 3;
                                            task.UpdateTime = System.DateTime.Now;
                                            await db.SaveChangesAsync();
                                        }
                                        catch (Exception e)
                                        {
                                            // Any failure after the constructor closes the task
                                            // with the full exception text, including failures
                                            // that occur after the account was saved. UserCreated
                                            // keeps whatever value was saved before the failure.
                                            task.Completed = true;
                                            task.CompletedDateTime = System.DateTime.Now;
                                            task.message = e.ToString();
                                            task.UpdateTime = System.DateTime.Now;
                                            await db.SaveChangesAsync();
                                            // File trace of the failure; the task is not retried.
                                            _amazonCoreService.WriteToFile("Create User " + newUsername + " Failed " + DateTime.Now.ToString());
                                            continue;
                                        }

                                    }
                                    else
                                    {
                                        // Without a source user, the target container is the
                                        // default OU, or the task's CreateOU when one is given.
                                        string domainUserPath = ldapPath;
                                        if (!String.IsNullOrEmpty(task.CreateOU))
                                        {
                                            // Every space is removed, not only leading and
                                            // trailing ones; for example "OU=Staff, DC=corp"
                                            // becomes "OU=Staff,DC=corp". A container name that
                                            // itself contains spaces changes as well.
                                            domainUserPath = task.CreateOU.Replace(" ", "").Trim();
                                        }

                                        // The context is rooted at the chosen container, so Save
                                        // creates the account there.
                                        PrincipalContext newUserContext = new PrincipalContext(ContextType.Domain, netbios, domainUserPath, account_user, account_password);

                                        // Unlike copy mode, null name and email fields are passed
                                        // through as they are, and no home drive or groups are
                                        // set.
                                        UserPrincipal newUser = new UserPrincipal(newUserContext, task.UserName, task.Password, true)
                                        {
                                            UserPrincipalName = task.UserName,
                                            Name = task.FirstName + " " + task.Surname,
                                            GivenName = task.FirstName,
                                            Surname = task.Surname,
                                            DisplayName = task.FirstName + " " + task.Surname,
                                            EmailAddress = task.Email,
                                            SamAccountName = task.UserName,
                                            Enabled = true
                                        };

                                        try
                                        {
                                            // Same two-stage progress as copy mode: step 2 once
                                            // the account exists, step 3 once company and
                                            // department are written.
                                            newUser.Save();
                                            _loggingService.CreateLog("User Created from Task", $"New user " + task.UserName + " created from Task", null, task.UserName, task.InitiatorEmail ?? "System", LoggingSeverity.Debug, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks));
                                            task.Step = 2;
                                            task.UserCreated = true;
                                            task.UpdateTime = System.DateTime.Now;
                                            await db.SaveChangesAsync();

                                            Thread.Sleep(5000);
                                            // After a five-second blocking pause, the account is
                                            // re-read through the new-user context, which is
                                            // rooted at the container it was created in.
                                            var instertedUser = UserPrincipalEx.FindByIdentity(newUserContext, task.UserName);
                                            // Company and Department come from the task itself
                                            // here, and each is written only when non-empty.
                                            if (!string.IsNullOrEmpty(task.Company))
                                            {
                                                instertedUser.Company = task.Company;
                                            }
                                            if (!string.IsNullOrEmpty(task.Department))
                                            {
                                                instertedUser.Department = task.Department;
                                            }
                                            instertedUser.Save();
                                            task.Step = 3;
                                            task.UpdateTime = System.DateTime.Now;
                                            await db.SaveChangesAsync();
                                        }
                                        catch (Exception e)
                                        {
                                            // The logon name was already checked at the start, so
                                            // an "already exists" error at this point is recorded
                                            // as a display-name clash. The file log suggests
                                            // changing the name.
                                            if (e.Message.Contains("The object already exists"))
                                            {
                                                _amazonCoreService.WriteToFile("Error the name already exists, try adding a middle intial or append a number to the surname for  " + task.UserName + " " + DateTime.Now.ToString());
                                                task.message = "Display Name Exists";
                                            }
                                            else
                                            {
                                                // Any other error is logged by message, and the task
                                                // keeps the full exception text.
                                                _amazonCoreService.WriteToFile("Error " + e.Message + " " + DateTime.Now.ToString());
                                                task.message = e.ToString();

                                            }
                                            // Both failure kinds close the task, so it is not
                                            // retried.
                                            task.Completed = true;
                                            task.CompletedDateTime = System.DateTime.Now;
                                            task.UpdateTime = System.DateTime.Now;
                                            await db.SaveChangesAsync();
                                            continue;
                                        }
                                    }
                                }

                                // A user-only task is finished as soon as the account reaches step
                                // 3.
                                if (task.Step == 3 && task.UserCreated == true && task.CreateWorkpace == false)
                                {
                                    task.Completed = true;
                                    task.CompletedDateTime = System.DateTime.Now;
                                    task.UpdateTime = System.DateTime.Now;
                                    await db.SaveChangesAsync();
                                    _amazonCoreService.WriteToFile("Created User " + task.UserName + " " + DateTime.Now.ToString());
                                    continue;
                                }

                                // A null workspaceid means no WorkSpace id has been stored for
                                // this task yet. The branch at step 3 with an id set takes over
                                // once one is.
                                if (task.Step == 3 && task.UserCreated == true && task.CreateWorkpace == true && task.workspaceid == null)
                                {
                                    // The directory row supplies the region for the client and the
                                    // registration code and alias for the local WorkSpace record.
                                    Models.Directory directory = await db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefaultAsync();
                                    Models.Bundle bundle = await db.Bundles.Where(x => x.BundleId == task.BundleId).FirstOrDefaultAsync();

                                    // With no matching bundle row, the task stays at step 3 and is
                                    // logged again on each call until the bundle exists.
                                    if(bundle == null) {
                                        _loggingService.CreateErrorLog("Bundle Name invalid " + task.BundleId + " for " + task.UserName, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks), LoggingSeverity.Error);
                                        continue;
                                    }

                                    //WorkSpace Step

                                    var taskClient = await _amazonClientFactory.CreateWorkSpacesClient(task.Account, directory.DirectoryRegion);

                                    // Only the running mode is taken from the task for the
                                    // WorkSpace properties.
                                    WorkspaceProperties prop = new WorkspaceProperties()
                                    {
                                        RunningMode = task.RunningMode,
                                    };

                                    var requests = new List<WorkspaceRequest>();

                                    // Either encryption flag switches to the encrypted form, which
                                    // sends both flags and the managed key alias. With neither
                                    // flag set, no encryption fields are sent.
                                    if (task.EncryptRoot || task.EncryptUser)
                                    {

                                        var workSpaceRequest = new WorkspaceRequest()
                                        {
                                            BundleId = task.BundleId,
                                            DirectoryId = task.DirectoryId,
                                            UserName = task.UserName,
                                            WorkspaceProperties = prop,
                                            RootVolumeEncryptionEnabled = task.EncryptRoot,
                                            UserVolumeEncryptionEnabled = task.EncryptUser,
                                            // DO not remove VolumeEncryptionKey Use One Amazon provide "alias/aws/workspaces"
                                            VolumeEncryptionKey = "alias/aws/workspaces"
                                        };
                                        requests.Add(workSpaceRequest);
                                    }
                                    else
                                    {
                                        var workSpaceRequest = new WorkspaceRequest()
                                        {
                                            BundleId = task.BundleId,
                                            DirectoryId = task.DirectoryId,
                                            UserName = task.UserName,
                                            WorkspaceProperties = prop
                                        };
                                        requests.Add(workSpaceRequest);
                                    }

                                    // One entry per task: the batch request always carries a
                                    // single WorkSpace here.
                                    CreateWorkspacesRequest new_workspace_request = new CreateWorkspacesRequest
                                    {
                                        Workspaces = requests
                                    };

                                    
                                    try
                                    {
                                        // An accepted WorkSpace appears in PendingRequests with
                                        // its new id; a rejected one appears in FailedRequests
                                        // with an error message.
                                        var response = await taskClient.CreateWorkspacesAsync(new_workspace_request);
                                        // The log entry uses the first pending WorkSpace id as its
                                        // resource reference.
                                        _loggingService.CreateLog("WorkSpace Created from Task", $"WorkSpace " + task.UserName + " created from Task", response.PendingRequests.FirstOrDefault().WorkspaceId, task.UserName, task.InitiatorEmail ?? "System", LoggingSeverity.Debug, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks));

                                        if (response.PendingRequests != null)
                                        {
                                            // The id is kept on the task so the tag request, the
                                            // local record lookup and the later readiness checks
                                            // can address the new WorkSpace.
                                            task.workspaceid = response.PendingRequests.FirstOrDefault().WorkspaceId;
                                        }

                                        // A rejected request closes the task with the first
                                        // failure's error message. This branch itself does not
                                        // save, so the changes stay tracked on the shared context.
                                        if (response.FailedRequests != null && response.FailedRequests.Count >= 1)
                                        {
                                            var errorCode = response.FailedRequests.FirstOrDefault();
                                            task.message = errorCode.ErrorMessage;
                                            task.Completed = true;
                                            task.CompletedDateTime = System.DateTime.Now;
                                            _amazonCoreService.WriteToFile("New WorkSpace Create Failed " + DateTime.Now.ToString());
                                        }
                                        else
                                        {
                                            // create Workspace record
                                            var workSpace = await db.DirectoryWorkspaces.Where(x => x.WorkSpId == task.workspaceid).FirstOrDefaultAsync();
                                            // A local record is added only when none exists for
                                            // this id, so a repeated pass does not add a duplicate
                                            // row. It starts in the Pending state, with the
                                            // bundle's compute type as both the original and the
                                            // current type.
                                            if (workSpace == null)
                                            {

                                                workSpace = new DirectoryWorkspace()
                                                {
                                                    Username = task.UserName,
                                                    Region = directory.DirectoryRegion,
                                                    DirectoryId = task.DirectoryId,
                                                    State = "Pending",
                                                    BundleId = task.BundleId,
                                                    OriginalType = bundle.ComputeType,
                                                    RegCode = directory.DirectoryCode,
                                                    RegCodeAlias = directory.ConnectionAlias,
                                                    RunningMode = task.RunningMode,
                                                    ComputeTypeName = bundle.ComputeType,
                                                    Updatetime = System.DateTime.Now,
                                                    Account = account.AccountId
                                                };
                                                db.DirectoryWorkspaces.Add(workSpace);
                                                // Saving here gives the new row its
                                                // DirectoryWorkspaceId, which the portal tag rows
                                                // below point to.
                                                await db.SaveChangesAsync();
                                            }
                                            // add tags

                                            List<TaskTag> taskTags = db.TaskTags.Where(x => x.TaskId == task.Id).ToList();
                                            // The task's tags are applied to the WorkSpace as AWS
                                            // tags in one request, then mirrored into the portal
                                            // Tags table.
                                            if (taskTags.Count > 0)
                                            {
                                                var tags = new List<Tag>();
                                                foreach (TaskTag ttag in taskTags)
                                                {
                                                    var workSpaceTag = new Tag
                                                    {
                                                        Key = ttag.TagName,
                                                        Value = ttag.TagValue
                                                    };
                                                    tags.Add(workSpaceTag);
                                                }

                                                // ResourceId is the WorkSpace id returned by the
                                                // create call.
                                                var tagRequest = new CreateTagsRequest
                                                {
                                                    ResourceId = task.workspaceid,
                                                    Tags = tags
                                                };

                                                // Waits synchronously on the asynchronous tag call.
                                                var response_tag = taskClient.CreateTagsAsync(tagRequest).GetAwaiter().GetResult();

                                                // Portal tag rows are written only after AWS returns
                                                // HTTP 200. Failures while saving them are ignored,
                                                // so the task still advances when the mirror fails.
                                                if (response_tag.HttpStatusCode == HttpStatusCode.OK)
                                                {
                                                    try
                                                    {
                                                        var addTags = new List<PortalTag>();
                                                        foreach (TaskTag taskTag in taskTags)
                                                        {
                                                            // add to the tags table
                                                            PortalTag nTag = new PortalTag()
                                                            {
                                                                DirectoryWorkspaceId = workSpace.DirectoryWorkspaceId,
                                                                TagName = taskTag.TagName,
                                                                TagValue = taskTag.TagValue
                                                            };
                                                            addTags.Add(nTag);
                                                        }
                                                        db.Tags.AddRange(addTags);
                                                        db.SaveChanges();

                                                    }
                                                    catch { }
                                                }
                                            }

                                            // Step 4 is set on the tracked task; this branch does
                                            // not save, so the change stays pending on the shared
                                            // context like the rest of the branch.
                                            task.UpdateTime = System.DateTime.Now;
                                            task.Step = 4; ;
                                            _amazonCoreService.WriteToFile("New WorkSpace Create " + task.workspaceid + " " + DateTime.Now.ToString());
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Any exception from the create call or the follow-up work
                                        // closes the task with the exception text.
                                        task.message = e.ToString();
                                        task.Completed = true;
                                        task.CompletedDateTime = System.DateTime.Now;
                                        task.UpdateTime = System.DateTime.Now;
                                        await db.SaveChangesAsync();
                                        _amazonCoreService.WriteToFile("New WorkSpace Create Failed " + DateTime.Now.ToString());
                                    }
                                }

                                // A task at step 3 that already carries a WorkSpace id moves to
                                // step 4 with WorkSpaceCreated set. That is the state both
                                // notification checks below require.
                                if (task.Step == 3 && task.UserCreated == true && task.CreateWorkpace == true && task.workspaceid != null)
                                {
                                    task.WorkSpaceCreated = true;
                                    task.Step = 4; ;
                                    await db.SaveChangesAsync();
                                }

                                // Notification path for tasks that did not create an AD user here.
                                // It completes once the WorkSpace reports ready; otherwise the
                                // task stays at step 4 and is checked again on the next call.
                                if (task.Step == 4 && task.Completed == false && task.CreateUser == false && task.CreateWorkpace == true && task.WorkSpaceCreated == true)
                                {

                                    _amazonCoreService.WriteToFile("AS 7840 Checking if new WorkSpace Created " + task.workspaceid + " " + DateTime.Now.ToString());
                                    _loggingService.CreateLog("WorkSpace Creation", $"Checking if new WorkSpace created " + task.workspaceid, task.workspaceid, task.UserName, task.InitiatorEmail ?? "System", LoggingSeverity.Info, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks));


                                    // Without an id there is nothing to check, and the task stays
                                    // as it is.
                                    if (!string.IsNullOrEmpty(task.workspaceid))
                                    {

                                        // The region for the readiness check comes from the task's
                                        // directory row.
                                        var directory = db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefault();

                                        if (await _amazonSupportService.GetWorkSpaceReady(task.workspaceid, task.Account, directory.DirectoryRegion) == true)
                                        {
                                            // The "@" test skips initiator values such as "System"
                                            // that are not mail addresses.
                                            if (!string.IsNullOrEmpty(task.InitiatorEmail) && task.InitiatorEmail.Contains("@"))
                                            {
                                                // initiator exists, is not system or invalid
                                                await _amazonWorkspaceCommunicationService.SendWorkSpaceCreated(task.InitiatorEmail, task.UserName, directory.DirectoryCode, task.workspaceid);
                                            }

                                            // send user email
                                            if (string.IsNullOrEmpty(task.Email))
                                            {
                                                // When the task has no email, the address and names
                                                // are taken from the AD account for the task's
                                                // directory. They become part of the task save that
                                                // follows a successful send.
                                                var createdUser = _activeDirectoryService.FindADUser(task.UserName, task.DirectoryId);
                                                if (createdUser != null)
                                                {
                                                    task.Email = createdUser.Email;
                                                    task.FirstName = createdUser.FirstName;
                                                    task.Surname = createdUser.LastName;
                                                }
                                                else{
                                                    // No address was found; the send below still runs
                                                    // with the empty address.
                                                    _loggingService.CreateLog("WorkSpace Creation", $"Task complete, WorkSpace created but no email found", task.workspaceid, task.UserName, task.InitiatorEmail ?? "System", LoggingSeverity.Debug, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks));

                                                }
                                            }

                                            // Only a successful send to the user completes the
                                            // task. On failure the task stays at step 4, so the
                                            // next pass sends the initiator message again before
                                            // retrying the user.
                                            if (await _amazonWorkspaceCommunicationService.SendWorkSpaceCreated(task.Email, task.UserName, directory.DirectoryCode, task.workspaceid))
                                            {
                                                _loggingService.CreateLog("WorkSpace Creation", $"Task complete, WorkSpace created and email sent to " + task.Email, task.workspaceid, task.UserName, task.InitiatorEmail ?? "System", LoggingSeverity.Debug, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks));

                                                task.WorkSpaceCreated = true;
                                                task.EmailSent = true;
                                                task.Completed = true;
                                                task.CompletedDateTime = System.DateTime.Now;
                                                task.UpdateTime = System.DateTime.Now;
                                                db.SaveChanges();
                                            }
                                            else
                                            {
                                                // The task remains open, and the readiness check and
                                                // sends are repeated on the next call.
                                                _loggingService.CreateErrorLog("Send email failed " + task.Email + " for " + task.workspaceid, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks), LoggingSeverity.Error);
                                            }
                                        }
                                        else
                                        {
                                            // Not ready yet; the task is left unchanged for the
                                            // next call.
                                            _amazonCoreService.WriteToFile("AS 7861 Unable to complete step 4, WorkSpace status is not available yet " + DateTime.Now.ToString());
                                        }
                                    }
                                }

                                // Notification path for tasks that also created the AD user. The
                                // message carries the task's initial password and a connect value.
                                if (task.Step == 4 && task.CreateUser == true && task.UserCreated == true && task.Completed == false && task.WorkSpaceCreated == true && task.CreateWorkpace == true && !string.IsNullOrEmpty(task.workspaceid))
                                {

                                    var dir = db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefault();

                                    // Same readiness check as the path above, with the region from
                                    // the task's directory.
                                    if (await _amazonSupportService.GetWorkSpaceReady(task.workspaceid, task.Account, dir.DirectoryRegion))
                                    {
                                        // send email to initiator, if it's a valid email        
                                        var workSpaceDirectory = db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefault();
                                        // Prefers the connection alias over the directory
                                        // registration code; for example, an empty ConnectionAlias
                                        // falls back to DirectoryCode.
                                        string connectMethod = string.IsNullOrEmpty(workSpaceDirectory.ConnectionAlias) ? workSpaceDirectory.DirectoryCode : workSpaceDirectory.ConnectionAlias;

                                        // The initiator copy goes out only for a mail-like
                                        // address. The user copy goes to task.Email whether or not
                                        // it is set.
                                        if (!string.IsNullOrEmpty(task.InitiatorEmail) && task.InitiatorEmail.Contains("@"))
                                        {
                                            // initiator exists, is not system or invalid
                                            _amazonCoreService.SendEmail(task.InitiatorEmail, task.UserName, task.DirectoryId, task.Password, connectMethod);
                                        }
                                        // send user email
                                        _amazonCoreService.SendEmail(task.Email, task.UserName, task.DirectoryId, task.Password, connectMethod);
                                        // The task is completed after both sends; no result from
                                        // SendEmail is checked here.
                                        task.WorkSpaceCreated = true;
                                        task.EmailSent = true;
                                        task.Completed = true;
                                        task.CompletedDateTime = System.DateTime.Now;
                                        task.UpdateTime = System.DateTime.Now;
                                        db.SaveChanges();
                                        _loggingService.CreateLog("WorkSpace Creation", $"Task complete, WorkSpace created", task.workspaceid, task.UserName, task.InitiatorEmail ?? "System", LoggingSeverity.Debug, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks));
                                    }
                                    else
                                    {
                                        // Not ready yet; the task remains at step 4 and is checked
                                        // again on the next call.
                                        _amazonCoreService.WriteToFile("Unable to complete step 4.2, WorkSpace not found " + DateTime.Now.ToString());
                                    }
                                }

                                // step 100 - delete computer object post rebuild
                                if (task.Step == 100 && task.Completed == false)
                                {
                                    // Step 100 deals with a rebuilt WorkSpace. When its computer
                                    // name now differs from originalcomputername, the AD computer
                                    // object with the old name is deleted and the task is closed.
                                    Models.Directory directory = db.Directories.Where(x => x.DirectoryId == task.DirectoryId).FirstOrDefault();
                                    // The client is built for the task's account and the
                                    // directory's region.
                                    var taskClient = await _amazonClientFactory.CreateWorkSpacesClient(task.Account, directory.DirectoryRegion);

                                    List<string> workspaceids = new List<string>();
                                    // DescribeWorkspaces is asked about this single id.
                                    workspaceids.Add(task.workspaceid);

                                    var wkRequest = new DescribeWorkspacesRequest()
                                    {
                                        WorkspaceIds = workspaceids
                                    };

                                    try
                                    {

                                        var response = await taskClient.DescribeWorkspacesAsync(wkRequest);
                                        // A name that differs from originalcomputername triggers
                                        // deletion of the object with the old name. An unchanged
                                        // name closes the task without deleting anything.
                                        if (response.Workspaces != null && response.Workspaces.FirstOrDefault().ComputerName != task.originalcomputername)
                                        {
                                            // Forest mode uses the task's directory account and
                                            // its Domain. Otherwise the portal-wide FQDN and AD
                                            // credentials are used.
                                            if (settings.Forest)
                                            {
                                                try
                                                {
                                                    var accnt = db.AWSAccounts.Where(x => x.AccountId == task.Account).FirstOrDefault();
                                                    // A missing account row counts as not integrated and
                                                    // skips the deletion.
                                                    if (accnt?.ADIntegrated ?? false)
                                                    {

                                                        // get the target directory
                                                        var computerObjectContext = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, directoryAccount.Account, directoryAccount.PasswordDecrypted);
                                                        // The stored account name is tried first. If the
                                                        // domain rejects it, the part after the last
                                                        // backslash is tried; for example "CORP\svc" becomes
                                                        // "svc".
                                                        if (!computerObjectContext.ValidateCredentials(directoryAccount.Account, directoryAccount.PasswordDecrypted))
                                                        {
                                                            string computerObjectUser = directoryAccount.Account.Split('\\').Last();
                                                            computerObjectContext = new PrincipalContext(ContextType.Domain, directoryAccount.Domain, computerObjectUser, directoryAccount.PasswordDecrypted);
                                                            // A second rejection is only logged. The lookup
                                                            // below still runs with that context, and any error
                                                            // it raises lands in the catch.
                                                            if (!computerObjectContext.ValidateCredentials(computerObjectUser, directoryAccount.PasswordDecrypted))
                                                            {
                                                                _loggingService.CreateErrorLog($"User not validated to delete computer object " + computerObjectUser + " for " + directoryAccount.Domain + " in account " + directoryAccount.Account, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks), LoggingSeverity.Error);

                                                            }
                                                        }

                                                        // Looks up the machine by its original name. No
                                                        // match means there is nothing to delete, and no
                                                        // error is raised.
                                                        var computer = ComputerPrincipal.FindByIdentity(computerObjectContext, task.originalcomputername);
                                                        if (computer != null)
                                                        {
                                                            // Delete the computer object

                                                            computer.Delete();
                                                            computer.Dispose();
                                                            _amazonCoreService.WriteToFile("Deleting Computer Object after rebuild " + task.originalcomputername);
                                                        }
                                                    }


                                                }
                                                catch (Exception e)
                                                {
                                                    // Deletion errors are logged but not rethrown, so
                                                    // the task is still closed below.
                                                    _loggingService.CreateErrorLog("Unable to delete computer object " + task.originalcomputername + ": " + e.Message, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks), LoggingSeverity.Error, e);
                                                    _amazonCoreService.WriteToFile("Error Deleting Computer Object AS7033 " + task.originalcomputername + " " + e.Message);
                                                }

                                            }
                                            else
                                            {
                                                // get the target directory
                                                try
                                                {
                                                    // Same credential fallback as the forest branch,
                                                    // using the portal settings' FQDN, ADUser and
                                                    // decrypted password.
                                                    var computerObjectContext = new PrincipalContext(ContextType.Domain, settings.FQDN, settings.ADUser, settings.ADPwdDecrypted);
                                                    if (!computerObjectContext.ValidateCredentials(settings.ADUser, settings.ADPwdDecrypted))
                                                    {
                                                        string computerObjectUser = settings.ADUser.Split('\\').Last();
                                                        computerObjectContext = new PrincipalContext(ContextType.Domain, settings.FQDN, computerObjectUser, settings.ADPwdDecrypted);
                                                        if (!computerObjectContext.ValidateCredentials(computerObjectUser, settings.ADPwdDecrypted))
                                                        {
                                                            _loggingService.CreateErrorLog("User not validated to delete computer object " + computerObjectUser + " for " + settings.FQDN, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks), LoggingSeverity.Error);

                                                        }
                                                    }

                                                    // No match is treated as nothing to remove.
                                                    var computer = ComputerPrincipal.FindByIdentity(computerObjectContext, task.originalcomputername);
                                                    if (computer != null)
                                                    {
                                                        // Delete the computer object

                                                        computer.Delete();
                                                        computer.Dispose();
                                                        _amazonCoreService.WriteToFile("Deleting Computer Object after rebuild " + task.originalcomputername);
                                                    }

                                                }
                                                catch (Exception e)
                                                {
                                                    // As in the forest branch, the error is logged and
                                                    // the task is still closed below.
                                                    _loggingService.CreateErrorLog("Unable to delete computer object " + task.originalcomputername + " :" + e.Message, nameof(AmazonWorkspaceLifecycleService), nameof(CheckTasks), LoggingSeverity.Error, e);
                                                    _amazonCoreService.WriteToFile("Error Deleting Computer Object AS7056 " + task.originalcomputername + " " + e.Message);
                                                }
                                            }
                                            // The task is closed with this message after either
                                            // branch, including when the deletion failed and was
                                            // only logged.
                                            task.message = "old computer object removed, " + task.originalcomputername;
                                            task.Completed = true;
                                            task.CompletedDateTime = System.DateTime.Now;
                                            task.UpdateTime = System.DateTime.Now;
                                            await db.SaveChangesAsync();
                                        }
                                        else
                                        {
                                            // The names match, so nothing is deleted and the task
                                            // is closed without a message.
                                            task.Completed = true;
                                            task.CompletedDateTime = System.DateTime.Now;
                                            task.UpdateTime = System.DateTime.Now;
                                            await db.SaveChangesAsync();
                                        }

                                    }

                                    catch (Exception e)
                                    {
                                        // Describe or save failures leave the task open at step
                                        // 100 with the error text, so it is tried again on the
                                        // next call.
                                        task.message = e.Message;
                                        task.Completed = false;
                                        task.UpdateTime = System.DateTime.Now;
                                        await db.SaveChangesAsync();
                                        _amazonCoreService.WriteToFile("Task Not Completed " + e.Message + " " + DateTime.Now.ToString());

                                    }
                                }


                                // step 200 - reboot workspace
                                if (task.Step == 200 && task.Completed == false)
                                {

                                    // Step 200 asks RebootWorkspace to restart the WorkSpace whose
                                    // portal row id is WorkSpaceDirectoryId.
                                    List<string> workspaceids = new List<string>();
                                    workspaceids.Add(task.workspaceid);

                                    var wkRequest = new DescribeWorkspacesRequest()
                                    {
                                        WorkspaceIds = workspaceids
                                    };

                                    try
                                    {
                                        // A null WorkSpaceDirectoryId makes .Value throw
                                        // InvalidOperationException, which the catch below records
                                        // like any other reboot error.
                                        await this.RebootWorkspace(task.WorkSpaceDirectoryId.Value);
                                    }
                                    catch (Exception e)
                                    {
                                        // Errors keep the task open with the message, ready for
                                        // another attempt on the next call.
                                        task.message = e.Message;
                                        task.Completed = false;
                                        task.UpdateTime = System.DateTime.Now;
                                        db.SaveChanges();
                                    }
                                }
                            }


                                // step 601 - terminate WorkSpace 

                                if (task.Step == 601 && task.Completed == false)
                                {
                                    // just to be sure, only terminate if date past
                                    if (task.ActionDateTime <= System.DateTime.Now)
                                    {
                                        // check if termination is blocked from Amazon WorkDocs Direcory or Managed Directory
                                        if (await _amazonValidationService.CheckWorkSpaceForLitigationHold(task.workspaceid) == false)
                                        {
                                            // Step 601 sits outside the AD-integrated branch, so
                                            // it runs for every account. Termination is attempted
                                            // only once ActionDateTime has passed and the
                                            // litigation-hold check returns false; otherwise the
                                            // task stays open and is checked again on each call.
                                            try
                                            {
                                                // TerminateWorkspace receives the portal row id and
                                                // the source string "Task".
                                                await this.TerminateWorkspace(task.WorkSpaceDirectoryId.Value, "Task");
                                                _amazonCoreService.WriteToFile("AS7626 WorkSpace Terminated from Scheduled Termination " + task.workspaceid + DateTime.Now.ToString());
                                                // Success closes the task with a fixed message and
                                                // the completion time.
                                                task.Completed = true;
                                                task.CompletedDateTime = System.DateTime.Now;
                                                task.UpdateTime = System.DateTime.Now;
                                                task.message = "Scheduled termination completed";
                                                await db.SaveChangesAsync();
                                            }
                                            catch (Exception e)
                                            {
                                                // A failed termination keeps the task open with the
                                                // error text, so it is attempted again on the next
                                                // call.
                                                task.message = e.Message;
                                                task.Completed = false;
                                                task.UpdateTime = System.DateTime.Now;
                                                await db.SaveChangesAsync();
                                                _amazonCoreService.WriteToFile("AS7626 WorkSpace Termination from Scheduled Termination failed " + task.workspaceid + " " + e.Message + " " + DateTime.Now.ToString());

                                            }
                                        }
                                    }
                                }


                        }
                        catch (Exception e)
                        {
                            // Only the WorkSpace id and the error message go to the file log. The
                            // task row is not changed here, so it is picked up again next call
                            // unless an earlier save closed it.
                            _amazonCoreService.WriteToFile("AS10091 " + task.workspaceid + " " + e.Message + " " + DateTime.Now.ToString());

                        }
                    }
                }
                // Reached after the context is disposed, once every loaded task has had its turn.
                _amazonCoreService.WriteToFile("Check Tasks Completed " + DateTime.Now.ToString());
                return true;
            }
            catch (Exception e)
            {
                // Only failures outside the per-task guard arrive here, such as opening the
                // context or reading the settings and task list. The full exception text is
                // logged, and false tells the caller the pass did not finish.
                _amazonCoreService.WriteToFile("Check Tasks Exception " + e.ToString() + DateTime.Now.ToString());
                return false;
            }
        }
    }
}
