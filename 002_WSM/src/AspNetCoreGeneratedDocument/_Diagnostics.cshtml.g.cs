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
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"97bbf0e0273481739834257100a4ba6e784b1c639c348cdbb0fb7d0e4f7d5aff", @"/Views/DatabaseHealth/_Diagnostics.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/DatabaseHealth/_Diagnostics.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_DatabaseHealth__Diagnostics : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Models.Dto.DatabaseDiagnosticsReport>
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
  
    string deadlockReportSql = """
-- Connect to the same RDS instance in SSMS as admin.
-- Select the WSM application database (for example PortalCore)
-- in the database dropdown before running this read-only report.

IF DB_ID() <= 4 OR DB_NAME() = N'rdsadmin'
    THROW 50000, 'Select the WSM application database before running this report.', 1;

SELECT
    @@SERVERNAME AS ServerName,
    DB_NAME() AS DatabaseName,
    SUSER_SNAME() AS CurrentLogin,
    SERVERPROPERTY('ProductVersion') AS SQLVersion,
    HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER STATE') AS CanViewServerState,
    HAS_PERMS_BY_NAME(NULL, NULL, 'VIEW SERVER PERFORMANCE STATE') AS CanViewServerPerformanceState;

DECLARE @DbId int = DB_ID(), @Buffer xml;

SELECT @Buffer = TRY_CAST(t.target_data AS xml)
FROM sys.dm_xe_sessions AS s
INNER JOIN sys.dm_xe_session_targets AS t
    ON t.event_session_address = s.address
WHERE s.name = N'system_health'
  AND t.target_name = N'ring_buffer';

IF @Buffer IS NULL
BEGIN
    SELECT N'system_health ring buffer is unavailable for this connection.' AS DiagnosticNote;
    RETURN;
END;

SELECT @Buffer.value('(/RingBufferTarget/@truncated)[1]', 'int') AS RingBufferTruncated;

SELECT
    e.n.value('(@timestamp)[1]', 'datetime2') AS EventTimeUTC,
    e.n.query('(data/value/deadlock)[1]') AS DeadlockGraph
FROM @Buffer.nodes('/RingBufferTarget/event[@name="xml_deadlock_report"]') AS e(n)
WHERE e.n.exist('data/value/deadlock/process-list/process[@currentdb=sql:variable("@DbId")]') = 1
ORDER BY EventTimeUTC DESC;
""";
    var fragmentedTableCount = Model.FragmentedIndexes.Select(x => (x.SchemaName, x.TableName)).Distinct().Count();

#line default
#line hidden
#nullable restore
            WriteLiteral(@"<div class=""col-12"">
    <div class=""text-muted small"">Diagnostics checked ");
#nullable restore
                                                Write(Model.CheckedAtUtc.ToString("yyyy-MM-dd HH:mm:ss"));

#line default
#line hidden
#nullable restore
            WriteLiteral(" UTC. Results are cached for up to five minutes.</div>\r\n</div>\r\n<div class=\"col-12\">\r\n    <div class=\"card\">\r\n        <div class=\"card-header\">\r\n            <h3 class=\"card-title\">Tables with index fragmentation above 30%</h3>\r\n");
#nullable restore
            if (Model.FragmentationAvailable)
            {

#line default
#line hidden
#nullable restore
                WriteLiteral("                <div class=\"card-toolbar\"><span");
                BeginWriteAttribute("class", " class=\"", 2189, "\"", 2258, 2);
                WriteAttributeValue("", 2197, "badge", 2197, 5, true);
#nullable restore
WriteAttributeValue(" ", 2202, fragmentedTableCount > 0 ? "bg-warning text-dark" : "bg-secondary", 2203, 55, false);

#line default
#line hidden
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
                                                                                                                                               Write(fragmentedTableCount);

#line default
#line hidden
#nullable restore
                WriteLiteral(" table(s) / ");
#nullable restore
                                                                                                                                                                             Write(Model.FragmentedIndexes.Count);

#line default
#line hidden
#nullable restore
                WriteLiteral(" index partition(s)</span></div>\r\n");
#nullable restore
            }

#line default
#line hidden
#nullable restore
            WriteLiteral("        </div>\r\n        <div class=\"card-body\">\r\n");
#nullable restore
            if (!Model.FragmentationAvailable)
            {

#line default
#line hidden
#nullable restore
                WriteLiteral("                <div class=\"alert alert-secondary mb-0\">");
#nullable restore
                                                  Write(Model.FragmentationNote);

#line default
#line hidden
#nullable restore
                WriteLiteral("</div>\r\n");
#nullable restore
            }
            else if (Model.FragmentedIndexes.Count == 0)
            {

#line default
#line hidden
#nullable restore
                WriteLiteral("                <div>No rowstore index partitions above 30% fragmentation were found.</div>\r\n");
#nullable restore
            }
            else
            {

#line default
#line hidden
#nullable restore
                WriteLiteral("                <div class=\"table-responsive\" style=\"max-height: 450px; overflow-y: auto;\">\r\n                    <table class=\"table table-row-dashed align-middle\">\r\n                        <thead><tr><th>Table</th><th>Index</th><th>Partition</th><th>Fragmentation</th><th>Pages</th><th>Size</th><th>Note</th></tr></thead>\r\n                        <tbody>\r\n");
#nullable restore
                         foreach (var index in Model.FragmentedIndexes)
                        {

#line default
#line hidden
#nullable restore
                WriteLiteral("                            <tr>\r\n                                <td>");
#nullable restore
                               Write(index.SchemaName + "." + index.TableName);

#line default
#line hidden
#nullable restore
                WriteLiteral("</td>\r\n                                <td>");
#nullable restore
                               Write(index.IndexName);

#line default
#line hidden
#nullable restore
                WriteLiteral("</td>\r\n                                <td>");
#nullable restore
                               Write(index.PartitionNumber);

#line default
#line hidden
#nullable restore
                WriteLiteral("</td>\r\n                                <td>");
#nullable restore
                               Write(index.FragmentationPercent.ToString("0.0"));

#line default
#line hidden
#nullable restore
                WriteLiteral("%</td>\r\n                                <td>");
#nullable restore
                               Write(index.PageCount.ToString("N0"));

#line default
#line hidden
#nullable restore
                WriteLiteral("</td>\r\n                                <td>");
#nullable restore
                               Write((index.PageCount / 128m).ToString("N1"));

#line default
#line hidden
#nullable restore
                WriteLiteral(" MB</td>\r\n                                <td>");
#nullable restore
                               Write(index.PageCount < 1000 ? "Small index (under 1,000 pages)" : "Review workload and maintenance needs");

#line default
#line hidden
#nullable restore
                WriteLiteral("</td>\r\n                            </tr>\r\n");
#nullable restore
                        }

#line default
#line hidden
#nullable restore
                WriteLiteral("                        </tbody>\r\n                    </table>\r\n                </div>\r\n");
#nullable restore
            }

#line default
#line hidden
#nullable restore
            WriteLiteral("            <div class=\"text-muted small mt-3\">Fragmentation applies to individual indexes and partitions. Small indexes are included but usually have lower maintenance priority. Heaps and columnstore indexes are excluded. This report does not perform maintenance or establish the cause of deadlocks.</div>\r\n            ");
#nullable restore
       Write(await Html.PartialAsync("_IndexMaintenance"));

#line default
#line hidden
#nullable restore
            WriteLiteral("\r\n        </div>\r\n    </div>\r\n</div>\r\n<div class=\"col-12\">\r\n    <div class=\"card\">\r\n        <div class=\"card-header\">\r\n            <h3 class=\"card-title\">Database deadlocks</h3>\r\n");
#nullable restore
            if (Model.DeadlocksAvailable)
            {

#line default
#line hidden
#nullable restore
                WriteLiteral("                <div class=\"card-toolbar\"><span");
                BeginWriteAttribute("class", " class=\"", 4698, "\"", 4782, 2);
                WriteAttributeValue("", 4706, "badge", 4706, 5, true);
#nullable restore
WriteAttributeValue(" ", 4711, Model.Deadlocks.Count > 0 ? "bg-warning text-dark" : "bg-secondary", 4712, 70, false);

#line default
#line hidden
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
                                                                                                                                                  Write(Model.Deadlocks.Count);

#line default
#line hidden
#nullable restore
                WriteLiteral(" retained event(s) shown</span></div>\r\n");
#nullable restore
            }

#line default
#line hidden
#nullable restore
            WriteLiteral("        </div>\r\n        <div class=\"card-body\">\r\n");
#nullable restore
            if (!Model.DeadlocksAvailable)
            {

#line default
#line hidden
#nullable restore
                WriteLiteral("                <div");
                BeginWriteAttribute("class", " class=\"", 4989, "\"", 5075, 2);
                WriteAttributeValue("", 4997, "alert", 4997, 5, true);
#nullable restore
WriteAttributeValue(" ", 5002, Model.DeadlockPermissionMissing ? "alert-warning" : "alert-secondary", 5003, 72, false);

#line default
#line hidden
                EndWriteAttribute();
                WriteLiteral(">");
#nullable restore
                                                                                                                                     Write(Model.DeadlockNote);

#line default
#line hidden
#nullable restore
                WriteLiteral("</div>\r\n");
#nullable restore
                if (Model.DeadlockPermissionMissing)
                {

#line default
#line hidden
#nullable restore
                    WriteLiteral("                    <div class=\"border rounded p-3 mb-3\">\r\n                        <h4>Access deadlock diagnostics using SQL Server Management Studio (SSMS)</h4>\r\n                        <p>Log into SSMS as the SQL administrator (the RDS master/admin login) on the same RDS instance. Choose either to enable diagnostics for WSM\'s SQL login or collect the report manually without changing its permissions.</p>\r\n");
#nullable restore
                        if (!string.IsNullOrEmpty(Model.DiagnosticLogin))
                        {

#line default
#line hidden
#nullable restore
                            WriteLiteral("                            <p>WSM SQL login: <strong>");
#nullable restore
                                             Write(Model.DiagnosticLogin);

#line default
#line hidden
#nullable restore
                            WriteLiteral("</strong><br />\r\n                               Permission required by this SQL Server version: <code>");
#nullable restore
                                                                                      Write(Model.RequiredDeadlockPermission);

#line default
#line hidden
#nullable restore
                            WriteLiteral("</code></p>\r\n");
#nullable restore
                        }

#line default
#line hidden
#nullable restore
                    WriteLiteral(@"                        <h5>Option 1: Enable the deadlock card for WSM</h5>
                        <ol>
                            <li>In SSMS Object Explorer, expand <strong>Security → Logins</strong>.</li>
                            <li>Right-click <strong>DorlafenDBA</strong> (or the WSM SQL login shown above) and select <strong>Properties</strong>.</li>
                            <li>Select <strong>Securables</strong>. If the server is not listed, select <strong>Search → All objects of the types → Servers</strong> and add it.</li>
                            <li>Select the server, find <strong>View server state</strong> in the permissions list, and tick <strong>Grant</strong>. Select <strong>OK</strong> to save.</li>
                            <li>Wait one minute for WSM's unavailable snapshot to expire, then select <strong>Refresh diagnostics</strong>. If it still reports missing access, reconnect WSM's database sessions and check again.</li>
                        </ol>
                        <p>Granting View server state was verified to enable the deadlock report on our SQL Server 2022 RDS instance. It provides server-wide diagnostic v");
                    WriteLiteral(@"isibility; WSM filters the displayed events to its application database.</p>
                        <h5>Option 2: Collect the report as SQL admin without changing DorlafenDBA permissions</h5>
                        <ol>
                            <li>Keep the SSMS connection logged in as SQL admin.</li>
                            <li>Open <strong>New Query</strong> and select the WSM application database (for example, PortalCore) in the database dropdown.</li>
                            <li>Select <strong>Copy SQL</strong> below, paste the read-only script into the query window, and run it.</li>
                            <li>Save the EventTimeUTC and DeadlockGraph results for investigation. Click a graph's XML value to view it; save the deadlock XML with an .xdl extension to open it as a graph in SSMS.</li>
                        </ol>
                        <div class=""d-flex align-items-center gap-3 mb-2"">
                            <button type=""button"" class=""btn btn-sm btn-light-primary"" data-copy-deadlock-sql aria-controls=""dea");
                    WriteLiteral("dlock-report-sql\">Copy SQL</button>\r\n                            <span data-copy-sql-status class=\"small text-muted\" role=\"status\" aria-live=\"polite\"></span>\r\n                        </div>\r\n                        <pre id=\"deadlock-report-sql\" class=\"bg-light p-3\" style=\"white-space: pre-wrap; overflow-wrap: anywhere; max-height: 500px; overflow-y: auto;\">");
#nullable restore
                                                                                                                                                                                Write(deadlockReportSql);

#line default
#line hidden
#nullable restore
                    WriteLiteral("</pre>\r\n                        <p>Option 2 leaves DorlafenDBA permissions unchanged. Running the script in SSMS does not populate this card; it provides a manual report for investigation.</p>\r\n                        <p class=\"mb-2\">If SSMS also reports a permission error, provide the exact error and the first result set to the RDS administrator or AWS Support. Do not change WSM\'s application connection to the master account for this report.</p>\r\n                        <p class=\"mb-0\">Only retained events are returned. A RingBufferTruncated value of 1 means some events may be missing; an empty event result does not establish that no deadlocks occurred.</p>\r\n                    </div>\r\n");
#nullable restore
                }
            }

#line default
#line hidden
#nullable restore
             if (Model.ReadCommittedSnapshotEnabled.HasValue)
            {

#line default
#line hidden
#nullable restore
                WriteLiteral("                <div class=\"mb-3\">Read committed snapshot: <strong>");
#nullable restore
                                                           Write(Model.ReadCommittedSnapshotEnabled.Value ? "Enabled" : "Disabled");

#line default
#line hidden
#nullable restore
                WriteLiteral("</strong></div>\r\n");
#nullable restore
            }

#line default
#line hidden
#nullable restore
            WriteLiteral("            <div class=\"text-muted small mb-3\">Latest 50 deadlocks involving this database still retained in system_health memory. This is limited history, not a complete 24-hour count. Empty results do not prove that no deadlocks occurred. Captured SQL may be truncated.</div>\r\n");
#nullable restore
            if (Model.RingBufferTruncated)
            {

#line default
#line hidden
#nullable restore
                WriteLiteral("                <div class=\"alert alert-warning\">SQL Server reports that the ring buffer XML is truncated. Some events may be missing.</div>\r\n");
#nullable restore
            }
            if (Model.DeadlocksAvailable && Model.Deadlocks.Count == 0)
            {

#line default
#line hidden
#nullable restore
                WriteLiteral("                <div>No deadlocks involving this database were found in the retained events.</div>\r\n");
#nullable restore
            }
            foreach (var deadlock in Model.Deadlocks)
            {

#line default
#line hidden
#nullable restore
                WriteLiteral("                <details class=\"border rounded p-3 mb-3\">\r\n                    <summary>\r\n                        <strong>");
#nullable restore
                           Write(deadlock.EventTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff"));

#line default
#line hidden
#nullable restore
                WriteLiteral(" UTC</strong>\r\n                        — Victim session(s): ");
#nullable restore
                                        Write(string.Join(", ", deadlock.Processes.Where(x => x.IsVictim).Select(x => x.SessionId)));

#line default
#line hidden
#nullable restore
                WriteLiteral("\r\n                        <span class=\"d-block text-muted small\">");
#nullable restore
                                                         Write(string.Join("; ", deadlock.Resources));

#line default
#line hidden
#nullable restore
                WriteLiteral("</span>\r\n                    </summary>\r\n");
#nullable restore
                    foreach (var process in deadlock.Processes)
                    {

#line default
#line hidden
#nullable restore
                WriteLiteral("                        <div class=\"border-top mt-3 pt-3\">\r\n                            <div class=\"fw-semibold\">Session ");
#nullable restore
                                                         Write(process.SessionId);

#line default
#line hidden
#nullable restore
                WriteLiteral(" ");
#nullable restore
                                                                    Write(process.IsVictim ? "(victim)" : "");

#line default
#line hidden
#nullable restore
                WriteLiteral(" — ");
#nullable restore
                                                                                                Write(process.Hostname);

#line default
#line hidden
#nullable restore
                WriteLiteral("</div>\r\n                            <div class=\"small text-muted\">");
#nullable restore
                                                      Write(process.Application);

#line default
#line hidden
#nullable restore
                WriteLiteral(" · ");
#nullable restore
                                                                              Write(process.Transaction);

#line default
#line hidden
#nullable restore
                WriteLiteral(" · ");
#nullable restore
                                                                                                      Write(process.IsolationLevel);

#line default
#line hidden
#nullable restore
                WriteLiteral("</div>\r\n                            <pre class=\"bg-light p-3 mt-2 mb-0\" style=\"white-space: pre-wrap; overflow-wrap: anywhere; max-height: 300px; overflow-y: auto;\">");
#nullable restore
                                                                                                                                                                                   Write(process.SqlText);

#line default
#line hidden
#nullable restore
                WriteLiteral("</pre>\r\n                        </div>\r\n");
#nullable restore
                    }

#line default
#line hidden
#nullable restore
                WriteLiteral(@"                    <details class=""mt-3"">
                        <summary>Deadlock XML</summary>
                        <pre class=""bg-light p-3 mt-2"" style=""white-space: pre-wrap; overflow-wrap: anywhere; max-height: 350px; overflow-y: auto;"">");
#nullable restore
                                                                                                                                                        Write(deadlock.GraphXml);

#line default
#line hidden
#nullable restore
                WriteLiteral("</pre>\r\n                    </details>\r\n                </details>\r\n");
#nullable restore
            }

#line default
#line hidden
#nullable restore
            WriteLiteral("        </div>\r\n    </div>\r\n</div>\r\n\r\n");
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Models.Dto.DatabaseDiagnosticsReport> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
