/*
 * Holds a fixed, in-memory catalog of search entries. Each entry pairs a display name and
 * space-separated keywords with a destination URL, a category, an icon class and the permission
 * string needed to see it. The catalog is built once as a static list and has no lookup or
 * filtering logic of its own.
 */
using Models.Dto;

namespace WSM.Data
{
    /// <summary>
    /// Static class with no instance state; its only member is the shared list below.
    /// </summary>
    public static class SearchItemRepository
    {
        /// <summary>
        /// Eight entries: six Configuration, one Page and one Report. Five of the Configuration
        /// entries point at the same Settings page and differ only by a fragment naming a tab, such
        /// as #tb_ad. Two entries share the Display "WorkSpaces", so only Category and Url tell
        /// them apart. The readonly modifier fixes only the reference, so the list's contents can
        /// still be changed.
        /// </summary>
        public static readonly List<SearchItem> SearchItems =
        [
            new SearchItem { Category = "Configuration", Display = "Settings", SearchTerms = "settings config admin ", Description = "Configuration options for AWS and more", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings", RequiredPermission = "Permissions.Navigation.Configuration" },
            new SearchItem { Category = "Configuration", Display = "Cost Optimizer", SearchTerms = "aws cost optmiser optmizer optimisation optimization dry run bucket", Description = "Cost Optimizer configuration options", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings#tb_aws", RequiredPermission = "Permissions.Navigation.Configuration" },
            new SearchItem { Category = "Configuration", Display = "Active Directory", SearchTerms = "ad active directory directories forest", Description = "Active Directory configuration options", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings#tb_ad", RequiredPermission = "Permissions.Navigation.Configuration" },
            new SearchItem { Category = "Configuration", Display = "Version", SearchTerms = "update upgrade license", Description = "See version/license information, upgrade portal", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings#tb_licensing", RequiredPermission = "Permissions.Navigation.Configuration" },
            new SearchItem { Category = "Configuration", Display = "Portal & OpenID", SearchTerms = "portal openid proxy self service audit log", Description = "Configure portal components and OpenID", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings#tb_enterprise", RequiredPermission = "Permissions.Navigation.Configuration" },
            new SearchItem { Category = "Configuration", Display = "WorkSpaces", SearchTerms = "auto provision unhealthy reboot autostop delete tag", Description = "Configure WorkSpace fleet options", Icon = "fa-duotone fa-solid fa-gear", Url = "/Configuration/Settings#tb_workspaces", RequiredPermission = "Permissions.Navigation.Configuration" },

            new SearchItem { Category = "Page", Display = "WorkSpaces", SearchTerms = "compute type running mode instance", Description = "View WorkSpaces fleet details", Icon = "fa-duotone fa-solid fa-browser", Url = "/Workspaces", RequiredPermission = "Permissions.Navigation.Workspaces" },

            new SearchItem { Category = "Report", Display = "Cost Optimization", SearchTerms = "cost optmiser optmizer optimisation optimization dry run", Description = "View cost optimization report", Icon = "fa-duotone fa-solid fa-file-chart-column", Url = "/Report/CostEstimator", RequiredPermission = "Permissions.Navigation.Reports" }
        ];
    }
}
