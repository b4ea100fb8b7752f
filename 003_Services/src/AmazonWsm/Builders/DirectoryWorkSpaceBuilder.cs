/*
 * Copies AWS WorkSpaces data onto the portal's DirectoryWorkspace records. Create fills a new
 * record in full. Update always refreshes the timestamp, state and encryption flags, but copies
 * most other fields only when AWS reports a computer name. Both methods qualify the user name with
 * the domain and let the global auto-stop setting override the timeout.
 */
using Amazon.WorkSpaces;
using Models;

namespace Services.AmazonWsm.Builders
{
    public class DirectoryWorkSpaceBuilder
    {
        public void Create(DirectoryWorkspace newWorkspace, Amazon.WorkSpaces.Model.Workspace amazonWorkspace, PortalConfiguration settings, string domain, string registrationCode, string account, string endpoint)
        {
            // Core fields - same for both
            newWorkspace.WorkSpId = amazonWorkspace.WorkspaceId;
            newWorkspace.ComputerName = amazonWorkspace.ComputerName;
            newWorkspace.Username = string.IsNullOrEmpty(domain) ? amazonWorkspace.UserName :
                            amazonWorkspace.UserName.Contains("@") ? amazonWorkspace.UserName :
                            domain + "\\" + amazonWorkspace.UserName;
            newWorkspace.BundleId = amazonWorkspace.BundleId;
            newWorkspace.DirectoryId = amazonWorkspace.DirectoryId;
            newWorkspace.ErrorMessage = amazonWorkspace.ErrorMessage;
            newWorkspace.RunningMode = amazonWorkspace.WorkspaceProperties.RunningMode;
            newWorkspace.ComputeTypeName = amazonWorkspace.WorkspaceProperties.ComputeTypeName;
            newWorkspace.IpAddress = amazonWorkspace.IpAddress;
            newWorkspace.State = amazonWorkspace.State;
            // Both timestamps use local time from DateTime.Now.
            newWorkspace.Updatetime = DateTime.Now;
            newWorkspace.RegCode = registrationCode;
            newWorkspace.Region = endpoint;
            // Records the compute type at creation so later type changes can be compared with it.
            newWorkspace.OriginalType = amazonWorkspace.WorkspaceProperties.ComputeTypeName;
            newWorkspace.Account = account;
            newWorkspace.CreateDate = DateTime.Now;
            newWorkspace.RootVolume = amazonWorkspace.WorkspaceProperties.RootVolumeSizeGib;
            newWorkspace.UserVolume = amazonWorkspace.WorkspaceProperties.UserVolumeSizeGib;

            // Auto-stop for new workspaces
            if (settings.GlobalAST &&
                amazonWorkspace.WorkspaceProperties.RunningMode == "AUTO_STOP")
            {
                // Set only when the global switch is on and the workspace runs in AUTO_STOP.
                // Otherwise AutoStopMinutes is left unchanged.
                newWorkspace.AutoStopMinutes = settings.ASTimeout;
            }
        }


        /// <summary>
        /// Refreshes an existing record in place. Fields outside the computer-name block keep their
        /// stored values when AWS sends no computer name.
        /// </summary>
        public void Update(DirectoryWorkspace existingWorkspace, Amazon.WorkSpaces.Model.Workspace amazonWorkspace, PortalConfiguration settings, string domain, string registrationCode, string account, string endpoint)
        {
            existingWorkspace.Updatetime = DateTime.Now;
            existingWorkspace.State = amazonWorkspace.State;
            // AWS can report these flags as null, and null is stored as false.
            existingWorkspace.RootVolumeEncryptionEnabled = amazonWorkspace.RootVolumeEncryptionEnabled ?? false;       // Initially null from AWS
            existingWorkspace.UserVolumeEncryptionEnabled = amazonWorkspace.UserVolumeEncryptionEnabled ?? false;       // Initially null from AWS

            // Stores the raw AWS name. When a computer name is present, the qualified form below
            // replaces it.
            if (amazonWorkspace.UserName != null)
            {
                existingWorkspace.Username = amazonWorkspace.UserName;
            }

            // Serves as the test that AWS returned full details. Without a computer name, the bulk
            // copy, auto-stop and standby handling are all skipped.
            if (amazonWorkspace.ComputerName != null)
            {
                existingWorkspace.ComputerName = amazonWorkspace.ComputerName;

                existingWorkspace.Username = string.IsNullOrEmpty(domain) ? amazonWorkspace.UserName :
                            amazonWorkspace.UserName.Contains("@") ? amazonWorkspace.UserName : // sometimes we get full o365 email
                            domain + "\\" + amazonWorkspace.UserName;
                existingWorkspace.IpAddress = amazonWorkspace.IpAddress;
                existingWorkspace.WorkSpId = amazonWorkspace.WorkspaceId;
                existingWorkspace.BundleId = amazonWorkspace.BundleId;

                existingWorkspace.ErrorMessage = amazonWorkspace.ErrorMessage;
                existingWorkspace.RunningMode = amazonWorkspace.WorkspaceProperties.RunningMode;
                existingWorkspace.ComputeTypeName = amazonWorkspace.WorkspaceProperties.ComputeTypeName;
                existingWorkspace.State = amazonWorkspace.State;
                existingWorkspace.Updatetime = DateTime.Now;
                existingWorkspace.RegCode = registrationCode;
                existingWorkspace.Region = endpoint;
                existingWorkspace.RootVolume = amazonWorkspace.WorkspaceProperties.RootVolumeSizeGib;
                existingWorkspace.UserVolume = amazonWorkspace.WorkspaceProperties.UserVolumeSizeGib;
                existingWorkspace.Account = account;
                // A first protocol of WSP is shown as "DCV (WSP)", and any other first protocol is
                // copied unchanged. An empty list yields null.
                existingWorkspace.Protocol = (amazonWorkspace.WorkspaceProperties.Protocols.FirstOrDefault() == "WSP") ? "DCV (WSP)" : amazonWorkspace.WorkspaceProperties.Protocols.FirstOrDefault();
                existingWorkspace.OsVersion = amazonWorkspace.WorkspaceProperties.OperatingSystemName;

                // Filled only once, so it keeps the first compute type ever seen.
                if (existingWorkspace.OriginalType == null)
                {
                    existingWorkspace.OriginalType = amazonWorkspace.WorkspaceProperties.ComputeTypeName;
                }
                if (amazonWorkspace.WorkspaceProperties.RunningMode == RunningMode.AUTO_STOP)
                {
                    // Takes the timeout AWS reports, using 0 when AWS gives none.
                    existingWorkspace.AutoStopMinutes = amazonWorkspace.WorkspaceProperties.RunningModeAutoStopTimeoutInMinutes ?? 0;
                }

                // Auto-stop
                if (settings.GlobalAST &&
                    amazonWorkspace.WorkspaceProperties.RunningMode == "AUTO_STOP")
                {
                    // When the global switch is on, the portal timeout replaces the AWS value read
                    // just above.
                    existingWorkspace.AutoStopMinutes = settings.ASTimeout;
                }

                if (settings.GlobalAST &&
                    amazonWorkspace.WorkspaceProperties.RunningMode == "AUTO_STOP")
                {
                    existingWorkspace.AutoStopMinutes = settings.ASTimeout;
                }

                // Standby workspace detection
                if (amazonWorkspace.RelatedWorkspaces != null &&
                    amazonWorkspace.RelatedWorkspaces.Any())
                {
                    // Only the first related workspace is examined. A STANDBY relation marks this
                    // record as the primary that points to its standby. Any other relation marks
                    // it as the secondary, and the related id is stored in both cases.
                    if (amazonWorkspace.RelatedWorkspaces.FirstOrDefault().Type == "STANDBY")
                    {
                        existingWorkspace.SecondaryWorkSpId = amazonWorkspace.RelatedWorkspaces.FirstOrDefault().WorkspaceId;
                        existingWorkspace.SecondaryWorkSpace = false;
                    }
                    else
                    {
                        existingWorkspace.SecondaryWorkSpId = amazonWorkspace.RelatedWorkspaces.FirstOrDefault().WorkspaceId;
                        existingWorkspace.SecondaryWorkSpace = true;
                    }
                }
                else if (amazonWorkspace.State != "PENDING")
                {
                    // Clear if not pending and no related workspaces
                    existingWorkspace.SecondaryWorkSpId = null;
                }
            }

            // Ensure CreateDate is set for existing workspaces
            if (existingWorkspace.CreateDate == null)
            {
                // Backfills a creation date for records that never had one. The current time is
                // used, not the workspace's real creation time.
                existingWorkspace.CreateDate = DateTime.Now;
            }
        }
    }
}
