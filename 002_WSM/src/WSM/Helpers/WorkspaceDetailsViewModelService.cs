/*
 * Builds the view model for a single workspace's detail page from the local workspace record,
 * configuration, AWS tags, tasks, efficiency figures, recent activity, Active Directory lookup and
 * usage statistics. BuildAsync returns a not-found result before any AWS call when the workspace
 * id is unknown. Otherwise it fills the base model and then runs the Apply steps in a fixed order,
 * each adding to the same model. The activity step can replace LastLogin, and the directory step
 * can change the in-memory workspace State. The directory and stats steps catch and log their own
 * errors, so a failure there still yields a model.
 */
using Services.AmazonWsm;
using System.DirectoryServices;
using Amazon.WorkSpaces;
using Amazon.WorkSpaces.Model;
using Models;
using Models.Dto;
using WSM.ViewModels.Workspaces;

namespace WSM.Helpers;

public class WorkspaceDetailsViewModelService
{
    private readonly IConfigurationService _configurationService;
    private readonly IWorkspacesService _workspacesService;
    private readonly IAmazonServiceFactory _amazonServiceFactory;
    private readonly ITaskService _taskService;
    private readonly ILoggingService _loggingService;

    public WorkspaceDetailsViewModelService(
        IConfigurationService configurationService,
        IWorkspacesService workspacesService,
        IAmazonServiceFactory amazonServiceFactory,
        ITaskService taskService,
        ILoggingService loggingService)
    {
        _configurationService = configurationService;
        _workspacesService = workspacesService;
        _amazonServiceFactory = amazonServiceFactory;
        _taskService = taskService;
        _loggingService = loggingService;
    }

    /// <summary>
    /// Configuration is read before the null check on the workspace, and its RDP, DameWare, MSRA
    /// and GeoLocation flags are copied straight onto the model.
    /// </summary>
    public async Task<WorkspaceDetailsViewModelResult> BuildAsync(int workspaceId)
    {
        var configuration = await _configurationService.GetConfiguration();
        var customSettings = await _configurationService.GetCustomSettings();
        var workspace = _workspacesService.GetWorkspace(workspaceId);

        if (workspace == null)
        {
            return WorkspaceDetailsViewModelResult.NotFoundResult();
        }

        var awsAccount = _configurationService.GetAwsAccount(workspace.Account);

        // The WorkSpaces client is created for the workspace's own account and region and is used
        // here only to read its tags.
        IAmazonWorkSpaces amazonWsClient = await _amazonServiceFactory.AmazonClientFactory.CreateWorkSpacesClient(workspace.Account, workspace.Region);
        DescribeTagsResponse tags = await _amazonServiceFactory.AmazonWorkspaceTaggingService.GetWorkSpaceTags(workspace.WorkSpId, workspace.Region, amazonWsClient, workspace.Account);

        var model = new ViewWorkspaceDetailsViewModel
        {
            ThisWorkspace = new WorkspacePropertiesDto(workspace),
            Tags = tags,
            WorkspaceTasks = await _taskService.Get(workspaceId),
            Rdp = configuration.RDP,
            DameWare = configuration.DameWare,
            MSRA = configuration.MSRA,
            BillingEfficiency = await _workspacesService.GetWorkSpaceBillingEfficiency(workspace.WorkSpId),
            PerformanceEfficiency = await _workspacesService.GetWorkSpacePerformanceEfficiency(workspace.WorkSpId),
            ProcessDate = DateTime.Now.Date,
            GeoLocationEnabled = configuration.GeoLocationEnabled,
            LastLogin = workspace.LastConnect
        };

        // The enrichment order matters: the activity step runs after LastLogin is set from
        // LastConnect so that it can replace that value, and the directory step sees the workspace
        // before stats are added.
        ApplyEncryptionDetails(model, workspace);
        ApplyRelatedWorkspace(model, workspace);
        await ApplyActivityAsync(model, workspace);
        await ApplyActiveDirectoryDetailsAsync(model, workspace, configuration, customSettings, awsAccount);
        await ApplyStatsAsync(model, workspace);

        return WorkspaceDetailsViewModelResult.Success(model);
    }

    /// <summary>
    /// Marks the workspace as encrypted and exposes its KMS key ARN only when both the root and
    /// user volumes are encrypted; with either one unencrypted the model keeps its defaults.
    /// </summary>
    private static void ApplyEncryptionDetails(ViewWorkspaceDetailsViewModel model, DirectoryWorkspace workspace)
    {
        if (!workspace.RootVolumeEncryptionEnabled || !workspace.UserVolumeEncryptionEnabled)
        {
            return;
        }

        model.Encrypted = true;
        model.KMSDetails = workspace.KmsArn;
    }

    /// <summary>
    /// Attaches the paired workspace named by SecondaryWorkSpId when that id is set and found
    /// locally; otherwise RelatedWorkspace is left unset.
    /// </summary>
    private void ApplyRelatedWorkspace(ViewWorkspaceDetailsViewModel model, DirectoryWorkspace workspace)
    {
        if (string.IsNullOrWhiteSpace(workspace.SecondaryWorkSpId))
        {
            return;
        }

        var secondaryWorkSpace = _workspacesService.GetWorkspaceByWorkSpId(workspace.SecondaryWorkSpId);
        if (secondaryWorkSpace == null)
        {
            return;
        }

        model.RelatedWorkspace = new WorkspacePropertiesDto(secondaryWorkSpace);
    }

    /// <summary>
    /// Loads seven days of activity by computer name, but only for workspaces with an OS version
    /// recorded. When any activity exists, LastLogin becomes the latest ActivityTime; the sort
    /// followed by Last gives the maximum.
    /// </summary>
    private async Task ApplyActivityAsync(ViewWorkspaceDetailsViewModel model, DirectoryWorkspace workspace)
    {
        if (string.IsNullOrWhiteSpace(workspace.OsVersion))
        {
            return;
        }

        var dateFrom = DateTime.Now.AddDays(-7);
        model.Activity = await _workspacesService.GetWorkspaceActivity(workspace.ComputerName, dateFrom);

        if (model.Activity.Any())
        {
            model.LastLogin = model.Activity.OrderBy(x => x.ActivityTime).Last().ActivityTime;
        }
    }

    /// <summary>
    /// Chooses DisplayName in this order: the raw username when forest lookup is off or the account
    /// is not AD-integrated, "Account Not Found" when the directory search finds no match, and
    /// otherwise the name from BuildDisplayName. Any exception during lookup falls back to the
    /// username and is logged.
    /// </summary>
    private async Task ApplyActiveDirectoryDetailsAsync(
        ViewWorkspaceDetailsViewModel model,
        DirectoryWorkspace workspace,
        PortalConfiguration configuration,
        CustomSettings customSettings,
        AWSAccount awsAccount)
    {
        try
        {
            if (!configuration.Forest)
            {
                // Fall back to the raw workspace username.
                model.DisplayName = workspace.Username;
                return;
            }

            if (!awsAccount.ADIntegrated)
            {
                model.DisplayName = workspace.Username;
                return;
            }

            DirectoryAccount domainAccount = await _configurationService.GetDirectoryAccountByDirectoryId(workspace.DirectoryId);
            bool userExists = await UserExistsInActiveDirectoryAsync(domainAccount, workspace.Username, configuration);

            if (!userExists)
            {
                // Only the in-memory workspace passed in is changed here; nothing in this method
                // saves it.
                workspace.State = awsAccount.ADIntegrated ? "ORPHANED" : "NOAD";
                model.DisplayName = "Account Not Found";
                return;
            }

            model.DisplayName = BuildDisplayName(workspace, customSettings);
        }
        catch (Exception ex)
        {
            model.DisplayName = workspace.Username;
            _loggingService.CreateErrorLog(
                message: "Error connecting to AD: " + ex.Message,
                file: nameof(WorkspaceDetailsViewModelService),
                function: nameof(ApplyActiveDirectoryDetailsAsync),
                severity: LoggingSeverity.Error,
                exception: ex);
        }
    }

    /// <summary>
    /// Binds to the domain's LDAP path with the stored directory account's credentials and searches
    /// for a user object with the matching samAccountName. It returns true when FindOne finds a
    /// result, and loads only that one attribute.
    /// </summary>
    private async Task<bool> UserExistsInActiveDirectoryAsync(DirectoryAccount domainAccount, string workspaceUsername, PortalConfiguration configuration)
    {
        var ldapServer = await GetLDAP(domainAccount.Domain, configuration);
        var samAccountName = GetSamAccountName(workspaceUsername);

        using (var directoryEntry = new DirectoryEntry(
                   ldapServer,
                   domainAccount.Account,
                   domainAccount.PasswordDecrypted))
        using (var searcher = new DirectorySearcher(directoryEntry)
        {
            Filter = "(&(objectCategory=user)(samAccountName=" + EscapeLdapFilterValue(samAccountName) + "))"
        })
        {
            searcher.PropertiesToLoad.Add("samaccountname");
            var searchResult = searcher.FindOne();
            return searchResult != null;
        }
    }

    private static string GetSamAccountName(string username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return string.Empty;
        }

        var separatorIndex = username.LastIndexOf("\\", StringComparison.Ordinal);
        return separatorIndex >= 0 ? username.Substring(separatorIndex + 1) : username;
    }

    /// <summary>
    /// Needs both given name and surname, else returns the username. With the flags: both on gives
    /// "Given Surname (username)", real name only gives the full name, username only gives the
    /// username, and both off also gives the full name.
    /// </summary>
    private static string BuildDisplayName(DirectoryWorkspace workspace, CustomSettings customSettings)
    {
        bool hasUserDetails = !string.IsNullOrWhiteSpace(workspace.GivenName) && !string.IsNullOrWhiteSpace(workspace.Surname);
        if (!hasUserDetails)
        {
            return workspace.Username;
        }

        var fullName = workspace.GivenName + " " + workspace.Surname;
        if (customSettings.DisplayRealName && customSettings.DisplayUsername)
        {
            return fullName + " (" + workspace.Username + ")";
        }

        if (customSettings.DisplayRealName && !customSettings.DisplayUsername)
        {
            return fullName;
        }

        if (!customSettings.DisplayRealName && customSettings.DisplayUsername)
        {
            return workspace.Username;
        }

        return fullName;
    }

    /// <summary>
    /// Loads the last seven days of stats, passed as -7, and their aggregate, then derives
    /// free-space percentages from the latest entry. For example, RootTotal 80 and RootAvailable 20
    /// give 100/80×20 = 25.00.
    /// </summary>
    private async Task ApplyStatsAsync(ViewWorkspaceDetailsViewModel model, DirectoryWorkspace workspace)
    {
        try
        {
            var stats = await _workspacesService.WorkspaceStats(workspace.ComputerName, -7);
            model.Stats = stats;
            model.AggStats = GraphingTools.AggregateStatData(stats);

            var latestStat = stats.LastOrDefault();
            if (latestStat == null)
            {
                return;
            }

            // The positive-total checks prevent division by zero; a volume with a zero total
            // leaves FreeC or FreeD at its default.
            if (latestStat.RootTotal > 0)
            {
                model.FreeC = Math.Round(100m / latestStat.RootTotal * latestStat.RootAvailable, 2);
            }

            if (latestStat.UserTotal > 0)
            {
                model.FreeD = Math.Round(100m / latestStat.UserTotal * latestStat.UserAvailable, 2);
            }
        }
        catch (Exception ex)
        {
            _loggingService.CreateErrorLog(
                message: "Error fetching stats: " + ex.Message,
                file: nameof(WorkspaceDetailsViewModelService),
                function: nameof(ApplyStatsAsync),
                severity: LoggingSeverity.Error,
                exception: ex);
        }
    }

    /// <summary>
    /// Escapes the characters that are special in LDAP search filters as backslash plus hex code,
    /// e.g. "a*b" becomes "a\2ab". The backslash is replaced first so the backslashes added by
    /// later replacements are not escaped again.
    /// </summary>
    private static string EscapeLdapFilterValue(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        return value
            .Replace("\\", "\\5c")
            .Replace("*", "\\2a")
            .Replace("(", "\\28")
            .Replace(")", "\\29")
            .Replace("\0", "\\00");
    }

    private async Task<string> GetLDAP(string searchDomain, PortalConfiguration configuration)
    {
        bool useLdaps = configuration.DisableLDAPs;
        return useLdaps
            ? "LDAP://" + searchDomain.Trim()
            : "LDAP://" + searchDomain.Trim() + ":636";
    }
}
