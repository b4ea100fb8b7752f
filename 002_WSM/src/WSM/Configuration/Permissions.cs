/*
 * Holds the permission names as constants grouped in nested classes. Each value is Permissions,
 * the nested class name and the field name joined by dots, for example Permissions.Users.Create.
 * Because they are compile-time constants they can be used in attribute arguments, and because
 * const fields are public static fields each new one is listed with no further registration. A
 * role claim stores the value itself, so changing a value leaves claims that hold the old text
 * unequal to the policy name.
 */
namespace WSM;

/// <summary>
/// The permission policy names. Each value is a "Permission" role claim and an [Authorize(Policy = …)]
/// name (PermissionPolicyProvider, PermissionAuthorizationHandler). ClaimsHelper.GetAllPermissions lists
/// every public static field of each nested class, grouped by the nested class name.
/// </summary>
public static class Permissions
{
    /// <summary>
    /// Ten entries listed under Navigation. Navigation.Users, Navigation.Resources and
    /// Navigation.Configuration are different strings from the Users, Resources and Configuration
    /// groups below.
    /// </summary>
    public static class Navigation
    {
        public const string Workspaces = "Permissions.Navigation.Workspaces";
        public const string WorkspacesPools = "Permissions.Navigation.WorkspacesPools";
        public const string WorkspacesApplications = "Permissions.Navigation.WorkspacesApplications";
        public const string WorkspacesWeb = "Permissions.Navigation.WorkspacesWeb";
        public const string Users = "Permissions.Navigation.Users";
        public const string Reports = "Permissions.Navigation.Reports";
        public const string Resources = "Permissions.Navigation.Resources";
        public const string Configuration = "Permissions.Navigation.Configuration";
        public const string Security = "Permissions.Navigation.Security";
        public const string Admin = "Permissions.Navigation.Admin";
    }

    /// <summary>
    /// The largest group: fifteen separate values, so each action can be granted to a role on its
    /// own.
    /// </summary>
    public static class WorkSpace
    {
        public const string View = "Permissions.WorkSpace.View";
        public const string StopStart = "Permissions.WorkSpace.StopStart";
        public const string Restart = "Permissions.WorkSpace.Restart";
        public const string Rebuild = "Permissions.WorkSpace.Rebuild";
        public const string Restore = "Permissions.WorkSpace.Restore";
        public const string Terminate = "Permissions.WorkSpace.Terminate";
        public const string ChangeType = "Permissions.WorkSpace.ChangeType";
        public const string ChangeMode = "Permissions.WorkSpace.ChangeMode";
        public const string ChangeProtocol = "Permissions.WorkSpace.ChangeProtocol";
        public const string ChangeVolume = "Permissions.WorkSpace.ChangeVolume";
        public const string ChangeVirtualization = "Permissions.WorkSpace.ChangeVirtualization";
        public const string ChangeRebootTime = "Permissions.WorkSpace.ChangeRebootTime";
        public const string AddTags = "Permissions.WorkSpace.AddTags";
        public const string Migrate = "Permissions.WorkSpace.Migrate";
        public const string CopyImage = "Permissions.WorkSpace.CopyImage";
    }

    /// <summary>
    /// View and Create are distinct values, each granted on its own.
    /// </summary>
    public static class Users
    {
        public const string View = "Permissions.Users.View";
        public const string Create = "Permissions.Users.Create";
        public const string CopyWorkSpace = "Permissions.Users.CopyWorkSpace";
    }

    /// <summary>
    /// Two values; a role may hold one without the other.
    /// </summary>
    public static class AppStream
    {
        public const string EndSession = "Permissions.AppStream.EndSession";
        public const string EndProcess = "Permissions.AppStream.EndProcess";
    }

    /// <summary>
    /// A group with a single value, listed under Ec2.
    /// </summary>
    public static class Ec2
    {
        public const string Instances = "Permissions.Ec2.Instances";
    }

    /// <summary>
    /// Five values, one for each resource page name.
    /// </summary>
    public static class Resources
    {
        public const string Bundles = "Permissions.Resources.Bundles";
        public const string Directories = "Permissions.Resources.Directories";
        public const string Images = "Permissions.Resources.Images";
        public const string Regions = "Permissions.Resources.Regions";
        public const string EmailTemplates = "Permissions.Resources.EmailTemplates";
    }

    /// <summary>
    /// ApProfiles and ApProfilesReadonly are two separate strings; nothing in the values ranks one
    /// above the other.
    /// </summary>
    public static class Configuration
    {
        public const string Settings = "Permissions.Configuration.Settings";
        public const string Branding = "Permissions.Configuration.Branding";
        public const string Logging = "Permissions.Configuration.Logging";
        public const string CustomPassword = "Permissions.Configuration.CustomPassword";
        public const string FixedTags = "Permissions.Configuration.FixedTags";
        public const string ApProfiles = "Permissions.Configuration.ApProfiles";
        public const string ApProfilesReadonly = "Permissions.Configuration.ApProfilesReadonly";
        public const string ScheduleRebuild = "Permissions.Configuration.ScheduleRebuild";
        public const string ScheduleStart = "Permissions.Configuration.ScheduleStart";
        public const string RebootSchedules = "Permissions.Configuration.RebootSchedules";
    }

    /// <summary>
    /// Approve and Reject are separate values, so a role may hold one without the other.
    /// </summary>
    public static class OnboardingRequests
    {
        public const string Approve = "Permissions.OnboardingRequests.Approve";
        public const string Reject = "Permissions.OnboardingRequests.Reject";
    }
}
