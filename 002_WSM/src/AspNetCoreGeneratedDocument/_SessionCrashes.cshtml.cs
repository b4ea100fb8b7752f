/*
 * Renders the crash detection pane for one session from an ApplicationsCrashes model. The pane
 * shows three summary counts and an optional latest-incident time, then either an empty-state
 * message or one expandable block per incident followed by pager links. ExecuteAsync writes the
 * markup in document order with help from three helpers. ShowPage builds pane links from the route
 * values in ViewData["CrashRoute"], Value replaces blank strings with "Not recorded", and Display
 * formats timestamps with a UTC suffix. The Refresh, Previous and Next links all go through
 * ShowPage, so they share route values and differ only in page. The range and pager math assumes a
 * 1-based Page and a positive PageSize.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Routing;
    using Microsoft.Extensions.Configuration;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Localization;
    using Microsoft.Extensions.Logging;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "/Views/_ViewImports.cshtml"
using System;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "/Views/_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "/Views/_ViewImports.cshtml"
using System.Linq;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "/Views/_ViewImports.cshtml"
using System.Threading.Tasks;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Builder;

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Hosting;

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Http;

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Routing;

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "/Views/_ViewImports.cshtml"
using Microsoft.Extensions.Configuration;

#line default
#line hidden
#nullable disable
#nullable restore
#line 10 "/Views/_ViewImports.cshtml"
using Microsoft.Extensions.DependencyInjection;

#line default
#line hidden
#nullable disable
#nullable restore
#line 11 "/Views/_ViewImports.cshtml"
using Microsoft.Extensions.Logging;

#line default
#line hidden
#nullable disable
#nullable restore
#line 12 "/Views/_ViewImports.cshtml"
using Microsoft.Extensions.Localization;

#line default
#line hidden
#nullable disable
#nullable restore
#line 13 "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Identity;

#line default
#line hidden
#nullable disable
#nullable restore
#line 14 "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc;

#line default
#line hidden
#nullable disable
#nullable restore
#line 15 "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.Rendering;

#line default
#line hidden
#nullable disable
#nullable restore
#line 16 "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.ViewFeatures;

#line default
#line hidden
#nullable disable
#nullable restore
#line 17 "/Views/_ViewImports.cshtml"
using WSM;

#line default
#line hidden
#nullable disable
#nullable restore
#line 18 "/Views/_ViewImports.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 19 "/Views/_ViewImports.cshtml"
using WSM.ViewModels;

#line default
#line hidden
#nullable disable
#nullable restore
#line 20 "/Views/_ViewImports.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// These attributes tie the class to the _SessionCrashes view path and record SHA-256 checksums
    /// of that view and of _ViewImports, so the runtime can detect when they no longer match.
    /// CreateNewOnMetadataUpdate requests a new type when metadata is updated in a running app. The
    /// class derives from RazorPage&lt;ApplicationsCrashes&gt;, so Model is typed.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"92109b0dacf781e4608c20798d5813366e964ad800cec899e3ca7024d80a360c", @"/Views/WorkSpacesApplications/_SessionCrashes.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/WorkSpacesApplications/_SessionCrashes.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_WorkSpacesApplications__SessionCrashes : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Services.AmazonWsm.ApplicationsCrashes>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Renders the pane in one pass without awaiting, hence warning 1998 is suppressed. The
        /// overview block is always written. The Total == 0 test then picks either the empty state
        /// or the incident list with its pager, so the pager never appears when there are no
        /// incidents.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The Refresh link always targets page 1 through ShowPage. It carries the same
            // data-wa-pane-link marker as the Previous and Next links.
            WriteLiteral("<div class=\"wa-activity-overview mb-5\">\r\n    <div class=\"d-flex justify-content-between align-items-start flex-wrap gap-3 mb-4\">\r\n        <div><h4 class=\"mb-1\">Crash detection</h4><span class=\"text-muted fs-7\">Application incidents in the selected session</span></div>\r\n        <a class=\"btn btn-sm btn-light-primary\" data-wa-pane-link");
            // BeginWriteAttribute opens the href attribute. Its final argument is the number of
            // WriteAttributeValue calls that follow (one here), and EndWriteAttribute must close
            // the attribute before any further markup is written.
            BeginWriteAttribute("href", " href=\"", 730, "\"", 748, 1);
#nullable restore
#line 6 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
// The false flag marks the value as non-literal, so the URL returned by ShowPage is HTML-encoded
// into the attribute.
WriteAttributeValue("", 737, ShowPage(1), 737, 11, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("><i class=\"fa-solid fa-rotate-right\" aria-hidden=\"true\"></i>Refresh</a>\r\n    </div>\r\n    <div class=\"row g-3\">\r\n        <div class=\"col-sm-4\"><div class=\"wa-activity-summary\"><div class=\"text-muted fs-7 mb-2\">Crash incidents</div><div");
            // The class attribute is built from three values: two fixed classes and one
            // conditional class. As a result, the incident count turns red (text-danger) only when
            // Total is above zero.
            BeginWriteAttribute("class", " class=\"", 983, "\"", 1043, 3);
            WriteAttributeValue("", 991, "fs-2", 991, 4, true);
            WriteAttributeValue(" ", 995, "fw-bold", 996, 8, true);
#nullable restore
#line 9 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
WriteAttributeValue(" ", 1003, Model.Total > 0 ? "text-danger" : "", 1004, 39, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 9 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                                                                                                                                 // N0 adds group separators and no decimals; under
                                                                                                                                                                                                 // en-US, 1234 shows as "1,234".
                                                                                                                                                                                                 Write(Model.Total.ToString("N0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div></div></div>\r\n        <div class=\"col-sm-4\"><div class=\"wa-activity-summary\"><div class=\"text-muted fs-7 mb-2\">Affected applications</div><div class=\"fs-2 fw-bold\">");
#nullable restore
#line 10 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                                                            // Applications and SourceEvents are separate counts
                                                                                                                            // taken straight from the model. SourceEvents can
                                                                                                                            // exceed Total because several events may describe
                                                                                                                            // one incident.
                                                                                                                            Write(Model.Applications.ToString("N0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div></div></div>\r\n        <div class=\"col-sm-4\"><div class=\"wa-activity-summary\"><div class=\"text-muted fs-7 mb-2\">Source events</div><div class=\"fs-2 fw-bold\">");
#nullable restore
#line 11 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                                                        Write(Model.SourceEvents.ToString("N0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div></div></div>\r\n    </div>\r\n    <p class=\"text-muted fs-8 mt-4 mb-0\">Several source events can describe one crash. Incidents match the full username, instance and first event time; ambiguous session matches are excluded.</p>\r\n");
#nullable restore
#line 13 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
 // The pattern match succeeds only when LatestUtc holds a DateTime. A missing value therefore
 // drops the whole "Latest incident" row instead of printing an empty one.
 if (Model.LatestUtc is DateTime latest)
{

#line default
#line hidden
#nullable disable
            WriteLiteral(" <div class=\"fs-8 text-muted mt-2\">Latest incident: ");
#nullable restore
#line 14 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                              Write(Display(latest));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div> ");
#nullable restore
#line 14 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                               
}

#line default
#line hidden
#nullable disable
            // Closes the overview block opened at the top. It is written outside the LatestUtc
            // condition so that the block is closed in both cases.
            WriteLiteral("</div>\r\n");
#nullable restore
#line 16 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
 // The branch depends on Total, not on how many Incidents the current page holds. Zero selects the
 // empty state; any other value renders the list and the pager.
 if (Model.Total == 0)
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"text-center rounded bg-light p-7\">\r\n        <i class=\"fa-solid fa-shield-halved fs-2 text-muted mb-4\" aria-hidden=\"true\"></i>\r\n        <h5>");
#nullable restore
#line 19 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
       // MissingIdentity picks both this heading and the explanation below it. When the flag is
       // false, the text says only that nothing matched; it does not say that crash monitoring is
       // on.
       Write(Model.MissingIdentity ? "Session identity unavailable" : "No matched crashes reported");

#line default
#line hidden
#nullable disable
            WriteLiteral("</h5>\r\n        <p class=\"text-muted mb-0\">");
#nullable restore
#line 20 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                              Write(Model.MissingIdentity ? "An instance ID and username are required to match crash records." : "No uploaded incidents match this session. This does not confirm that crash monitoring is enabled. Records with missing or different usernames cannot be attributed to this user.");

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n    </div>\r\n");
#nullable restore
#line 22 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
}
else
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"wa-crash-list\">\r\n");
#nullable restore
#line 25 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
         // Each incident becomes a <details> element, which the browser shows collapsed. The
         // summary row holds the name, first event time and exception code, and the body lists the
         // remaining facts in three groups.
         foreach (var crash in Model.Incidents)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <details class=\"wa-crash-incident\">\r\n                <summary>\r\n                    <span class=\"wa-crash-icon\"><i class=\"fa-solid fa-triangle-exclamation\" aria-hidden=\"true\"></i></span>\r\n                    <span class=\"wa-crash-title\"><span class=\"d-block fw-bold text-break\">");
#nullable restore
#line 29 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                              // Value turns a null, empty or whitespace-only
                                                                                              // string into "Not recorded", so every text fact
                                                                                              // renders some visible text.
                                                                                              Write(Value(crash.ApplicationName));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span><span class=\"d-block text-muted fs-8\">");
#nullable restore
#line 29 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                                                                                      Write(Display(crash.FirstEventUtc));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></span>\r\n                    <span class=\"badge badge-light-danger text-break\">");
#nullable restore
#line 30 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                 // The exception code appears twice per incident:
                                                                 // once in the summary badge and again in the body
                                                                 // next to the fault offset.
                                                                 Write(Value(crash.ExceptionCode));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                    <span class=\"text-muted fs-8 wa-crash-expand\">Details</span>\r\n                </summary>\r\n                <div class=\"wa-crash-body\">\r\n                    <h6 class=\"mb-4\">Application &amp; fault</h6>\r\n                    <dl class=\"wa-facts\">\r\n                        <dt>Application version</dt><dd>");
#nullable restore
#line 35 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                  Write(Value(crash.ApplicationVersion));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Application path</dt><dd>");
#nullable restore
#line 36 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                              Write(Value(crash.ApplicationPath));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Faulting module</dt><dd>");
#nullable restore
#line 37 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                              Write(Value(crash.FaultingModule));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Module version</dt><dd>");
#nullable restore
#line 38 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                              Write(Value(crash.FaultingModuleVersion));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Exception / offset</dt><dd>");
#nullable restore
#line 39 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                Write(Value(crash.ExceptionCode));

#line default
#line hidden
#nullable disable
            WriteLiteral(" / ");
#nullable restore
#line 39 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                      Write(Value(crash.FaultOffset));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Process ID</dt><dd>");
#nullable restore
#line 40 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                          // Nullable numbers cannot go through Value, which takes
                                          // a string, so they use ?. with ?? instead. A missing
                                          // ProcessId becomes "Not recorded", while 0 still shows
                                          // as "0" because only null is replaced.
                                          Write(crash.ProcessId?.ToString() ?? "Not recorded");

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Process creation (FILETIME UTC)</dt><dd>");
#nullable restore
#line 41 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                // The creation time is printed with plain ToString,
                                                                // not passed to Display. No date conversion happens
                                                                // here, and the value appears in the form the label
                                                                // names.
                                                                Write(crash.ProcessCreationFileTimeUtc?.ToString() ?? "Not recorded");

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                    </dl>\r\n                    <h6 class=\"mt-6 mb-4\">User &amp; device</h6>\r\n                    <dl class=\"wa-facts\">\r\n                        <dt>Username</dt><dd>");
#nullable restore
#line 45 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                        Write(Value(crash.Username));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Windows SID</dt><dd>");
#nullable restore
#line 46 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                       // UserId is shown under the Windows SID label and, like
                                       // every string fact, falls back to "Not recorded" when it
                                       // is blank.
                                       Write(Value(crash.UserId));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>User attribution</dt><dd>");
#nullable restore
#line 47 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                Write(Value(crash.UserAttribution));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Windows session ID</dt><dd>");
#nullable restore
#line 48 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                               // WindowsSessionId follows the same ?. / ?? pattern
                                               // as ProcessId, so only a null value reads "Not
                                               // recorded".
                                               Write(crash.WindowsSessionId?.ToString() ?? "Not recorded");

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Computer</dt><dd>");
#nullable restore
#line 49 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                        Write(Value(crash.ComputerName));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Instance / source</dt><dd>");
#nullable restore
#line 50 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                 Write(Value(crash.InstanceId));

#line default
#line hidden
#nullable disable
            WriteLiteral(" / ");
#nullable restore
#line 50 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                             // The instance ID and its source are joined by " /
                                                                             // ", and each side falls back on its own. One side
                                                                             // can read "Not recorded" while the other has a
                                                                             // value.
                                                                             Write(Value(crash.InstanceIdSource));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                    </dl>\r\n                    <h6 class=\"mt-6 mb-4\">Event evidence</h6>\r\n                    <dl class=\"wa-facts mb-0\">\r\n                        <dt>Incident ID</dt><dd>");
#nullable restore
#line 54 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                           // CrashId is written without Value, so it has no "Not
                                           // recorded" fallback; a null writes nothing at all.
                                           Write(crash.CrashId);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Report ID</dt><dd>");
#nullable restore
#line 55 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                         // ReportId uses the nullable pattern, so a missing report
                                         // prints "Not recorded" rather than an empty cell.
                                         Write(crash.ReportId?.ToString() ?? "Not recorded");

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Provider / event ID</dt><dd>");
#nullable restore
#line 56 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                  Write(Value(crash.Provider));

#line default
#line hidden
#nullable disable
            WriteLiteral(" / ");
#nullable restore
#line 56 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                        // EventId is written directly after the provider,
                                                                        // without any fallback text.
                                                                        Write(crash.EventId);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Source event count</dt><dd>");
#nullable restore
#line 57 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                 Write(crash.SourceEventCount.ToString("N0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Event record IDs</dt><dd>");
#nullable restore
#line 58 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                // Null and empty lists both produce "Not recorded",
                                                // because a null EventRecordIds makes the lifted
                                                // comparison null > 0 false. Otherwise the IDs are
                                                // joined with ", ", so 4012 and 4013 become "4012,
                                                // 4013".
                                                Write(crash.EventRecordIds?.Count > 0 ? string.Join(", ", crash.EventRecordIds) : "Not recorded");

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>First / last event</dt><dd>");
#nullable restore
#line 59 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                   // The first and last event times are stacked with a
                                                   // <br />. Both go through Display and so carry the "
                                                   // UTC" suffix.
                                                   Write(Display(crash.FirstEventUtc));

#line default
#line hidden
#nullable disable
            WriteLiteral("<br />");
#nullable restore
#line 59 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                        Write(Display(crash.LastEventUtc));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                        <dt>Collection window</dt><dd>");
#nullable restore
#line 60 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                  // Display takes a non-nullable DateTime, so the
                                                  // window start and end always have a value to show
                                                  // and have no "Not recorded" case.
                                                  Write(Display(crash.WindowStartUtc));

#line default
#line hidden
#nullable disable
            WriteLiteral("<br />");
#nullable restore
#line 60 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                      Write(Display(crash.WindowEndUtc));

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd>\r\n                    </dl>\r\n                </div>\r\n            </details>\r\n");
#nullable restore
#line 64 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("    </div>\r\n    <div class=\"d-flex justify-content-between align-items-center flex-wrap gap-3 pt-5\">\r\n        <span class=\"text-muted fs-7\">Showing ");
#nullable restore
#line 67 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                       // The range start is the 1-based position of the first
                                       // incident on this page. Example: Page 2 with PageSize 20
                                       // gives (2 − 1) × 20 + 1 = 21.
                                       Write((Model.Page - 1) * Model.PageSize + 1);

#line default
#line hidden
#nullable disable
            WriteLiteral("–");
#nullable restore
#line 67 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                   // Math.Min caps the range end at Total on the last
                                                                                   // page. Example: Page 3, PageSize 20, Total 45 gives
                                                                                   // min(60, 45) = 45, so the text reads "41–45 of 45
                                                                                   // incidents".
                                                                                   Write(Math.Min(Model.Page * Model.PageSize, Model.Total));

#line default
#line hidden
#nullable disable
            WriteLiteral(" of ");
#nullable restore
#line 67 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                                              Write(Model.Total);

#line default
#line hidden
#nullable disable
            WriteLiteral(" incidents</span>\r\n        <nav class=\"d-flex gap-2\" aria-label=\"Crash incident pages\">\r\n");
#nullable restore
#line 69 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
             // Previous is rendered only after the first page, and it links to Page − 1 through
             // ShowPage.
             if (Model.Page > 1) {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <a class=\"btn btn-sm btn-light\" data-wa-pane-link");
            BeginWriteAttribute("href", " href=\"", 6142, "\"", 6173, 1);
#nullable restore
#line 69 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
WriteAttributeValue("", 6149, ShowPage(Model.Page - 1), 6149, 24, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Previous</a> ");
#nullable restore
#line 69 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                                                                            }

#line default
#line hidden
#nullable disable
            // The current page is shown as a non-link element marked aria-current="page", so it
            // always appears between the two optional links.
            WriteLiteral("            <span class=\"btn btn-sm btn-light-primary\" aria-current=\"page\">");
#nullable restore
#line 70 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                     Write(Model.Page);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n");
#nullable restore
#line 71 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
             // Next appears only while incidents remain after this page. Example: with PageSize 20
             // and Total 45, page 2 reaches 40 < 45 and shows Next, but page 3 reaches 60 and does
             // not. A Total of exactly 40 also hides Next on page 2.
             if (Model.Page * Model.PageSize < Model.Total) {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <a class=\"btn btn-sm btn-light\" data-wa-pane-link");
            BeginWriteAttribute("href", " href=\"", 6397, "\"", 6428, 1);
#nullable restore
#line 71 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
WriteAttributeValue("", 6404, ShowPage(Model.Page + 1), 6404, 24, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">Next</a> ");
#nullable restore
#line 71 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
                                                                                                                                               }

#line default
#line hidden
#nullable disable
            // Closes the pager row and the else branch's markup. These elements are written only
            // when Total is above zero.
            WriteLiteral("        </nav>\r\n    </div>\r\n");
#nullable restore
#line 74 "/Views/WorkSpacesApplications/_SessionCrashes.cshtml"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject properties are set by the view activator before rendering. Of these, only
        /// Url is used, by ShowPage.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Authorization.IAuthorizationService AuthorizationService { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Services.LanguageService _localizer { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Services.AmazonWsm.ApplicationsCrashes> Html { get; private set; }

        /// <summary>
        /// Builds a link to the Crashes action. It copies the values in ViewData["CrashRoute"] into
        /// a new RouteValueDictionary, so the stored object is left unchanged, then sets page,
        /// replacing any page already present. If CrashRoute is absent, the dictionary starts empty
        /// and the link carries only page. The controller comes from those values or from the
        /// current request's route.
        /// </summary>
        private string ShowPage(int page) => Url.Action("Crashes", new RouteValueDictionary(ViewData["CrashRoute"]) { ["page"] = page });

        /// <summary>
        /// Returns "Not recorded" for null, empty or whitespace-only input and returns the input
        /// unchanged otherwise, including any surrounding spaces. Being static, it needs no page
        /// instance.
        /// </summary>
        internal static string Value(string value) => string.IsNullOrWhiteSpace(value) ? "Not recorded" : value;

        /// <summary>
        /// Formats the value as a two-digit day, abbreviated month name, four-digit year and
        /// 24-hour time, then appends " UTC". It ignores the DateTime's Kind and converts nothing,
        /// so callers must pass UTC values. The month name follows the current culture.
        /// </summary>
        internal static string Display(DateTime value) => value.ToString("dd MMM yyyy HH:mm:ss") + " UTC";
    }
}
#pragma warning restore 1591
