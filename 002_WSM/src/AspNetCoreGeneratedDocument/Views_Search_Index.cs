/*
 * Renders the search results list as HTML: for each entry in Model.SearchItems it writes one link
 * whose href is the entry's Url, an icon built from the entry's Icon, its Display text with a
 * Category badge, its Description, its SearchTerms in a hidden span, and one badge per tag.
 * ExecuteAsync streams literal markup and values in document order, so each literal must stay
 * paired with the value that follows it or the tags will not close correctly. The framework
 * assigns the properties marked with RazorInject before the page runs, and the loop reads only
 * Model.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line (1,2)-(1,40) "/Views/Search/Index.cshtml"
using Microsoft.AspNetCore.Authorization;

#line default
#line hidden
    #line (2,2)-(2,22) "/Views/Search/Index.cshtml"
using System.Security.Claims;

#line default
#line hidden
    #line (3,2)-(3,16) "/Views/Search/Index.cshtml"
using Services;

#line default
#line hidden
    #line (1,2)-(1,51) "/Views/_ViewImports.cshtml"

#line default
#line hidden
#nullable restore
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Search/Index.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute("Sha256", "aeddc37868b0528431ca38248436be25d13f12e88b7488c6eea5a31e5c420924", "/Views/Search/Index.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute("Sha256", "ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", "/Views/_ViewImports.cshtml")]
    internal sealed class Views_Search_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<WSM.ViewModels.Search.SearchViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// The method contains no await, so the whole page is written synchronously before the
        /// returned task completes. Warning 1998, disabled just above, is the one for an async
        /// method that has no await.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 7 "/Views/Search/Index.cshtml"
	 // An empty SearchItems collection writes nothing at all. A null Model or a null SearchItems
	 // would throw a NullReferenceException here.
	 foreach (var item in Model.SearchItems)
	{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t<a");
            // The href attribute has a single value part, item.Url. It is passed with isLiteral
            // set to false, so it is HTML-encoded as it is written.
            BeginWriteAttribute("href", " href=\"", 94, "\"", 110, 1);
#nullable restore
#line 8 "/Views/Search/Index.cshtml"
WriteAttributeValue("", 101, item.Url, 101, 9, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" data-kt-searchable=\"true\" class=\"d-flex text-gray-900 text-hover-primary align-items-center mb-5\">\r\n\t\t<!--begin::Symbol-->\r\n\t\t<div class=\"symbol symbol-40px me-4\">\r\n\t\t\t<span class=\"symbol-label bg-light\">\r\n\t\t\t\t<i");
            // The class attribute has three value parts. The encoded Icon comes first, followed by
            // two literal classes, each with a space prefix. For example, an Icon of "ki-home"
            // yields class="ki-home text-primary fs-2".
            BeginWriteAttribute("class", " class=\"", 324, "\"", 360, 3);
#nullable restore
#line 12 "/Views/Search/Index.cshtml"
WriteAttributeValue("", 332, item.Icon, 332, 10, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue(" ", 342, "text-primary", 343, 13, true);
            WriteAttributeValue(" ", 355, "fs-2", 356, 5, true);
            EndWriteAttribute();
            WriteLiteral("></i>\r\n\t\t\t</span>\r\n\t\t</div>\r\n\t\t<!--end::Symbol-->\r\n\t\t<!--begin::Title-->\r\n\t\t<div class=\"d-flex flex-column\">\r\n\t\t\t<span class=\"fs-5 fw-bold\">");
#nullable restore
#line 17 "/Views/Search/Index.cshtml"
                                   // Write HTML-encodes string values, so markup inside Display,
                                   // Category, Description or a tag appears as text rather than
                                   // being rendered as HTML.
                                   Write(item.Display);

#line default
#line hidden
#nullable disable
            WriteLiteral(" <span class=\"badge badge-secondary ms-2\">");
#nullable restore
#line 17 "/Views/Search/Index.cshtml"
                                                                                          Write(item.Category);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></span>\r\n\t\t\t<span class=\"fs-base fw-semibold text-muted\">");
#nullable restore
#line 18 "/Views/Search/Index.cshtml"
                                                         Write(item.Description);

#line default
#line hidden
#nullable disable
            // The d-none class hides SearchTerms from view. The terms still sit inside the link's
            // text, next to its data-kt-searchable attribute.
            WriteLiteral("<span class=\"d-none\">");
#nullable restore
#line 18 "/Views/Search/Index.cshtml"
                                                                                        Write(item.SearchTerms);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></span>\t\t\t\r\n\t\t\t<span class=\"fs-5 fw-bold\">\r\n");
#nullable restore
#line 20 "/Views/Search/Index.cshtml"
					 // Each tag becomes its own info badge inside the bold span. An empty Tags
					 // collection leaves that span with no badges. A null Tags collection would
					 // throw.
					 foreach (var tag in item.Tags)
					{

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t\t\t<span class=\"badge badge-info ms-2\">");
#nullable restore
#line 22 "/Views/Search/Index.cshtml"
																	  Write(tag);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n");
#nullable restore
#line 23 "/Views/Search/Index.cshtml"
					}

#line default
#line hidden
#nullable disable
            WriteLiteral("\t\t\t</span>\r\n\t\t</div>\r\n\t\t<!--end::Title-->\r\n\t</a>\r\n");
#nullable restore
#line 27 "/Views/Search/Index.cshtml"
	}

#line default
#line hidden
#nullable disable
        }
        #pragma warning restore 1998
        /// <summary>
        /// These services are set by the page activator through their private setters. None of them
        /// is read by ExecuteAsync above.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Authorization.IAuthorizationService AuthorizationService { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Services.LanguageService _localizer { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<WSM.ViewModels.Search.SearchViewModel> Html { get; private set; }
    }
}
#pragma warning restore 1591
