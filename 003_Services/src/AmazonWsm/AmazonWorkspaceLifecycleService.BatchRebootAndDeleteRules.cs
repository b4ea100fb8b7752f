/*
 * Reboots WorkSpaces on a schedule and decides, from configuration and connection dates, whether a
 * workspace qualifies for auto-delete. Both reboot methods read the first PortalConfiguration row,
 * select workspaces whose Reboothour equals the current local hour, and drop any tagged NoReboot
 * or rebooted less than about a day ago. The remaining workspaces are grouped by account and
 * region and sent in batches of up to 25. Available workspaces are rebooted at once; stopped
 * auto-stop workspaces are started first and a Hangfire job reboots them ten minutes later. The
 * auto-delete helpers are static predicates that read only their arguments and the clock.
 */
using Amazon.WorkSpaces.Model;
using Amazon.WorkSpaces;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;

namespace Services.AmazonWsm
{
  public partial class AmazonWorkspaceLifecycleService : IAmazonWorkspaceLifecycleService
  {
    /// <summary>
    /// Batch reboot Always On workspaces.
    /// </summary>
    private async Task BatchAutoRebootAllwaysOn(WsmContext db)
    {
      // Local time is read once, so every workspace in this run is matched against the same hour
      // (0 to 23).
      DateTime currentDateTime = DateTime.Now;
      int currentHour = currentDateTime.Hour;
      List<DirectoryWorkspace> rebootList = new List<DirectoryWorkspace>();

      try
      {
        // Only the first configuration row counts. If there is none, reading Reboot throws and the
        // outer catch logs it.
        PortalConfiguration config = db.PortalConfiguration.FirstOrDefault();

        if (config.Reboot)
        {

          // WorkspaceTags is loaded eagerly so the NoReboot check below runs against the loaded
          // tags.
          List<DirectoryWorkspace> dirWorkspaces = await db.DirectoryWorkspaces
         .Where(x => x.State == "AVAILABLE" && x.Reboothour == currentHour)
         .Include(x => x.WorkspaceTags)
         .ToListAsync();


          foreach (DirectoryWorkspace workspace in dirWorkspaces)
          {
            // A failure for one workspace is logged and the loop moves on to the next.
            try
            {
              // Check if workspace has NoReboot tag.
              // If so continue to next workspace
              if (workspace.WorkspaceTags.Any(y => y.TagName == "NoReboot")) continue;

              if (workspace.LastReboot != null)
              {
                currentDateTime = DateTime.Now;

                TimeSpan? ts = currentDateTime - workspace.LastReboot;
                // If the last reboot was at 02:00:00 yesterday and it is now 02:00:30, the gap is
                // 24h 0m 30s, which exceeds the cutoff, so the workspace is rebooted. A reboot at
                // 02:30 yesterday seen at 02:10 today gives 23h40m, so it is skipped.
                TimeSpan rebootCutOff = new TimeSpan(23, 59, 59);

                if (ts > rebootCutOff)
                {
                  rebootList.Add(workspace);
                }
              }
              else
              {
                // A workspace that has never been rebooted always qualifies.
                rebootList.Add(workspace);
              }

            }
            catch
            {
              _amazonCoreService.WriteToFile("AutoReboot Schedule Failed for " + workspace.WorkSpId + " " + DateTime.Now.ToString());
            }
          }

          // Accounts and regions are collected separately, so the loops below visit every account
          // and region pair. Pairs with no workspaces produce an empty list and no batches.
          List<string> rebootAccountList = rebootList.Select(x => x.Account).Distinct().ToList();
          List<string> regionList = rebootList.Select(x => x.Region).Distinct().ToList();

          foreach (string account in rebootAccountList)
          {
            foreach (string region in regionList)
            {
              List<DirectoryWorkspace> rebuildList = rebootList.Where((x) => x.Account == account && x.Region == region).ToList();

              // For example, 60 workspaces form batches of 25, 25 and 10.
              foreach (var batch in rebuildList.Chunk(25))
              {
                List<RebootRequest> rlist = new List<RebootRequest>();


                foreach (DirectoryWorkspace wsp in batch)
                {
                  rlist.Add(new RebootRequest
                  {
                    WorkspaceId = wsp.WorkSpId
                  });
                }


                // Each batch is awaited before the next one is sent.
                await RebootBatch(account, region, rlist);
              }
            }

          }

          _amazonCoreService.WriteToFile("AutoReboot completed " + DateTime.Now.ToString());

        }
      }
      catch (Exception ex)
      {
        // An exception here ends the whole run, so the completion message above is not written.
        _amazonCoreService.WriteToFile("AS5066 AutoReboot failed to complete " + ex.Message + DateTime.Now.ToString());
      }
    }

    private async Task BatchAutoRebootAutoStop(WsmContext db)
    {
      DateTime currentDateTime = DateTime.Now;
      int currentHour = currentDateTime.Hour;
      List<DirectoryWorkspace> rebootList = new List<DirectoryWorkspace>();

      try
      {
        PortalConfiguration config = db.PortalConfiguration.FirstOrDefault();

        if (config.Reboot)
        {

          // Only stopped auto-stop workspaces are chosen; the start and the delayed reboot below
          // act on these.
          List<DirectoryWorkspace> dirWorkspaces = await db.DirectoryWorkspaces
            .Where(x => x.RunningMode == "AUTO_STOP" && x.State == "STOPPED" && x.Reboothour == currentHour)
            .Include(x => x.WorkspaceTags)
            .ToListAsync();


          foreach (DirectoryWorkspace workspace in dirWorkspaces)
          {
            try
            {
              // Check if workspace has NoReboot tag.
              // If so continue to next workspace
              if (workspace.WorkspaceTags.Any(y => y.TagName == "NoReboot")) continue;

              if (workspace.LastReboot != null)
              {
                currentDateTime = DateTime.Now;

                TimeSpan? ts = currentDateTime - workspace.LastReboot;
                TimeSpan rebootCutOff = new TimeSpan(23, 59, 59);

                if (ts > rebootCutOff)
                {
                  rebootList.Add(workspace);
                }
              }
              else
              {
                rebootList.Add(workspace);
              }

            }
            catch
            {
              _amazonCoreService.WriteToFile("AutoReboot Schedule Failed for " + workspace.WorkSpId + " " + DateTime.Now.ToString());
            }
          }

          List<string> rebootAccountList = rebootList.Select(x => x.Account).Distinct().ToList();
          List<string> regionList = rebootList.Select(x => x.Region).Distinct().ToList();

          foreach (string account in rebootAccountList)
          {
            foreach (string region in regionList)
            {
              List<DirectoryWorkspace> rebuildList = rebootList.Where((x) => x.Account == account && x.Region == region).ToList();

              foreach (var batch in rebuildList.Chunk(25))
              {
                List<RebootRequest> rlist = new List<RebootRequest>();

                List<StartRequest> startrequestList = new List<StartRequest>();

                foreach (DirectoryWorkspace wsp in batch)
                {
                  rlist.Add(new RebootRequest
                  {
                    WorkspaceId = wsp.WorkSpId
                  });
                  startrequestList.Add(new StartRequest()
                  {
                    WorkspaceId = wsp.WorkSpId
                  });
                }

                // The returned status string is not checked, so the reboot is scheduled even if
                // the start call failed.
                await BatchStartWorkspace(account, region, startrequestList, db);

                // The ten-minute delay is counted from local time at scheduling. Hangfire stores
                // the call and its arguments and runs it later, outside this method.
                DateTime date = DateTime.Now.AddMinutes(10);

                BackgroundJob.Schedule(
                  () => RebootBatch(account, region, rlist), date);
              }
            }

            // This sits inside the account loop, so the message is written once per account.
            _amazonCoreService.WriteToFile("AutoReboot completed " + DateTime.Now.ToString());
          }
        }
      }
      catch (Exception ex)
      {
        _amazonCoreService.WriteToFile("AS5066 AutoReboot failed to complete " + ex.Message + DateTime.Now.ToString());
      }
    }

    /// <summary>
    /// Returns the enum name of the HTTP status, such as "OK", or "Bad Request" after an exception
    /// has been logged.
    /// </summary>
    private async Task<string> BatchStartWorkspace(string account, string region, List<StartRequest> workSpaces, WsmContext db)
    {
      try
      {
        IAmazonWorkSpaces client = await _amazonClientFactory.CreateWorkSpacesClient(account, region);
        StartWorkspacesRequest request = new StartWorkspacesRequest { StartWorkspaceRequests = workSpaces };
        var response =  await client.StartWorkspacesAsync(request);

        // Only the HTTP status is returned; per-workspace results in the response are not looked
        // at.
        return response.HttpStatusCode.ToString();
      }
      catch (Exception ex)
      {
        _loggingService.CreateErrorLog(ex.Message, "AmazonWorkspaceService", nameof(BatchStartWorkspace), LoggingSeverity.Error,
          ex);

        return "Bad Request";
      }
    }

    /// <summary>
    /// Validates that AutoDelete is enabled and all required settings are configured
    /// </summary>
    private static bool IsUsingAutoDelete(PortalConfiguration? configuration)
    {
      // A missing configuration or auto-delete being switched off both mean auto-delete is not in
      // use.
      if (configuration is null
        || !configuration.AutoDelete)
      {
        return false;
      }

      // Would not be configured to auto-delete if these settings were left empty
      if (configuration.AutoDeleteDays is null
        || configuration.AutoDeleteSafetyDays is null)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// True only when never-connected workspaces are excluded and this workspace has no
    /// LastConnect.
    /// </summary>
    private static bool IsExcludedBecauseNeverConnected(PortalConfiguration configuration
      , DirectoryWorkspace workspace)
    {
      if (configuration.AutoDeleteExcludeNotConnected
       && workspace.LastConnect == null)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// True while a never-connected workspace is still too young to delete. Age is counted in whole
    /// days, so one created 10.5 days ago with a threshold of 10 gives 10 and still returns true.
    /// </summary>
    private static bool HasNotReachedNeverConnectedDeleteThreshold(PortalConfiguration configuration, DirectoryWorkspace workspace, int terminateNeverConnectedDays)
    {
      if (!configuration.AutoDeleteExcludeNotConnected
        && workspace.LastConnect is null
        && workspace.CreateDate is not null
        && DateTime.Now.Subtract((DateTime)workspace.CreateDate).Days <= terminateNeverConnectedDays)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// Two separate tests can approve a never-connected workspace; the first ignores the exclude
    /// setting.
    /// </summary>
    private static bool IsSafeToTerminateWhenNotConnected(PortalConfiguration configuration, DirectoryWorkspace workspace, PortalTask taskToDeleteWorkSpace, int totalAutoDeleteDays, int terminateNeverConnectedDays)
    {
      // The workspace must have been created before the task's ActionDateTime minus
      // totalAutoDeleteDays. With 30 days, that means more than 30 days before the action time.
      // ActionDateTime.Value throws if it is null.
      if (workspace is not null
       && workspace.CreateDate is not null
       && workspace.LastConnect is null
       && workspace.CreateDate < taskToDeleteWorkSpace.ActionDateTime.Value.AddDays(-totalAutoDeleteDays))
      {
        return true;
      }

      // The same conditions as HasNotReachedNeverConnectedDeleteThreshold, but using > instead of
      // <=, so for a given workspace exactly one of the two is true.
      if (!configuration.AutoDeleteExcludeNotConnected
       && workspace.LastConnect is null
       && workspace.CreateDate is not null
       && DateTime.Now.Subtract((DateTime)workspace.CreateDate).Days > terminateNeverConnectedDays)
      {
        return true;
      }


      return false;
    }
  }
}
