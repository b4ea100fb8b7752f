/*
 * Renders a monthly WorkSpace history report from a WorkspaceProvisioningViewModel. The page has
 * month navigation, an estate-metrics chart, a per-action daily chart, a created/terminated
 * summary table and a detailed action table. ExecuteAsync first works out the month's day numbers,
 * culture-formatted day labels and per-action daily counts from Model, and serializes them to
 * JSON. It then writes the HTML top to bottom and defines a Scripts section in which that JSON
 * becomes JavaScript data for Chart.js and DataTables. The label list is the shared axis: each
 * action series holds one count per label, and estate history is looked up by exact label string.
 * The tag-helper fields hold state only while the script element inside that section is being
 * written.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text.RegularExpressions;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::Microsoft.AspNetCore.Mvc.Localization;
    using global::Models;
    using global::Models.Dto;
    using global::Models.Enums;
    using global::Services;

#nullable restore
#line 1 "_ViewImports.cshtml"
using WSM.Helpers;

#line default
#line hidden
#nullable disable

#nullable restore
#line 2 "_ViewImports.cshtml"
using WSM.ViewModels;

#line default
#line hidden
#nullable disable

#nullable restore
#line 3 "_ViewImports.cshtml"

#line default
#line hidden
#nullable disable

#nullable restore
#line 4 "_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.ViewFeatures;

#line default
#line hidden
#nullable disable

#nullable restore
#line 5 "_ViewImports.cshtml"

#line default
#line hidden
#nullable disable

#nullable restore
#line 6 "_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.Localization;

#line default
#line hidden
#nullable disable

#nullable restore
#line 22 "_ViewImports.cshtml"
using WSM.ViewModels.Reports;

#line default
#line hidden
#nullable disable

#nullable restore
#line 21 "_ViewImports.cshtml"

#line default
#line hidden
#nullable disable

#nullable restore
#line 29 "_ViewImports.cshtml"

#line default
#line hidden
#nullable disable

#nullable restore
#line 28 "_ViewImports.cshtml"

#line default
#line hidden
#nullable disable

#nullable restore
#line 9 "_ViewImports.cshtml"
using Models.Enums;

#line default
#line hidden
#nullable disable

#nullable restore
#line 10 "_ViewImports.cshtml"

#line default
#line hidden
#nullable disable

#nullable restore
#line 11 "_ViewImports.cshtml"

#line default
#line hidden
#nullable disable

#nullable restore
#line 12 "_ViewImports.cshtml"

#line default
#line hidden
#nullable disable

#nullable restore
#line 13 "_ViewImports.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable

#nullable restore
#line 14 "_ViewImports.cshtml"
using Microsoft.AspNetCore.Identity;

#line default
#line hidden
#nullable disable

#nullable restore
#line 15 "_ViewImports.cshtml"
using Microsoft.AspNetCore.WebUtilities;

#line default
#line hidden
#nullable disable

#nullable restore
#line 16 "_ViewImports.cshtml"

#line default
#line hidden
#nullable disable

    // The SHA-256 checksums and identifier tie this page class to its view and view-imports paths.
    // CreateNewOnMetadataUpdate asks the runtime to build a new type on a metadata update instead
    // of patching this one in place.
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"17aae1146cd68c7edf46752712338e8c31840cf6423b75a4fde6ef943b6c216f", @"/Views/Report/WorkspaceProvisioning.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Report/WorkspaceProvisioning.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Views_Report_WorkspaceProvisioning : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<WSM.ViewModels.Reports.WorkspaceProvisioningViewModel>
    #nullable disable
    {
        /// <summary>
        /// Shared, immutable type="text/javascript" attribute that is attached to the script tag
        /// helper each time the Scripts section runs.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("type", "text/javascript", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Runs the tag helpers registered in an execution context; used once per render for the
        /// inline script element.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        /// <summary>
        /// Holds the context of the tag helper currently being written. It is set by Begin and
        /// reset by End in the Scripts section, so the two calls must stay paired.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Buffer for tag helper attribute values written as strings; this page's only attribute is
        /// the static type value.
        /// </summary>
        private string __tagHelperStringValueBuffer;
        /// <summary>
        /// Backing store for the lazily created scope manager below; null until first use.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Lazily creates the scope manager on first access, so pages that never reach a tag helper
        /// don't allocate one.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            // The scope manager is built from StartTagHelperWritingScope and
            // EndTagHelperWritingScope, so tag helper child content is captured into the manager's
            // own buffer instead of going straight to the page output.
            get
            {
                // Checks for null on each access; the page renders on one request, so this
                // check-then-set runs without locking.
                if (__backed__tagHelperScopeManager == null)
                {
                    // Passes the page's own writing-scope methods so nested tag helpers write into
                    // buffers that the runner can read back.
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                // Later accesses return the same instance, keeping Begin and End in the Scripts
                // section on a single scope stack.
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Script tag helper instance created fresh inside the Scripts section on each render, then
        /// attached to the current execution context.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Builds the whole page in one pass. It computes chart data from Model up front, then
        /// writes the header, charts, tables and Scripts section in order. The computed values must
        /// exist before any markup that uses them. The method has no awaits outside the section
        /// callback, which is why the async warning is silenced around it.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // Leading line break before the computed block; the page's output starts here.
            WriteLiteral("\r\n");
#nullable restore
#line 24 "/Views/Report/WorkspaceProvisioning.cshtml"
 
    // Title and navigation keys read by the layout, which renders after this body, so they must be
    // set before the layout uses them.
    ViewData["Title"] = "WorkSpace Personal History";
    // Navigation key the layout can use to mark the active menu entry for this report.
    ViewData["Navigation"] = "Report-WorkspaceProvisioning";
    // ViewBag entry read by the layout under this exact spelling; renaming it here alone would
    // leave the layout reading null.
    ViewBag.CollpaseSecondaryBar = "on";

    // Current request culture; every displayed date on the page is formatted with it, and the
    // chart label strings depend on it.
    var culture = System.Globalization.CultureInfo.CurrentCulture;

    // Number of days in the report month, for example 29 for February in a leap year or 31 for a
    // 31-day month. Only Model.Date's year and month matter here.
    int daysInMonth = DateTime.DaysInMonth(Model.Date.Year, Model.Date.Month);

    // Day numbers 1 through daysInMonth. Both the chart labels and every action series are built
    // from this one list, so their positions line up one-to-one.
    var days = Enumerable
        .Range(1, daysInMonth)
        .ToList();

    // One short-date string per day, in day order. These strings are both the chart x-axis labels
    // and the keys the estate chart uses to match history rows in JavaScript.
    var chartLabels = days
        .Select(day =>
        {
            // Builds a date from Model.Date's year and month with the loop day; day never exceeds
            // daysInMonth, so the constructor gets a valid date.
            var date = new DateTime(Model.Date.Year, Model.Date.Month, day);
            // The "d" short-date pattern depends on culture, so the estate history JSON must use
            // the same formatted strings or its points come out null.
            return date.ToString("d", culture);
        })
        .ToList();

    // Builds one chart series per enum value that occurs at least once in Model.Raw, in enum
    // declaration order. Values with no entries are left out. If no value occurs, the list is
    // empty and the action chart is replaced by a message further down. Each series has a display
    // Label and a Data list holding one count per day.
    var actionTotals = Enum.GetValues<WorkspaceHistoryAction>()
        .Where(action => Model.Raw.Any(x => x.Action == action))
        .Select(action => new
        {
            Label = action switch
            {
                WorkspaceHistoryAction.Creation => "Creation",
                WorkspaceHistoryAction.Termination => "Termination",
                WorkspaceHistoryAction.Reboot => "Reboot",
                WorkspaceHistoryAction.Rebuild => "Rebuild",
                WorkspaceHistoryAction.Restore => "Restore",
                WorkspaceHistoryAction.ChangeMode => "Change Mode",
                WorkspaceHistoryAction.ChangeCompute => "Change Compute",
                WorkspaceHistoryAction.ChangeRootVolume => "Change Root Volume",
                WorkspaceHistoryAction.ChangeUserVolume => "Change User Volume",
                WorkspaceHistoryAction.Migrate => "Migrate",
                WorkspaceHistoryAction.Virtualization => "Virtualization",
                _ => action.ToString()
            },

            Data = days.Select(day =>
                Model.Raw.Count(x =>
                    x.LogDate.Day == day &&
                    x.Action == action
                )
            ).ToList()
        })
        .ToList();

    // Serialized as a JSON array of strings and written raw into the script later, so it becomes a
    // JavaScript array literal.
    var chartLabelsJson = System.Text.Json.JsonSerializer.Serialize(chartLabels);
    // Serialized with the anonymous type's property names, Label and Data, which the script reads
    // as item.Label and item.Data; renaming them here means changing the script too.
    var actionSeriesJson = System.Text.Json.JsonSerializer.Serialize(actionTotals);
    // Estate history JSON supplied through ViewBag; when it is absent or not a string, "[]" gives
    // the estate chart an empty array, and every point becomes null.
    var estateHistoryJson = ViewBag.EstateHistoryJson as string ?? "[]";

    // True only when Model.Date falls in today's month and year; it disables the Next button so
    // navigation cannot move past the current month.
    bool isCurrentMonth =
        Model.Date.Year == DateTime.Today.Year &&
        Model.Date.Month == DateTime.Today.Month;

#line default
#line hidden
#nullable disable
            // Page header opening; the title text inside it comes from the localizer.
            WriteLiteral(@"
<div class=""d-flex flex-wrap align-items-center justify-content-between mb-8 gap-3"">
    <div>
        <h1 class=""mb-1"">");
#nullable restore
#line 100 "/Views/Report/WorkspaceProvisioning.cshtml"
                     // The heading text is looked up through the injected LanguageService with the
                     // same key used for the page title.
                     Write(_localizer.GetKey("WorkSpace Personal History"));

#line default
#line hidden
#nullable disable
            // Subtitle showing the report month name and year.
            WriteLiteral("</h1>\r\n        <div class=\"text-muted fw-semibold\">");
#nullable restore
#line 101 "/Views/Report/WorkspaceProvisioning.cshtml"
                                      // Model.Month is written as the month text; the year comes
                                      // separately from Model.Date.
                                      Write(Model.Month);

#line default
#line hidden
#nullable disable
            // Space separating the month text from the year.
            WriteLiteral(" ");
#nullable restore
#line 101 "/Views/Report/WorkspaceProvisioning.cshtml"
                                                  // Year from Model.Date, HTML-encoded by Write.
                                                  Write(Model.Date.Year);

#line default
#line hidden
#nullable disable
            // Closes the title block and opens the navigation buttons; the Previous link is always
            // rendered.
            WriteLiteral("</div>\r\n    </div>\r\n\r\n    <div class=\"d-flex align-items-center gap-2\">\r\n        <a");
            // Opens the href attribute of the Previous link; its value is written by the call
            // below, and EndWriteAttribute closes it.
            BeginWriteAttribute("href", " href=\"", 2559, "\"", 2643, 1);
#nullable restore
#line 104 "/Views/Report/WorkspaceProvisioning.cshtml"
// Links back to this action with a date one month earlier. AddMonths clamps the day to the target
// month's length, so the 31st moving back into a 30-day month becomes the 30th.
WriteAttributeValue("", 2566, Url.Action("WorkspaceProvisioning", new { date = Model.Date.AddMonths(-1) }), 2566, 77, false);

#line default
#line hidden
#nullable disable
            // Closes the href attribute opened above.
            EndWriteAttribute();
            // Rest of the Previous link markup.
            WriteLiteral("\r\n           class=\"btn btn-sm btn-light-primary\">\r\n            <i class=\"fa-solid fa-chevron-left me-1\"></i>\r\n            Previous\r\n        </a>\r\n\r\n");
#nullable restore
#line 109 "/Views/Report/WorkspaceProvisioning.cshtml"
         // In the current month, Next is a disabled button with no link; in any other month, it
         // links one month forward.
         if (isCurrentMonth)
        {

#line default
#line hidden
#nullable disable
            // Disabled Next button markup for the current month.
            WriteLiteral("            <button type=\"button\" class=\"btn btn-sm btn-light\" disabled>\r\n                Next\r\n                <i class=\"fa-solid fa-chevron-right ms-1\"></i>\r\n            </button>\r\n");
#nullable restore
#line 114 "/Views/Report/WorkspaceProvisioning.cshtml"
        }
        else
        {

#line default
#line hidden
#nullable disable
            // Opens the enabled Next link.
            WriteLiteral("            <a");
            // Opens the href attribute of the Next link.
            BeginWriteAttribute("href", " href=\"", 3067, "\"", 3150, 1);
#nullable restore
#line 116 "/Views/Report/WorkspaceProvisioning.cshtml"
// Links to this action with a date one month later; the day is clamped by AddMonths just as for
// Previous.
WriteAttributeValue("", 3074, Url.Action("WorkspaceProvisioning", new { date = Model.Date.AddMonths(1) }), 3074, 76, false);

#line default
#line hidden
#nullable disable
            // Closes the Next link's href attribute.
            EndWriteAttribute();
            // Rest of the enabled Next link markup.
            WriteLiteral("\r\n               class=\"btn btn-sm btn-light-primary\">\r\n                Next\r\n                <i class=\"fa-solid fa-chevron-right ms-1\"></i>\r\n            </a>\r\n");
#nullable restore
#line 121 "/Views/Report/WorkspaceProvisioning.cshtml"
        }

#line default
#line hidden
#nullable disable
            // Closes the header and opens the estate summary card. Its canvas id,
            // workspaceEstateChart, is the element the script looks up.
            WriteLiteral(@"    </div>
</div>

<div class=""card mb-8"">
    <div class=""card-header"">
        <div class=""card-title"">
            <div>
                <h3 class=""mb-1"">WorkSpace Personal Daily Summary</h3>
                <div class=""text-muted fs-7"">Daily WorkSpace estate metrics for ");
#nullable restore
#line 130 "/Views/Report/WorkspaceProvisioning.cshtml"
                                                                        // Month text in the estate card subtitle.
                                                                        Write(Model.Month);

#line default
#line hidden
#nullable disable
            // Space between month and year.
            WriteLiteral(" ");
#nullable restore
#line 130 "/Views/Report/WorkspaceProvisioning.cshtml"
                                                                                    // Year in the estate card subtitle.
                                                                                    Write(Model.Date.Year);

#line default
#line hidden
#nullable disable
            // The estate canvas is always rendered, because estate data comes from ViewBag rather
            // than Model.Raw; its 360px container gives the chart a fixed height for
            // maintainAspectRatio: false.
            WriteLiteral(@"</div>
            </div>
        </div>
    </div>
    <div class=""card-body"">
        <div style=""height: 360px;"">
            <canvas id=""workspaceEstateChart""></canvas>
        </div>
    </div>
</div>

<div class=""card mb-8"">
    <div class=""card-header"">
        <div class=""card-title"">
            <div>
                <h3 class=""mb-1"">WorkSpace Personal Daily Actions</h3>
                <div class=""text-muted fs-7"">Daily action totals for ");
#nullable restore
#line 150 "/Views/Report/WorkspaceProvisioning.cshtml"
                                                         // Month text in the actions card subtitle.
                                                         Write(Model.Month);

#line default
#line hidden
#nullable disable
            // Space between month and year.
            WriteLiteral(" ");
#nullable restore
#line 150 "/Views/Report/WorkspaceProvisioning.cshtml"
                                                                     // Year in the actions card subtitle.
                                                                     Write(Model.Date.Year);

#line default
#line hidden
#nullable disable
            // Opens the actions card body, whose content depends on whether any action series
            // exist.
            WriteLiteral("</div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n    <div class=\"card-body\">\r\n");
#nullable restore
#line 155 "/Views/Report/WorkspaceProvisioning.cshtml"
         // The action canvas exists only when at least one series was built. The script checks for
         // the canvas before creating the chart, so the empty case needs no extra JavaScript
         // guard.
         if (actionTotals.Any())
        {

#line default
#line hidden
#nullable disable
            // Canvas that the script fills with one line per action series.
            WriteLiteral(@"            <div style=""height: 360px;"">
                <canvas id=""workspaceActionChart""></canvas>
            </div>
");
#nullable restore
#line 159 "/Views/Report/WorkspaceProvisioning.cshtml"
        }
        else
        {

#line default
#line hidden
#nullable disable
            // Shown instead of the chart when Model.Raw has no entry matching any enum value.
            WriteLiteral(@"            <div class=""text-center text-muted py-10"">
                <i class=""fa-duotone fa-chart-line fs-2x mb-3""></i>
                <div>No WorkSpace actions have been recorded for this month.</div>
            </div>
");
#nullable restore
#line 164 "/Views/Report/WorkspaceProvisioning.cshtml"
        }

#line default
#line hidden
#nullable disable
            // Opens the daily summary table; its rows come from Model.Summary, not from Model.Raw.
            WriteLiteral(@"    </div>
</div>

<div class=""card mb-8"">
    <div class=""card-header"">
        <h3 class=""card-title"">WorkSpace Personal Daily Summary</h3>
    </div>
    <div class=""card-body"">
        <div class=""table-responsive"">
            <table class=""table table-row-bordered table-row-gray-200 align-middle"">
                <thead>
                    <tr class=""fw-bold text-gray-800"">
                        <th>Date</th>
                        <th class=""text-center"">Created</th>
                        <th class=""text-center"">Terminated</th>
                    </tr>
                </thead>
                <tbody>
");
#nullable restore
#line 184 "/Views/Report/WorkspaceProvisioning.cshtml"
                     // One row per Model.Summary item, in the order Summary supplies them; no
                     // sorting or day filling is done here.
                     foreach (var item in Model.Summary)
                    {

#line default
#line hidden
#nullable disable
            // Row start and date cell.
            WriteLiteral("                        <tr>\r\n                            <td>");
#nullable restore
#line 186 "/Views/Report/WorkspaceProvisioning.cshtml"
                           // Summary date formatted with the same culture short-date pattern as
                           // the chart labels.
                           Write(item.Date.ToString("d", culture));

#line default
#line hidden
#nullable disable
            // Created count cell, styled as a success badge.
            WriteLiteral(@"</td>
                            <td class=""text-center"">
                                <span class=""badge badge-light-success"">");
#nullable restore
#line 188 "/Views/Report/WorkspaceProvisioning.cshtml"
                                                                   // Created count for that summary day.
                                                                   Write(item.Created);

#line default
#line hidden
#nullable disable
            // Terminated count cell, styled as a danger badge.
            WriteLiteral(@"</span>
                            </td>
                            <td class=""text-center"">
                                <span class=""badge badge-light-danger"">");
#nullable restore
#line 191 "/Views/Report/WorkspaceProvisioning.cshtml"
                                                                  // The Terminated column shows the item's Deleted
                                                                  // count.
                                                                  Write(item.Deleted);

#line default
#line hidden
#nullable disable
            // Ends the summary row.
            WriteLiteral(@"</span>
                            </td>
                        </tr>
");
#nullable restore
#line 194 "/Views/Report/WorkspaceProvisioning.cshtml"
                    }

#line default
#line hidden
#nullable disable
            // Footer row with column totals.
            WriteLiteral("                </tbody>\r\n                <tfoot>\r\n                    <tr class=\"fw-bold\">\r\n                        <td>Total</td>\r\n                        <td class=\"text-center\">");
#nullable restore
#line 198 "/Views/Report/WorkspaceProvisioning.cshtml"
                                           // Sum of Created over all summary rows; an empty
                                           // Summary gives 0.
                                           Write(Model.Summary.Sum(x => x.Created));

#line default
#line hidden
#nullable disable
            // Separator between the totals cells.
            WriteLiteral("</td>\r\n                        <td class=\"text-center\">");
#nullable restore
#line 199 "/Views/Report/WorkspaceProvisioning.cshtml"
                                            // Sum of Deleted over all summary rows; an empty
                                            // Summary gives 0.
                                            Write(Model.Summary.Sum(x => x.Deleted));

#line default
#line hidden
#nullable disable
            // Closes the summary table and opens the activity card. Its table carries the dt-table
            // class, which the script turns into a DataTables grid.
            WriteLiteral(@"</td>
                    </tr>
                </tfoot>
            </table>
        </div>
    </div>
</div>

<div class=""card"">
    <div class=""card-header"">
        <div class=""card-title"">
            <div>
                <h3 class=""mb-1"">WorkSpace Activity</h3>
                <div class=""text-muted fs-7"">Detailed WorkSpace action history</div>
            </div>
        </div>
    </div>

    <div class=""card-body"">
        <div class=""alert alert-light-primary d-flex align-items-center mb-6"">
            <i class=""fa-duotone fa-circle-info fs-2 me-3 text-primary""></i>
            <div>
                <div>WorkSpaces terminated and re-created on the same day with the same bundle are not counted twice in the provisioning summary.</div>
                <div>WorkSpaces terminated and created with a new bundle are shown as a termination and creation.</div>
            </div>
        </div>

        <div class=""table-responsive"">
            <table class=""table dt-table table-r");
            // Activity table header; the first column, Date, is the one the script sorts on by
            // default.
            WriteLiteral(@"ow-bordered table-row-gray-200 align-middle"">
                <thead>
                    <tr class=""fw-bold text-gray-800"">
                        <th>Date</th>
                        <th>WorkSpace</th>
                        <th>User</th>
                        <th>Action</th>
                    </tr>
                </thead>
                <tbody>
");
#nullable restore
#line 243 "/Views/Report/WorkspaceProvisioning.cshtml"
                     // One row per Model.Raw entry, covering every action value, unlike the action
                     // chart, which only counts entries whose Action matches an enum value shown
                     // there.
                     foreach (var item in Model.Raw)
                    {
                        // Local copy so the display action can be inferred without changing the
                        // model item.
                        var action = item.Action;

                        // Entries stored with Action None are shown by their flags: Creation wins
                        // if both are set, then Deletion. If neither is set, they fall to the
                        // default, unknown styling below.
                        if (action == WorkspaceHistoryAction.None)
                        {
                            // This inference affects only this table; the chart series above group
                            // by the stored Action, so None entries count under their own "None"
                            // series there.
                            if (item.Creation)
                                action = WorkspaceHistoryAction.Creation;
                            else if (item.Deletion)
                                action = WorkspaceHistoryAction.Termination;
                        }

                        // Maps the display action to a badge color class; unmatched values,
                        // including None, get the plain badge-light.
                        var actionClass = action switch
                        {
                            WorkspaceHistoryAction.Creation => "badge-light-success",
                            WorkspaceHistoryAction.Termination => "badge-light-danger",
                            WorkspaceHistoryAction.Reboot => "badge-light-primary",
                            WorkspaceHistoryAction.Rebuild => "badge-light-warning",
                            WorkspaceHistoryAction.Restore => "badge-light-info",
                            WorkspaceHistoryAction.ChangeMode => "badge-light-primary",
                            WorkspaceHistoryAction.ChangeCompute => "badge-light-primary",
                            WorkspaceHistoryAction.ChangeRootVolume => "badge-light-info",
                            WorkspaceHistoryAction.ChangeUserVolume => "badge-light-info",
                            WorkspaceHistoryAction.Migrate => "badge-light-warning",
                            WorkspaceHistoryAction.Virtualization => "badge-light-dark",
                            _ => "badge-light"
                        };

                        // Icon class for the action's badge; unmatched values fall back to a plain
                        // circle icon.
                        var actionIcon = action switch
                        {
                            WorkspaceHistoryAction.Creation => "fa-circle-plus",
                            WorkspaceHistoryAction.Termination => "fa-trash-can",
                            WorkspaceHistoryAction.Reboot => "fa-rotate-right",
                            WorkspaceHistoryAction.Rebuild => "fa-arrows-rotate",
                            WorkspaceHistoryAction.Restore => "fa-clock-rotate-left",
                            WorkspaceHistoryAction.ChangeMode => "fa-toggle-on",
                            WorkspaceHistoryAction.ChangeCompute => "fa-microchip",
                            WorkspaceHistoryAction.ChangeRootVolume => "fa-hard-drive",
                            WorkspaceHistoryAction.ChangeUserVolume => "fa-hard-drive",
                            WorkspaceHistoryAction.Migrate => "fa-arrow-right-arrow-left",
                            WorkspaceHistoryAction.Virtualization => "fa-layer-group",
                            _ => "fa-circle"
                        };

                        // Display text for the badge; unmatched values read "Unknown", whereas the
                        // chart series label falls back to the enum name.
                        var actionLabel = action switch
                        {
                            WorkspaceHistoryAction.Creation => "Creation",
                            WorkspaceHistoryAction.Termination => "Termination",
                            WorkspaceHistoryAction.Reboot => "Reboot",
                            WorkspaceHistoryAction.Rebuild => "Rebuild",
                            WorkspaceHistoryAction.Restore => "Restore",
                            WorkspaceHistoryAction.ChangeMode => "Change Mode",
                            WorkspaceHistoryAction.ChangeCompute => "Change Compute",
                            WorkspaceHistoryAction.ChangeRootVolume => "Change Root Volume",
                            WorkspaceHistoryAction.ChangeUserVolume => "Change User Volume",
                            WorkspaceHistoryAction.Migrate => "Migrate",
                            WorkspaceHistoryAction.Virtualization => "Virtualization",
                            _ => "Unknown"
                        };

                        // Sortable key for the date cell, digits from year down to seconds. For
                        // example, 14:05:09 ends in "140509", so text order equals time order,
                        // unlike the culture date text shown.
                        var orderTime = item.LogDate.ToString("yyyyMMddHHmmss");
                    

#line default
#line hidden
#nullable disable
            // The data-order attribute lets DataTables sort the date column by the key instead of
            // the displayed text.
            WriteLiteral("                        <tr>\r\n                            <td data-order=\"");
#nullable restore
#line 311 "/Views/Report/WorkspaceProvisioning.cshtml"
                                       // Writes the sortable timestamp key into data-order.
                                       Write(orderTime);

#line default
#line hidden
#nullable disable
            // Visible date line of the cell.
            WriteLiteral("\">\r\n                                <div class=\"fw-semibold\">");
#nullable restore
#line 312 "/Views/Report/WorkspaceProvisioning.cshtml"
                                                   // Entry date in the culture's short-date pattern.
                                                   Write(item.LogDate.ToString("d", culture));

#line default
#line hidden
#nullable disable
            // Second line of the date cell for the time.
            WriteLiteral("</div>\r\n                                <div class=\"text-muted fs-7\">");
#nullable restore
#line 313 "/Views/Report/WorkspaceProvisioning.cshtml"
                                                        // Entry time in the culture's long-time "T" pattern.
                                                        Write(item.LogDate.ToString("T", culture));

#line default
#line hidden
#nullable disable
            // WorkSpace identifier cell.
            WriteLiteral("</div>\r\n                            </td>\r\n                            <td class=\"fw-semibold\">");
#nullable restore
#line 315 "/Views/Report/WorkspaceProvisioning.cshtml"
                                               // Identifier as stored on the entry, HTML-encoded.
                                               Write(item.WorkspaceId);

#line default
#line hidden
#nullable disable
            // User name cell.
            WriteLiteral("</td>\r\n                            <td>");
#nullable restore
#line 316 "/Views/Report/WorkspaceProvisioning.cshtml"
                           // User name as stored on the entry, HTML-encoded.
                           Write(item.Username);

#line default
#line hidden
#nullable disable
            // Opens the action cell and its badge span.
            WriteLiteral("</td>\r\n                            <td>\r\n                                <span");
            // The class attribute is built from the fixed "badge" class plus the computed color
            // class.
            BeginWriteAttribute("class", " class=\"", 12069, "\"", 12094, 2);
            // Fixed badge class that every row gets.
            WriteAttributeValue("", 12077, "badge", 12077, 5, true);
#nullable restore
#line 318 "/Views/Report/WorkspaceProvisioning.cshtml"
// Appends the computed color class after a space.
WriteAttributeValue(" ", 12082, actionClass, 12083, 11, false);

#line default
#line hidden
#nullable disable
            // Closes the badge span's class attribute.
            EndWriteAttribute();
            // Opens the icon element inside the badge.
            WriteLiteral(">\r\n                                    <i");
            // The icon class is assembled from the icon style, the computed icon and a margin
            // class.
            BeginWriteAttribute("class", " class=\"", 12136, "\"", 12170, 3);
            // Fixed icon style class.
            WriteAttributeValue("", 12144, "fa-duotone", 12144, 10, true);
#nullable restore
#line 319 "/Views/Report/WorkspaceProvisioning.cshtml"
// Computed per-action icon class.
WriteAttributeValue(" ", 12154, actionIcon, 12155, 10, false);

#line default
#line hidden
#nullable disable
            // Spacing class separating the icon from the label text.
            WriteAttributeValue(" ", 12165, "me-1", 12166, 5, true);
            // Closes the icon class attribute.
            EndWriteAttribute();
            // Ends the icon element before the label text.
            WriteLiteral("></i>\r\n                                    ");
#nullable restore
#line 320 "/Views/Report/WorkspaceProvisioning.cshtml"
                               // Action label, HTML-encoded.
                               Write(actionLabel);

#line default
#line hidden
#nullable disable
            // Closes the badge, the cell and the row.
            WriteLiteral("\r\n                                </span>\r\n                            </td>\r\n                        </tr>\r\n");
#nullable restore
#line 323 "/Views/Report/WorkspaceProvisioning.cshtml"
                    }

#line default
#line hidden
#nullable disable
            // Closes the activity table and card.
            WriteLiteral("                </tbody>\r\n            </table>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n");
            // Defines the Scripts section, which the layout renders where it chooses. All chart
            // and table code lives here and runs after the DOM is ready.
            DefineSection("Scripts", async() => {
                // Loads Chart.js before the inline script that uses it. DataTables and jQuery are
                // not loaded here, so they must already be on the page.
                WriteLiteral("\r\n    <script src=\"https://cdn.jsdelivr.net/npm/chart.js\"></script>\r\n\r\n    ");
                // Begins the inline script element as a script tag helper; the lambda supplies its
                // body, which the runner reads through the scope manager.
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "17aae1146cd68c7edf46752712338e8c31840cf6423b75a4fde6ef943b6c216f26522", async() => {
                    // On DOM ready, this sets up DataTables on .dt-table, sorted by the first
                    // column descending, which uses data-order, so newest entries come first. It
                    // then builds two charts. The palette has 11 colors, used in order by action
                    // series.
                    WriteLiteral(@"
        $(function () {
            $('.dt-table').DataTable({
                ordering: true,
                order: [[0, 'desc']],
                pageLength: 25,
                lengthMenu: [25, 50, 100, 250, 500],
                dom: '<B><""top""fl><r<t>ip>',
                buttons: ['excel']
            });

            const palette = [
                '#50cd89',
                '#f1416c',
                '#009ef7',
                '#ffc700',
                '#7239ea',
                '#00a3a3',
                '#3f4254',
                '#5e6278',
                '#8950fc',
                '#e4a11b',
                '#181c32'
            ];

            const estateCanvas = document.getElementById('workspaceEstateChart');
            const estateHistory = ");
#nullable restore
#line 417 "/Views/Report/WorkspaceProvisioning.cshtml"
                             // Inserts the estate history JSON unencoded, so it must be a valid
                             // JavaScript array literal; the "[]" fallback keeps the script valid
                             // when none is given.
                             Write(Html.Raw(estateHistoryJson));

#line default
#line hidden
#nullable disable
                    // Ends the estate array statement and starts the shared labels array.
                    WriteLiteral(";\r\n            const labels = ");
#nullable restore
#line 418 "/Views/Report/WorkspaceProvisioning.cshtml"
                       // Inserts the serialized day labels unencoded as a JavaScript string array.
                       Write(Html.Raw(chartLabelsJson));

#line default
#line hidden
#nullable disable
                    // Estate rows are indexed by their Date string, and each label is looked up in
                    // that map. A day with no matching row gives null, which Chart.js shows as a
                    // gap. The estate chart then plots the total WorkSpaces series.
                    WriteLiteral(";\r\n            const estateHistoryByDate = new Map(estateHistory.map(x => [x.Date, x]));\r\n            const estateMetricData = metric => labels.map(date => estateHistoryByDate.get(date)?.[metric] ?? null);\r\n\r\n            if (estateCanvas) {\r\n                new Chart(estateCanvas, {\r\n                    type: \'line\',\r\n                    data: {\r\n                        labels: labels,\r\n                        datasets: [\r\n                            {\r\n                                label: \'Total WorkSpaces\',\r\n                                data: estateMetricData(\'TotalWorkspaces\'),\r\n                                borderColor: \'#009ef7\',\r\n                                backgroundColor: \'#009ef7\',\r\n                                borderWidth: 2,\r\n                                pointRadius: 2,\r\n                                pointHoverRadius: 5,\r\n                                tension: 0.25\r\n                            },\r\n                            {\r\n                                label: \'StandBy Wo");
                    // StandBy and Not Connected series, read from the matching metric properties
                    // of each estate row.
                    WriteLiteral(@"rkSpaces',
                                data: estateMetricData('StandByWorkspaces'),
                                borderColor: '#7239ea',
                                backgroundColor: '#7239ea',
                                borderWidth: 2,
                                pointRadius: 2,
                                pointHoverRadius: 5,
                                tension: 0.25
                            },
                            {
                                label: 'Not Connected',
                                data: estateMetricData('NotConnectedWorkspaces'),
                                borderColor: '#ffc700',
                                backgroundColor: '#ffc700',
                                borderWidth: 2,
                                pointRadius: 2,
                                pointHoverRadius: 5,
                                tension: 0.25
                            },
                            {
                                la");
                    // Unused series, read from UnusedWorkspaces. The chart options draw the legend
                    // at the bottom and show all values of a day on hover through index mode.
                    WriteLiteral(@"bel: 'Unused > 27 Days',
                                data: estateMetricData('UnusedWorkspaces'),
                                borderColor: '#f1416c',
                                backgroundColor: '#f1416c',
                                borderWidth: 2,
                                pointRadius: 2,
                                pointHoverRadius: 5,
                                tension: 0.25
                            }
                        ]
                    },
                    options: {
                        responsive: true,
                        maintainAspectRatio: false,
                        interaction: {
                            mode: 'index',
                            intersect: false
                        },
                        plugins: {
                            legend: {
                                display: true,
                                position: 'bottom'
                            }
                        },
  ");
                    // autoSkip: false draws every day label on the x axis. The y axis starts at
                    // zero with integer ticks, since all values are counts.
                    WriteLiteral(@"                      scales: {
                            x: {
                                ticks: {
                                    autoSkip: false
                                }
                            },
                            y: {
                                beginAtZero: true,
                                ticks: {
                                    precision: 0
                                }
                            }
                        }
                    }
                });
            }

            const actionCanvas = document.getElementById('workspaceActionChart');
            const series = ");
#nullable restore
#line 511 "/Views/Report/WorkspaceProvisioning.cshtml"
                       // Inserts the action series JSON unencoded; an empty list yields an empty
                       // array, but no canvas exists in that case.
                       Write(Html.Raw(actionSeriesJson));

#line default
#line hidden
#nullable disable
                    // Each series becomes one line; its color is index % palette.length, so with
                    // 11 colors the twelfth series, index 11, reuses the first color. Data arrays
                    // line up with labels because both come from the same day list.
                    WriteLiteral(@";

            if (actionCanvas) {
                new Chart(actionCanvas, {
                    type: 'line',
                    data: {
                        labels: labels,
                        datasets: series.map((item, index) => ({
                            label: item.Label,
                            data: item.Data,
                            borderColor: palette[index % palette.length],
                            backgroundColor: palette[index % palette.length],
                            borderWidth: 2,
                            pointRadius: 2,
                            pointHoverRadius: 5,
                            tension: 0.25,
                            spanGaps: true
                        }))
                    },
                    options: {
                        responsive: true,
                        maintainAspectRatio: false,
                        interaction: {
                            mode: 'index',
                            int");
                    // The action chart uses the same hover, legend and integer y-axis settings as
                    // the estate chart.
                    WriteLiteral(@"ersect: false
                        },
                        plugins: {
                            legend: {
                                display: true,
                                position: 'bottom'
                            }
                        },
                        scales: {
                            y: {
                                beginAtZero: true,
                                ticks: {
                                    precision: 0
                                }
                            }
                        }
                    }
                });
            }
        });
    ");
                }
                );
                // Creates the script tag helper for this render and attaches it to the current
                // context.
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
                // Registers the helper so the runner executes it for this element.
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
                // Passes the static type attribute value to the helper's Type property.
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Type = (string)__tagHelperAttribute_0.Value;
                // Also records the attribute on the context so it is written to the output
                // element.
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                // Runs the helper, which produces the element's output.
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                // If the helper left the content untouched, the buffered body from the lambda is
                // loaded as the element's content.
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    // Runs the lambda and captures its written script as the element content.
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                // Writes the finished script element into the section output.
                Write(__tagHelperExecutionContext.Output);
                // Ends this tag helper scope and restores the previous context, pairing with Begin
                // above.
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                // Line break after the script element.
                WriteLiteral("\r\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// The RazorInject properties are set by the view activator before ExecuteAsync runs, so
        /// they stay at their default until activation.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Authorization.IAuthorizationService AuthorizationService { get; private set; } = default!;
        /// <summary>
        /// Localization service used only for the page heading.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Services.LanguageService _localizer { get; private set; } = default!;
        /// <summary>
        /// Injected model expression provider; the page body shown here does not use it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        /// <summary>
        /// URL helper used for the Previous and Next month links.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        /// <summary>
        /// Injected view component helper; the page body shown here does not use it.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        /// <summary>
        /// Injected JSON helper; chart JSON is built with System.Text.Json instead.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        /// <summary>
        /// HTML helper typed to the page model; used here for Html.Raw when inserting JSON into the
        /// script.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<WSM.ViewModels.Reports.WorkspaceProvisioningViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
