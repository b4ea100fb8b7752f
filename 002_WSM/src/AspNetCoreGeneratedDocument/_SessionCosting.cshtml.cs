/*
 * Renders the cost breakdown panel for one session from an ApplicationsUserCost model. The panel
 * has an account and region heading, three summary cards (selected session cost, hourly rate, and
 * the user's cost over the last Days days), a facts list, a fixed disclaimer and an optional
 * warning about unpriced sessions. ExecuteAsync writes fixed markup with WriteLiteral and model
 * values with Write, in strict document order, so moving a Write call moves its text on the page.
 * The local AmountText helper shows amounts that can be absent as "Not available" rather than as a
 * blank.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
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
    /// These attributes tie the class to the _SessionCosting view path and record a SHA-256
    /// checksum of that view and of _ViewImports, so the runtime can tell whether the class still
    /// matches those files. CreateNewOnMetadataUpdate asks for a new type, rather than an in-place
    /// edit, when metadata is updated in a running app.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"927c6550aef9e3c9a79b0a8aafa7b4093982bfa946063621f01c9fb03a2fb33b", @"/Views/WorkSpacesApplications/_SessionCosting.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/WorkSpacesApplications/_SessionCosting.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_WorkSpacesApplications__SessionCosting : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Services.AmazonWsm.ApplicationsUserCost>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Renders the whole panel in one pass and awaits nothing, which is why warning 1998 (async
        /// method without await) is switched off around it. Model and Model.Session must both be
        /// non-null, because the heading and the facts list dereference Model.Session without a
        /// check.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 2 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
  
    // Local helper for amounts that may be missing: null becomes "Not available", and any other
    // value gets a dollar sign followed by the value in the given format. Example: 12.5 with "N2"
    // gives "$12.50", and 0.08126 with "N4" gives "$0.0813". The N format follows the current
    // culture for group and decimal separators, so 1234.5 with "N2" reads "$1,234.50" under en-US.
    string AmountText(decimal? amount, string format) => amount is null ? "Not available" : "$" + ((decimal)amount).ToString(format);

#line default
#line hidden
#nullable disable
            // The heading text is fixed, and only the account and region after it come from the
            // model. The currency label after them is always the literal USD, whatever the data
            // holds.
            WriteLiteral("<div class=\"mb-5\"><div class=\"wa-eyebrow text-muted mb-2\">COST BREAKDOWN</div><h4>Session &amp; user compute costs</h4><p class=\"text-muted fs-7\">");
#nullable restore
#line 8 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
                                                               // Write HTML-encodes its value, so an account or
                                                               // region containing angle brackets shows as text
                                                               // instead of becoming markup.
                                                               Write(Model.Session.Account);

#line default
#line hidden
#nullable disable
            WriteLiteral(" · ");
#nullable restore
#line 8 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
                                                                                         Write(Model.Session.Region);

#line default
#line hidden
#nullable disable
            WriteLiteral(" · USD</p></div>\r\n<div class=\"row g-4 mb-5\">\r\n    <div class=\"col-md-4\"><div class=\"wa-activity-summary\"><span class=\"text-muted fs-7\">Selected session</span><div class=\"fs-2 fw-semibold mt-2\">");
#nullable restore
#line 10 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
                                                                                                                                                       // The session cost uses two decimals while the
                                                                                                                                                       // hourly rate below uses four. This keeps a small
                                                                                                                                                       // per-hour rate such as 0.1234 from being rounded to
                                                                                                                                                       // 0.12.
                                                                                                                                                       Write(AmountText(Model.SessionCostUsd, "N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div><span class=\"text-muted fs-8\">Recorded compute cost</span></div></div>\r\n    <div class=\"col-md-4\"><div class=\"wa-activity-summary\"><span class=\"text-muted fs-7\">Recorded hourly rate</span><div class=\"fs-2 fw-semibold mt-2\">");
#nullable restore
#line 11 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
                                                                                                                                                      Write(AmountText(Model.HourlyRateUsd, "N4"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div><span class=\"text-muted fs-8\">USD / hour</span></div></div>\r\n    <div class=\"col-md-4\"><div class=\"wa-activity-summary\"><span class=\"text-muted fs-7\">User · last ");
#nullable restore
#line 12 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
                                                                                 // Days is written as it is, so the card label reads
                                                                                 // "last N days" with whatever number the model
                                                                                 // holds.
                                                                                 Write(Model.Days);

#line default
#line hidden
#nullable disable
            WriteLiteral(" days</span><div class=\"fs-2 fw-semibold mt-2\">$");
#nullable restore
#line 12 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
                                                                                                            // Unlike the two cards before it, the user total
                                                                                                            // does not go through AmountText. It has no "Not
                                                                                                            // available" path, the dollar sign comes from the
                                                                                                            // preceding literal, and a zero total shows as
                                                                                                            // "$0.00".
                                                                                                            Write(Model.UserCostUsd.ToString("N2"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div><span class=\"text-muted fs-8\">All fleets in this account / region</span></div></div>\r\n</div>\r\n<dl class=\"wa-facts\"><dt>Recorded session hours</dt><dd>");
#nullable restore
#line 14 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
                                                       // Hours appear only for a session whose Id is
                                                       // positive. An Id of zero or below shows "Not yet
                                                       // collected", whatever DurationHours holds. Example:
                                                       // Id 42 with DurationHours 1.5 shows "1.50".
                                                       Write(Model.Session.Id > 0 ? Model.Session.DurationHours.ToString("N2") : "Not yet collected");

#line default
#line hidden
#nullable disable
            // The pricing row is fixed text. The view does no multiplication itself; it only shows
            // the amounts the model already carries.
            WriteLiteral("</dd><dt>Pricing calculation</dt><dd>Recorded hours × recorded hourly compute rate</dd><dt>RDS user fee flag</dt><dd>");
#nullable restore
#line 15 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
                                                                            // IsRds only chooses between two fixed sentences,
                                                                            // and no amount on the panel changes with it.
                                                                            Write(Model.Session.IsRds ? "Recorded; fee excluded from these totals" : "Not recorded");

#line default
#line hidden
#nullable disable
            WriteLiteral("</dd></dl>\r\n<p class=\"text-muted fs-7 mt-5\">These are recorded compute amounts, not the AWS bill. Excludes RDS user fees, discounts and unpriced sessions. Live sessions can have incomplete recorded hours. The user total includes sessions started within the selected UTC history window.</p>\r\n");
#nullable restore
#line 17 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
 // The warning renders only for a count above zero. A zero or negative count leaves the panel
 // ending at the disclaimer paragraph.
 if (Model.UnpricedSessions > 0)
{

#line default
#line hidden
#nullable disable
            WriteLiteral(" <div class=\"alert alert-warning mb-0\">");
#nullable restore
#line 18 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
                                                  Write(Model.UnpricedSessions);

#line default
#line hidden
#nullable disable
            WriteLiteral(" sessions in this user’s history window have no price and are excluded.</div> ");
#nullable restore
#line 18 "/Views/WorkSpacesApplications/_SessionCosting.cshtml"
                                                                                                        
}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        /// <summary>
        /// Properties marked RazorInject are filled from dependency injection by the view activator
        /// before ExecuteAsync runs. This panel's markup reads none of them. Html is typed to
        /// ApplicationsUserCost so that it matches the page's model.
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Services.AmazonWsm.ApplicationsUserCost> Html { get; private set; }
    }
}
#pragma warning restore 1591
