/*
 * Renders graph cards from a DirectoriesViewModel in two rows, Session Latency and then Session
 * Launch Time. Each row has one col-3 card per item of Model.DirectoryGraphs, so both rows list
 * the directories in the same order. Each card shows the directory label and then either an alert
 * saying there is no data for the last seven days, or an empty div followed by the BarGraph
 * partial fed that directory's series. The div id and the partial's Id are both the series prefix
 * plus directory.Id. This gives each directory and series its own element, and the partial
 * receives the same id as the div written just before it.
 */
namespace AspNetCoreGeneratedDocument
{
    using global::Microsoft.AspNetCore.Builder;
    using global::Microsoft.AspNetCore.Html;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.Routing;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Net.Http;
    using global::System.Threading.Tasks;
    using global::Microsoft.Extensions.Configuration;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::WSM;
    using global::AspNetCoreGeneratedDocument;
    using global::Microsoft.AspNetCore.Identity;
    using global::Microsoft.AspNetCore.Mvc.Razor;
    using global::Microsoft.EntityFrameworkCore;
#line (2,2)-(2,34) "C:\DevSource\web-session-manager\WebSessionManager\Views\_ViewImports.cshtml"
using WSM

#line default
#line hidden
    ;
#line (3,2)-(3,41) "C:\DevSource\web-session-manager\WebSessionManager\Views\_ViewImports.cshtml"
using Models

#line default
#line hidden
    ;
#line (4,2)-(4,36) "C:\DevSource\web-session-manager\WebSessionManager\Views\_ViewImports.cshtml"
using WSM.ViewModels

#line default
#line hidden
    ;
#line (7,2)-(7,45) "C:\DevSource\web-session-manager\WebSessionManager\Views\_ViewImports.cshtml"
using WSM.ViewModels.AppStream

#line default
#line hidden
    ;
#line (8,2)-(8,37) "C:\DevSource\web-session-manager\WebSessionManager\Views\_ViewImports.cshtml"
using WSM.ViewModels.User

#line default
#line hidden
    ;
#line (10,2)-(10,55) "C:\DevSource\web-session-manager\WebSessionManager\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Authentication

#line default
#line hidden
    ;
#line (11,2)-(11,55) "C:\DevSource\web-session-manager\WebSessionManager\Views\_ViewImports.cshtml"
using Microsoft.AspNetCore.Identity

#line default
#line hidden
    ;
    /// <summary>
    /// These attributes tie the class to its view and the view imports by SHA-256 checksums, and
    /// record the application-relative view path as its Identifier.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"17548ba6510b0e00d45ff74a889af1c8df77bef2f084f94953b73594f39169c6", @"/Views/Resource/GetDirectoryCards.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Resource/GetDirectoryCards.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Resource_GetDirectoryCards : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<WSM.ViewModels.Resource.DirectoriesViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the latency row and then the launch-time row. Each partial is awaited before the
        /// next card is written, so the cards are rendered one at a time in list order.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n<h3 class=\"text-info\">Session Latency</h3>\r\n<div class=\"row mb-10\">    \r\n");
#nullable restore
#line (4,6)-(4,42) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
     // Produces one latency card per directory. An empty DirectoryGraphs leaves the row with only
     // its heading.
     foreach (var directory in Model.DirectoryGraphs)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"col-3 d-flex\">\r\n            <div class=\"card flex-fill\" style=\"margin-bottom: 20px\">\r\n                <div class=\"card-header\">\r\n                    <h3 class=\"card-title\">");
#nullable restore
#line (8,45)-(8,62) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
                                       // The label is HTML-encoded into the card title.
                                       Write(directory.Label);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</h3>
                </div>
                <div class=""card-body"">
                   
");
#nullable restore
#line (11,20)-(11,83) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
                    // LatencyGraph must be non-null, because Any() throws on null instead of
                    // falling through to the alert. An empty series shows the alert and skips the
                    // partial.
                    if (!directory.LatencyGraph.Any())
                    {

#line default
#line hidden
#nullable disable
            // The alert's seven-day wording is fixed text and is not derived from the data.
            WriteLiteral("                        <div class=\"alert alert-secondary text-dark\">No latency data available for last 7 days</div>\r\n");
#nullable restore
#line (13,20)-(13,27) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
                    }
                    else
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <div");
            // Builds the id from a literal prefix and the encoded directory id. For Id 5 this
            // gives id="latency_5".
            BeginWriteAttribute("id", " id=\"", 788, "\"", 814, 2);
            WriteAttributeValue("", 793, "latency_", 793, 8, true);
#nullable restore
#line (15,32)-(15,45) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
WriteAttributeValue("", 801,   directory.Id, 801, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("></div>\r\n");
#nullable restore
#line (16,24)-(16,267) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
                        // The partial gets the same "latency_" + Id as the div above, so the two
                        // stay in step only while both expressions match. For Id 5: Id
                        // "latency_5", Prefix "lat_5", Type "Latency", Height 200, labels on and
                        // ConnectNulls false.
                        Write(await Html.PartialAsync("BarGraph", new BarGraphViewModel { DataPoints = directory.LatencyGraph, Id = "latency_" + directory.Id, Name = "Latency", Prefix = "lat_" + directory.Id, Type = "Latency", Height = 200, ShowLabels = true, ConnectNulls = false }));

#line default
#line hidden
#nullable disable
#nullable restore
#line (16,268)-(16,269) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
                                                                                                                                                                                                                                                                                  ;
                    }

#line default
#line hidden
#nullable disable
            // Closes the card. Each card is col-3, so four fit across a row before the grid wraps.
            WriteLiteral("                </div>\r\n            </div>            \r\n        </div>        \r\n");
#nullable restore
#line (21,3)-(21,7) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
    }

#line default
#line hidden
#nullable disable
            // Unlike the first row, this heading sits inside the row div next to the cards.
            WriteLiteral("</div>\r\n<div class=\"row\">\r\n    <h3 class=\"text-info\">Session Launch Time</h3>\r\n");
#nullable restore
#line (24,6)-(24,42) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
     // Enumerates DirectoryGraphs a second time. The launch cards line up with the latency cards
     // only if the sequence yields the same order on each pass.
     foreach (var directory in Model.DirectoryGraphs)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"col-3 d-flex\">\r\n            <div class=\"card flex-fill\" style=\"margin-bottom: 20px\">\r\n                <div class=\"card-header\">\r\n                    <h3 class=\"card-title\">");
#nullable restore
#line (28,45)-(28,62) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
                                       Write(directory.Label);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h3>\r\n                </div>\r\n                <div class=\"card-body\">\r\n\r\n");
#nullable restore
#line (31,20)-(31,87) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
                    // LaunchTimeGraph must likewise be non-null. An empty series shows the
                    // launch-time alert.
                    if (!directory.LaunchTimeGraph.Any())
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <div class=\"alert alert-secondary text-dark\">No launch time data available for last 7 days</div>\r\n");
#nullable restore
#line (33,20)-(33,27) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
                    }
                    else
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <div");
            // For Id 5 this gives id="launchtime_5", which is distinct from "latency_5" so the two
            // charts of one directory do not share an element.
            BeginWriteAttribute("id", " id=\"", 2782, "\"", 2811, 2);
            WriteAttributeValue("", 2787, "launchtime_", 2787, 11, true);
#nullable restore
#line (35,35)-(35,48) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
WriteAttributeValue("", 2798,   directory.Id, 2798, 13, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("></div>\r\n");
#nullable restore
#line (36,24)-(36,358) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
                        // Same settings as the latency graph except Name, Type "LaunchTime",
                        // Prefix "lau_" + Id, and an added MarkerSize of 1. For Id 5 the Id is
                        // "launchtime_5" and the Prefix is "lau_5".
                        Write(await Html.PartialAsync("BarGraph", new BarGraphViewModel { DataPoints = directory.LaunchTimeGraph, Id = "launchtime_" + directory.Id, Name = "Launch Time", Prefix = "lau_" + directory.Id, Type = "LaunchTime", Height = 200, ShowLabels = true, ConnectNulls = false, MarkerSize = 1 }));

#line default
#line hidden
#nullable disable
#nullable restore
#line (36,359)-(36,360) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
                                                                                                                                                                                                                                                                              ;
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </div>\r\n            </div>\r\n        </div>\r\n");
#nullable restore
#line (40,3)-(40,7) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\GetDirectoryCards.cshtml"
    }

#line default
#line hidden
#nullable disable
            // Closes the second row.
            WriteLiteral("</div>");
        }
        #pragma warning restore 1998
#nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Authorization.IAuthorizationService AuthorizationService { get; private set; } = default!;

#line default
#line hidden
#nullable disable
#nullable restore
        /// <summary>
        /// Injected here but not called in this view's markup.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Services.LanguageService _localizer { get; private set; } = default!;

#line default
#line hidden
#nullable disable
#nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;

#line default
#line hidden
#nullable disable
#nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;

#line default
#line hidden
#nullable disable
#nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;

#line default
#line hidden
#nullable disable
#nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;

#line default
#line hidden
#nullable disable
#nullable restore
        /// <summary>
        /// Renders the BarGraph partial for each card with data.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<WSM.ViewModels.Resource.DirectoriesViewModel> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
