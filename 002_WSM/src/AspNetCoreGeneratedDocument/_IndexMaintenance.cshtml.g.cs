#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
using Services;

#line default
#line hidden
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Html;
    #nullable restore

#line default
#line hidden
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Identity;
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
#nullable restore
using System.Security.Claims;

#line default
#line hidden
    using Microsoft.AspNetCore.Mvc.RazorPages;
#nullable restore

#line default
#line hidden
#nullable restore
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
    using Microsoft.Extensions.Localization;
    #nullable restore
using Models.Dto;

#line default
#line hidden
    #nullable restore
using System.Threading.Tasks;

#line default
#line hidden
#nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"97c00d4a1065fdf9fe860f1315b0e66f22836320b93d1f6f5d4f8467cdf87e4c", @"/Views/DatabaseHealth/_IndexMaintenance.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/DatabaseHealth/_IndexMaintenance.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_DatabaseHealth__IndexMaintenance : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<object>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<details class=\"border rounded p-3 mt-4\">\r\n    <summary class=\"fw-semibold\">Set up weekly index and statistics maintenance</summary>\r\n    <div class=\"mt-3\">\r\n        <p>Copy the maintenance SQL and paste it into SQL Server Management Studio (SSMS). WSM provides the script; the administrator creates and schedules the job.</p>\r\n        <div class=\"d-flex align-items-center gap-3 flex-wrap mb-3\">\r\n            <button type=\"button\" class=\"btn btn-sm btn-light-primary\" data-copy-maintenance-sql\r\n                    data-script-url=\"");
#nullable restore
                               Write(Url.Action("MaintenanceScript", "DatabaseHealth"));

#line default
#line hidden
#nullable restore
            WriteLiteral("\">Copy maintenance SQL</button>\r\n            <a class=\"btn btn-sm btn-light\"");
            BeginWriteAttribute("href", " href=\"", 659, "\"", 716, 1);
#nullable restore
WriteAttributeValue("", 666, Url.Action("MaintenanceScript", "DatabaseHealth"), 666, 50, false);

#line default
#line hidden
            EndWriteAttribute();
            WriteLiteral(" download=\"WSM-DatabaseMaintenance.sql\">Download SQL</a>\r\n            <span data-maintenance-copy-status class=\"small text-muted\" role=\"status\" aria-live=\"polite\"></span>\r\n        </div>\r\n        <div class=\"alert alert-info\">\r\n            <strong>What this script does:</strong> with the supplied defaults, it reorganises eligible rowstore indexes from 10% fragmentation and updates qualifying statistics. It does not perform offline rebuilds above 30%. Online rebuild is disabled. Indexes under 1,000 pages, oversized partitions and other excluded objects are skipped or flagged for review.\r\n        </div>\r\n        <h5>First: preview against the correct database</h5>\r\n        <ol>\r\n            <li>Connect in SSMS to the RDS instance as <strong>SQL admin</strong>. Use an account with <strong>db_owner</strong> in the WSM database for both testing and scheduled execution.</li>\r\n            <li>Select the WSM application database in the query window. Set <code>");
            WriteLiteral("@ExpectedDatabase</code> inside the copied script to that exact database name; the supplied value is <code>PortalCore</code>.</li>\r\n            <li>For the first run, set <code>");
            WriteLiteral("@Execute = 0</code>. Execute the script and save/review the index plan, statistics plan and command log result sets.</li>\r\n            <li>Keep <code>");
            WriteLiteral("@TryOnlineRebuild = 0</code> for RDS Web/Express. Review the size, time and error limits. The 60-minute limit stops new commands being started; it does not cancel a command already running.</li>\r\n            <li>When ready, set <code>");
            WriteLiteral("@Execute = 1</code> for the scheduled version. Test once manually in a quiet period and review the output before enabling the weekly schedule.</li>\r\n        </ol>\r\n        <h5>RDS Web / Standard / Enterprise: create a SQL Server Agent job in SSMS</h5>\r\n        <ol>\r\n            <li>In Object Explorer expand <strong>SQL Server Agent</strong>, right-click <strong>Jobs</strong>, then select <strong>New Job</strong>.</li>\r\n            <li>Name the job <strong>WSM - Weekly Database Maintenance</strong>. Choose an authorised job owner whose execution context has the required database access. Leave the job disabled while configuring and testing it.</li>\r\n            <li>Under <strong>Steps → New</strong>, name the step <strong>Index and statistics maintenance</strong>. Set Type to <strong>Transact-SQL script (T-SQL)</strong> and Database to the WSM application database.</li>\r\n            <li>Select <strong>Copy maintenance SQL</strong> above and paste into the step's Command box. Confirm <code>");
            WriteLiteral("@ExpectedDatabase</code> matches the selected Database and <code>");
            WriteLiteral("@Execute = 1</code>. Keep it as one T-SQL batch.</li>\r\n            <li>Under the step's <strong>Advanced</strong> settings, set On success to <strong>Quit the job reporting success</strong>, On failure to <strong>Quit the job reporting failure</strong>, and retry attempts to <strong>0</strong>. Enable <strong>Include step output in history</strong> for troubleshooting; history output can be truncated.</li>\r\n            <li>Under <strong>Schedules → New</strong>, choose Recurring, Weekly, Every 1 week, and a quiet day/time (for example Sunday at 02:00). Confirm the SQL Server/RDS timezone: the schedule does not use your browser\'s timezone. Avoid the RDS backup and maintenance windows.</li>\r\n            <li>Save the job. Right-click it and use <strong>Start Job at Step</strong> for the initial test, then <strong>View History</strong> to review the outcome. Once verified, enable the job and its weekly schedule.</li>\r\n            <li>After each run, review job history and any REVIEW or SKIPPED items, then refresh");
            WriteLiteral(" WSM diagnostics after the five-minute snapshot cache expires. In Multi-AZ, confirm SQL Server Agent job replication/failover handling with the RDS administrator.</li>\r\n        </ol>\r\n        <p>The supplied scheduled script also raises a final error if maintenance commands failed or planned commands were skipped because the time/error budget was exhausted, so a partial run is not silently reported as successful.</p>\r\n        <h5>RDS Express: use an external scheduler</h5>\r\n        <p>Express does not include SQL Server Agent, so a weekly job cannot be created in SSMS alone. Save the copied SQL as <code>C:\\WSM\\DatabaseMaintenance.sql</code> on an always-on administration server with network access to RDS and sqlcmd installed.</p>\r\n        <ol>\r\n            <li>Run sqlcmd under an approved account with access to the RDS database and db_owner membership. Windows authentication (<code>-E</code>) requires a configured RDS Windows-authentication setup; SQL authentication needs your organisation\'s protected credent");
            WriteLiteral(@"ial/secret retrieval.</li>
            <li>Verify that the script succeeds through sqlcmd, with the correct RDS endpoint/database, <code>-b</code> to return failure on SQL errors, <code>-t 0</code> to allow maintenance to complete, <code>-i</code> pointing to the SQL file, and <code>-o</code> pointing to a writable log file. Do not put an admin password in task arguments.</li>
            <li>In Windows <strong>Task Scheduler → Create Task</strong>, choose the authorised run account, select <strong>Run whether user is logged on or not</strong>, and add a weekly trigger outside the RDS backup/maintenance windows.</li>
            <li>For Actions, run your tested sqlcmd command or approved credential-loading runner. Under Settings choose <strong>Do not start a new instance</strong> if the task is already running. Run the task once and review its Last Run Result and SQL output log before relying on the schedule.</li>
        </ol>
        <div class=""small te");
            WriteLiteral(@"xt-muted"">
            <a href=""https://docs.aws.amazon.com/AmazonRDS/latest/UserGuide/Appendix.SQLServer.CommonDBATasks.Agent.html"" target=""_blank"" rel=""noopener noreferrer"">AWS: SQL Server Agent support and limitations</a>
            · <a href=""https://learn.microsoft.com/en-us/ssms/agent/schedule-a-job"" target=""_blank"" rel=""noopener noreferrer"">Microsoft: schedule a SQL Server Agent job</a>
        </div>
    </div>
</details>
");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Authorization.IAuthorizationService AuthorizationService { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Services.LanguageService _localizer { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<object> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
