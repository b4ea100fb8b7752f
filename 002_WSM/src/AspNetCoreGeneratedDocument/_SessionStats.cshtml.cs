/*
 * Renders the agent statistics pane for one session from an ApplicationsStats model. With no
 * samples it writes a single explanatory paragraph. Otherwise it builds four summary cards, a note
 * with the sample count and a truncation hint, and a table with one row per sample in model order.
 * The first sample serves as the latest one for the disk-free cards, so Samples is expected to
 * list the newest sample first. The averages cover exactly the samples in Model.Samples, which is
 * the same set the table shows.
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
    /// These attributes tie the class to the _SessionStats view path and record SHA-256 checksums
    /// of that view and of _ViewImports. CreateNewOnMetadataUpdate requests a new type when
    /// metadata is updated in a running app.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"b2bf33046611994467abae57acbee791e706f81c67d3fce7c49aadbff24db8df", @"/Views/WorkSpacesApplications/_SessionStats.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/WorkSpacesApplications/_SessionStats.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_WorkSpacesApplications__SessionStats : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Services.AmazonWsm.ApplicationsStats>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Renders in one pass without awaiting, hence the suppressed warning 1998. Model.Samples
        /// must be non-null, because the first step calls Any on it.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 2 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
 // An empty sample list ends the pane after one paragraph. None of the averages below run in that
 // case, so Average never sees an empty sequence.
 if (!Model.Samples.Any())
{

#line default
#line hidden
#nullable disable
            WriteLiteral(" <p class=\"text-muted\">No agent statistics match this session’s instance, user and time window. The agent must report under the same user ID.</p> ");
#nullable restore
#line 4 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
}
else
{
    // First cannot throw here, since Any has just confirmed at least one sample. Only the two
    // disk-free cards read this element.
    var latest = Model.Samples.First();

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"row g-4 mb-5\">\r\n");
#nullable restore
#line 7 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
          
            // Each card is a (label, value) tuple so that one loop can render all four. CPU and
            // memory are averaged over every sample; ProcessorInUse values 10, 20 and 45 give
            // "25.0%". Disk free uses the latest sample only, as 100.0 × available / total;
            // RootAvailable 30 of RootTotal 120 gives "25.0%". Leading with 100.0 makes the
            // division floating point, so integer sizes are not truncated to 0. A total of zero or
            // less shows "Unknown" instead of dividing.
            var cards = new[] {
                (
                    "Average CPU",
                    Model.Samples.Average(s => s.ProcessorInUse).ToString("N1") + "%"
                ),
                (
                    "Average memory",
                    Model.Samples.Average(s => s.MemoryInUse).ToString("N1") + "%"
                ),
                (
                    "Latest root disk free",
                    latest.RootTotal > 0
                        ? (100.0 * latest.RootAvailable / latest.RootTotal).ToString("N1") + "%"
                        : "Unknown"
                ),
                (
                    "Latest user disk free",
                    latest.UserTotal > 0
                        ? (100.0 * latest.UserAvailable / latest.UserTotal).ToString("N1") + "%"
                        : "Unknown"
                ),
            };
        

#line default
#line hidden
#nullable disable
            WriteLiteral("        ");
#nullable restore
#line 29 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
         // Deconstructs each tuple into label and value, so the cards appear in array order: CPU,
         // memory, root disk, then user disk.
         foreach (var (label, value) in cards)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"col-6 col-lg-3\"><div class=\"bg-light rounded p-4 h-100\"><span class=\"text-muted fs-7\">");
#nullable restore
#line 30 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                                                                         Write(label);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span><div class=\"fs-2 fw-bold mt-2\">");
#nullable restore
#line 30 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                                                                                  Write(value);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div></div></div>\r\n");
#nullable restore
#line 31 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("    </div>\r\n    <p class=\"text-muted fs-7\">");
#nullable restore
#line 33 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                          // Count is the number of samples in the table, which is also the set the
                          // averages above cover.
                          Write(Model.Samples.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral(" samples · server-local timestamps · averages cover the displayed samples. ");
#nullable restore
#line 33 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                                                                   // Truncated only adds a sentence. The view does not
                                                                                                   // limit the samples itself; it reports the model's
                                                                                                   // flag and renders every sample it receives.
                                                                                                   Write(Model.Truncated ? "Showing the latest 500 samples." : "");

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\r\n    <div class=\"table-responsive wa-tab-table\"><table class=\"table table-row-dashed align-middle fs-7\"><thead><tr><th>Time</th><th>CPU</th><th>Memory</th><th>Memory available</th><th>Disk reads / writes</th><th>Network received / sent</th></tr></thead><tbody>\r\n");
#nullable restore
#line 35 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
         // Writes one table row per sample, in the same order as Samples, so the first row is the
         // sample used as the latest one.
         foreach (var s in Model.Samples)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral(" <tr><td>");
#nullable restore
#line 36 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                // Timestamps leave out the year and are shown as stored, with no time zone
                // conversion, which matches the server-local note above.
                Write(s.Updatetime.ToString("dd MMM HH:mm:ss"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td>");
#nullable restore
#line 36 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                              // CPU and memory percentages are written
                                                              // unformatted. They show the stored value's own
                                                              // precision, unlike the N1 averages on the cards.
                                                              Write(s.ProcessorInUse);

#line default
#line hidden
#nullable disable
            WriteLiteral("%</td><td>");
#nullable restore
#line 36 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                                                  Write(s.MemoryInUse);

#line default
#line hidden
#nullable disable
            WriteLiteral("%</td><td>");
#nullable restore
#line 36 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                                                                     // Treats AvailablePhysicalMemory as bytes and
                                                                                                     // divides by 1024³. The double literal keeps the
                                                                                                     // result fractional, so 4,294,967,296 gives "4.00"
                                                                                                     // GiB and 536,870,912 gives "0.50".
                                                                                                     Write((s.AvailablePhysicalMemory / (1024.0 * 1024 * 1024)).ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" GiB</td><td>");
#nullable restore
#line 36 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                                                                                                                                                 // Disk and network figures are only rounded to one
                                                                                                                                                                                 // decimal and never converted, so their units are
                                                                                                                                                                                 // whatever the agent recorded.
                                                                                                                                                                                 Write(s.DiskReads.ToString("N1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" / ");
#nullable restore
#line 36 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                                                                                                                                                                               Write(s.DiskWrites.ToString("N1"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td><td>");
#nullable restore
#line 36 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                                                                                                                                                                                                           Write(s.NetworkReceived.ToString("N1"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" / ");
#nullable restore
#line 36 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                                                                                                                                                                                                                                          Write(s.NetworkSent.ToString("N1"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</td></tr> ");
#nullable restore
#line 36 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
                                                                                                                                                                                                                                                                                  
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("    </tbody></table></div>\r\n    <p class=\"text-muted fs-8\">Disk and network values use the agent’s recorded units.</p>\r\n");
#nullable restore
#line 39 "/Views/WorkSpacesApplications/_SessionStats.cshtml"
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        /// <summary>
        /// Set by the view activator before rendering. This pane's markup uses none of these
        /// properties, and Html is typed to ApplicationsStats to match the model.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Services.AmazonWsm.ApplicationsStats> Html { get; private set; }
    }
}
#pragma warning restore 1591
