/*
 * Renders the WorkSpaces service limits report as an HTML page whose model carries a flat list of
 * quota metrics. ExecuteAsync first builds the sorted list of compute types, which become the
 * table's column pairs, and groups the metrics into one row per account and region. It then writes
 * a two-row header. For each group it writes one cell pair per compute type: the quota limit and
 * the rounded percentage used, or grey dashes when the group has no metric of that type.
 * GetUsageCssClass picks each pair's colour from the same usage figure, and the injected
 * _localizer supplies the translated heading.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Localization;
    using System.Net;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Security.Claims;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

#line default
#line hidden
#nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"a0ca369bb9241fadcc9326f2f76c44c8ba73924c060f49a4e6b5ab860d17e268", @"/Views/Report/WorkspaceQuotas.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Report/WorkspaceQuotas.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Report_WorkspaceQuotas : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<WSM.ViewModels.Reports.WorkspaceQuotasViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Builds the whole page in one pass. Every loop walks computeTypes in the same order, so
        /// the header cells and each row's cells line up column for column. Model.Quotas is
        /// dereferenced directly, so the model and its list must be non-null. An empty list yields
        /// a table with only the Account and Region headers and no body rows.
        /// </summary>
        public override async Task ExecuteAsync()
        {
#nullable restore
#line (1,4)-(1,63) 1 "/Views/Report/WorkspaceQuotas.cshtml"
  
    // The title, navigation key and CollpaseSecondaryBar flag are stored before any markup is
    // written, so anything rendered after this body, such as a layout, can read them.
    ViewData["Title"] = "WorkSpace Service Limits";
    ViewData["Navigation"] = "Report-WorkspaceServiceLimits";
    ViewBag.CollpaseSecondaryBar = "on";

    // Sets the column set for the whole table: null or blank compute types are dropped, duplicates
    // collapsed and the rest sorted. For example, metrics typed STANDARD, PERFORMANCE, STANDARD
    // and an empty string give the two columns PERFORMANCE and STANDARD.
    var computeTypes = Model.Quotas
        .Select(x => x.ComputeType)
        .Where(x => !string.IsNullOrWhiteSpace(x))
        .Distinct()
        .OrderBy(x => x)
        .ToList();

    // Makes one group per distinct Account and Region pair, ordered by account and then by region.
    // Each group becomes one table row and may hold metrics for several compute types.
    var grouped = Model.Quotas
        .GroupBy(x => new { x.Account, x.Region })
        .OrderBy(x => x.Key.Account)
        .ThenBy(x => x.Key.Region)
        .ToList();

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n<h1 class=\"mb-10\">\r\n    ");
#nullable restore
#line (23,5)-(23,56) 1 "/Views/Report/WorkspaceQuotas.cshtml"
// The heading text is whatever _localizer.GetKey returns, so it can differ from the literal title
// stored in ViewData above.
Write(_localizer.GetKey("WorkSpace Service Limits"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n    <span class=\"badge badge-info fs-1\">");
#nullable restore
#line (24,42)-(24,50) 1 "/Views/Report/WorkspaceQuotas.cshtml"
// The badge counts account and region rows, not individual quota metrics.
Write(grouped.Count);

#line default
#line hidden
#nullable disable
            // Static guidance text, then the first header row. Account and Region span both header
            // rows, so the per-type headings below can sit over two-column groups.
            WriteLiteral("</span>\r\n</h1>\r\n\r\n<div class=\"d-flex row\">\r\n    <div class=\"w-800px\">\r\n        <div class=\"card hoverable mb-5\">\r\n            <div class=\"card-body\">\r\n                <p>To use this report you will need to add a predefined policy to the WorkSpaces Manager role called \"ServiceQuotasReadOnlyAccess\"</p>\r\n                <p>You can also create your own policy and limit the resources to just the \"workspaces\" service.</p>\r\n                <p class =\"mb-0 fw-bold\">STANDARD definition = VALUE, STANDARD, PERFORMANCE, POWER and POWERPRO WorkSpaces (combined)</p>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<div class=\"card\">\r\n    <div class=\"card-body\">\r\n        <div class=\"table-responsive\">\r\n            <table class=\"table dt-table table-row-bordered align-middle\">\r\n                <thead>\r\n                    <tr class=\"fw-bold text-gray-800\">\r\n                        <th rowspan=\"2\">Account</th>\r\n                        <th rowspan=\"2\">Region</th>\r\n\r\n");
#nullable restore
#line (48,32)-(48,49) 1 "/Views/Report/WorkspaceQuotas.cshtml"
 // Each compute type gets one heading spanning two columns, matching the Service Limit and % Used
 // pair written for it in the second header row and in every body row.
 foreach (var computeType in computeTypes)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <th colspan=\"2\" class=\"text-center\">");
#nullable restore
#line (50,67)-(50,84) 1 "/Views/Report/WorkspaceQuotas.cshtml"
                                                             Write(computeType);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n");
#nullable restore
#line 51 "/Views/Report/WorkspaceQuotas.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </tr>\r\n                    <tr class=\"fw-bold text-gray-800\">\r\n");
#nullable restore
#line (54,32)-(54,49) 1 "/Views/Report/WorkspaceQuotas.cshtml"
 // Must iterate the same list in the same order as the loop above, so each Service Limit and %
 // Used pair falls under its compute type heading.
 foreach (var computeType in computeTypes)
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <th class=\"text-center\">Service Limit</th>\r\n                            <th class=\"text-center\">% Used</th>\r\n");
#nullable restore
#line 58 "/Views/Report/WorkspaceQuotas.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </tr>\r\n                </thead>\r\n                <tbody>\r\n");
#nullable restore
#line (63,28)-(63,50) 1 "/Views/Report/WorkspaceQuotas.cshtml"
 foreach (var row in grouped)
                    {

#line default
#line hidden
#nullable disable
#nullable restore
#line (65,1)-(70,56) 1 "/Views/Report/WorkspaceQuotas.cshtml"
                          
                        // Indexes this group's metrics by compute type for the per-column lookups;
                        // blank types are skipped because they have no column. If a group holds
                        // two metrics with the same compute type, ToDictionary throws, so the data
                        // must keep at most one metric per type for each account and region.
                        var byComputeType = row
                            .Where(x => !string.IsNullOrWhiteSpace(x.ComputeType))
                            .ToDictionary(x => x.ComputeType, x => x);


#line default
#line hidden
#nullable disable
            WriteLiteral("                        <tr>\r\n                            <td>");
#nullable restore
#line (71,33)-(71,54) 1 "/Views/Report/WorkspaceQuotas.cshtml"
// Account and Region come from the group key, so they are the same for every metric in this row.
Write(row.Key.Account);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                            <td>");
#nullable restore
#line (72,33)-(72,49) 1 "/Views/Report/WorkspaceQuotas.cshtml"
Write(row.Key.Region);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n\r\n");
#nullable restore
#line (75,36)-(75,53) 1 "/Views/Report/WorkspaceQuotas.cshtml"
 foreach (var computeType in computeTypes)
                            {

#line default
#line hidden
#nullable disable
#nullable restore
#line (77,1)-(80,46) 1 "/Views/Report/WorkspaceQuotas.cshtml"
                                  
                                    // When the group has no metric for this column, TryGetValue
                                    // leaves metric null, and the pair renders as grey dashes.
                                    byComputeType.TryGetValue(computeType, out var metric);
                                    var cellClass = GetUsageCssClass(metric);
                                    // The null check short-circuits before any member access, and
                                    // a zero limit shows 0 instead of a figure derived from
                                    // PercentageFree. Otherwise usage is 100 minus the free
                                    // percentage, rounded to one decimal: 12.34 free gives 87.66,
                                    // shown as 87.7.
                                    var percentUsed = metric == null || metric.QuotaLimit == 0 ? 0 : Math.Round(100 - metric.PercentageFree, 1);

#line default
#line hidden
#nullable disable
#nullable restore
#line 80 "/Views/Report/WorkspaceQuotas.cshtml"
                                     // Both branches write exactly two cells, so every row keeps
                                     // the column count set by the header.
                                     if (metric == null)
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <td class=\"text-gray-400 text-center\">-</td>\r\n                                    <td class=\"text-gray-400 text-center\">-</td>\r\n");
#nullable restore
#line 83 "/Views/Report/WorkspaceQuotas.cshtml"
                                    }
                                    else
                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <td");
            // The class attribute joins cellClass and text-center with a space, so the limit cell
            // carries the usage colour as well as the centring.
            BeginWriteAttribute("class", " class=\"", 4025, "\"", 4056, 2);
            WriteAttributeValue("", 4033, 
#nullable restore
#line 85 "/Views/Report/WorkspaceQuotas.cshtml"
cellClass

#line default
#line hidden
#nullable disable
            , 4033, 11, false);
            WriteAttributeValue(" ", 4044, "text-center", 4045, 12, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line (85,73)-(85,93) 1 "/Views/Report/WorkspaceQuotas.cshtml"
// The limit is written as stored; only the percentage column is rounded.
Write(metric.QuotaLimit);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td");
            // Uses the same class value as the limit cell, so both cells of a pair share one
            // colour.
            BeginWriteAttribute("class", " class=\"", 4122, "\"", 4153, 2);
            WriteAttributeValue("", 4130, 
#nullable restore
#line 86 "/Views/Report/WorkspaceQuotas.cshtml"
cellClass

#line default
#line hidden
#nullable disable
            , 4130, 11, false);
            WriteAttributeValue(" ", 4141, "text-center", 4142, 12, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line (86,74)-(86,93) 1 "/Views/Report/WorkspaceQuotas.cshtml"
Write(percentUsed);

#line default
#line hidden
#nullable disable
            // The percent sign is literal text after the number, so a zero-limit metric shows 0%.
            WriteLiteral("%</td>\r\n");
#nullable restore
#line 87 "/Views/Report/WorkspaceQuotas.cshtml"
                                    }

#line default
#line hidden
#nullable disable
#nullable restore
#line (89,32)-(89,33) 1 "/Views/Report/WorkspaceQuotas.cshtml"
}
                        

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </tr>\r\n");
#nullable restore
#line 92 "/Views/Report/WorkspaceQuotas.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </tbody>\r\n            </table>\r\n        </div>\r\n    </div>\r\n</div>");
        }
        #pragma warning restore 1998
#nullable restore
#line (94,44)-(98,1) 5 "/Views/Report/WorkspaceQuotas.cshtml"
   
    /// <summary>
    /// Maps a metric to CSS classes by usage. A missing metric or a zero limit is grey; 90 percent
    /// used or more is red; 80 up to under 90 is amber; anything lower is green. For example, 15
    /// percent free gives 85 used and the warning class. The comparison uses the unrounded value,
    /// so 10.04 free (89.96 used) is displayed as 90 but takes the warning class.
    /// </summary>
    internal static string GetUsageCssClass(Models.ServiceQuotaMetric metric)
    {
        // Follows the same zero-limit rule as the view's percentUsed calculation, so a zero limit
        // is never coloured from its free percentage.
        if (metric == null || metric.QuotaLimit == 0)
        {
            return "text-gray-400";
        }

        var percentUsed = 100 - metric.PercentageFree;
        // The checks run from the highest threshold down and the first match returns, so 95
        // percent used never reaches the amber case.
        if (percentUsed >= 90)
        {
            return "text-danger fw-bolder";
        }

        if (percentUsed >= 80)
        {
            return "text-warning fw-bolder";
        }

        return "text-success fw-bolder";
    }

#line default
#line hidden
#nullable disable

        /// <summary>
        /// The framework fills these properties through dependency injection before ExecuteAsync
        /// runs; the page itself reads _localizer for its heading.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Authorization.IAuthorizationService AuthorizationService { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Services.LanguageService _localizer { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<WSM.ViewModels.Reports.WorkspaceQuotasViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
