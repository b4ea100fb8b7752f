/*
 * Renders the Email Templates page from an EmailTemplatesViewModel. It always shows a table of
 * every entry in Model.Emails, and shows a reminders card for Model.Reminders only when at least
 * one template has AutomatedReminder set. Clicking a name calls a page script that loads an edit
 * form by id over AJAX into the shared #ModalViewer element and turns its #MessageEditor into a
 * Quill editor. The script highlights {{word}} placeholders with a custom inline blot. It strips
 * those highlight spans again before copying the editor HTML into the hidden #Message field, so
 * the submitted message holds bare placeholders. The injected properties at the end are filled in
 * by the view activator before ExecuteAsync runs.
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
    /// These attributes tie the class to its view and to the view imports by SHA-256 checksums, and
    /// record the application-relative view path as its Identifier. CreateNewOnMetadataUpdate makes
    /// hot reload swap in a new type instead of editing this one in place.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"801184a06961f864b32f46b78c043e21922625e7e18626be8a47b9d8193541d9", @"/Views/Resource/EmailTemplates.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Resource/EmailTemplates.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Resource_EmailTemplates : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<WSM.ViewModels.Resource.EmailTemplatesViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page in document order. WriteLiteral emits markup as-is, while Write and the
        /// non-literal attribute parts HTML-encode model values such as names and subjects.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (1,2)-(4,2) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
  
    // These ViewData and ViewBag entries are set before any body output. A Razor layout renders
    // after its body, so a layout reading them sees these values.
    ViewData["Title"] = "Email Templates";
    ViewData["Navigation"] = "Resources-EmailTemplates";
    ViewBag.CollpaseSecondaryBar = "on";

#line default
#line hidden
#nullable disable
            // The .ql-* rules style the Quill editor that is loaded later into the modal. The
            // .variable colour applies to the spans that VariableBlot creates around
            // {{placeholders}}.
            WriteLiteral(@"
<style>
    .ql-container {
        font-family: Inter,Helvetica,sans-serif;
    }
    .ql-editor h1, .ql-editor h2 {
        margin-bottom: 1rem;
    }

    .ql-editor p {
        margin-bottom: 0.3rem;
    }
    .variable {
        color: #7239ea;
    }
</style>

<div class=""d-flex justify-content-between"">
    <div class=""page-title"">
        <h1 class=""mb-10"">");
#nullable restore
#line (24,29)-(24,53) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                     // The heading text is looked up by key through the injected LanguageService
                     // rather than written literally.
                     Write(_localizer.GetKey("Email Templates"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" <span class=\"badge badge-info fs-1\">");
#nullable restore
#line (24,91)-(24,124) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                                                           // The badge counts every template in Model.Emails,
                                                           // disabled ones included, because no filter is
                                                           // applied before Count().
                                                           Write(Model.Emails.Count());

#line default
#line hidden
#nullable disable
            // The dt-table class is the hook the script uses to attach DataTables. The header
            // columns must stay in step with the three cells each row writes below.
            WriteLiteral("</span></h1>\r\n    </div>\r\n</div>\r\n\r\n<div class=\"row\">\r\n    <div class=\"col-7\">\r\n        <div class=\"card mb-10\">\r\n            <div class=\"card-body\">\r\n                <table class=\"table dt-table table-row-bordered\" id=\"emailsList\">\r\n                    <thead>\r\n                        <tr class=\"fw-bold fs-6 text-gray-800\">\r\n                            <th>Template</th>\r\n                            <th>Disabled</th>\r\n                            <th>Subject</th>\r\n                        </tr>\r\n                    </thead>\r\n                    <tbody>\r\n");
#nullable restore
#line (44,26)-(48,30) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                         // Writes one row per template in the order Model.Emails yields them.
                         // DataTables may re-sort the rows on the client afterwards.
                         foreach (var item in Model.Emails)
                        {
                            

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <tr>\r\n                                <td><a href=\"#\"");
            // Builds onclick from three parts: a literal prefix, the encoded item.Id, and a
            // literal ")". For Id 12 this gives onclick="ViewEmailTemplate(12)". The numbers are
            // positions and lengths in the view source.
            BeginWriteAttribute("onclick", " onclick=\"", 1415, "\"", 1452, 3);
            WriteAttributeValue("", 1425, "ViewEmailTemplate(", 1425, 18, true);
#nullable restore
#line (48,70)-(48,75) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
// The false flag marks this part as a model value, so it is HTML-encoded inside the attribute.
WriteAttributeValue("", 1443,    item.Id, 1443, 8, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 1451, ")", 1451, 1, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line (48,79)-(48,100) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                                                                       // The template name is the link text, and the link's
                                                                       // href="#" only serves to make it clickable.
                                                                       Write(item.TemplateName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></td>\r\n                                <td>");
#nullable restore
#line (49,37)-(49,61) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                               // DisableEmail is written as its string form, with no translation
                               // into a label.
                               Write(item.DisableEmail);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                <th>");
#nullable restore
#line (50,38)-(50,54) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                               // The subject is written encoded into the row's third cell.
                               Write(item.Subject);

#line default
#line hidden
#nullable disable
            WriteLiteral("</th>\r\n                            </tr>\r\n");
#nullable restore
#line (52,29)-(52,33) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </tbody>\r\n                </table>\r\n            </div>\r\n        </div>\r\n    </div>\r\n");
#nullable restore
#line (58,6)-(58,57) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
     // Any() is false for an empty Emails list as well as when no template has AutomatedReminder.
     // In that case the reminders card, its #createReminder button and its .dt-reminders table are
     // all left out. The script's handlers and the reminders DataTable call then find nothing to
     // act on.
     if (Model.Emails.Any(x => x.AutomatedReminder))
    {
        

#line default
#line hidden
#nullable disable
            // The Add button has no href or onclick of its own. It works only through the click
            // handler the script binds on document for #createReminder.
            WriteLiteral(@"        <div class=""col-5"">
            <div class=""card mb-10"">
                <div class=""card-header d-flex justify-content-between align-items-center"">
                    <h5 class=""card-title mb-0"">Email Reminders</h5>
                    <a class=""btn btn-sm btn-primary"" id=""createReminder"">
                        <i class=""fa fa-plus-circle""></i> Add
                    </a>
                </div>
                <div class=""card-body"">                   
                    <table class=""table dt-reminders table-row-bordered align-middle"" id=""remindersList"">
                        <thead>
                            <tr class=""fw-bold fs-6 text-gray-800"">
                                <th>Reminder</th>
                                <th>Frequency</th>
                                <th></th>
                            </tr>
                        </thead>
                        <tbody>
");
#nullable restore
#line (81,32)-(87,36) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                             // Writes one row per reminder in the order Model.Reminders yields
                             // them.
                             foreach (var item in Model.Reminders)
                            {
                                

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <tr>\r\n                                    <td><a href=\"#\"");
            // Same three-part onclick as the template rows, but calling ViewReminder. For Id 7
            // this gives onclick="ViewReminder(7)".
            BeginWriteAttribute("onclick", " onclick=\"", 2950, "\"", 2982, 3);
            WriteAttributeValue("", 2960, "ViewReminder(", 2960, 13, true);
#nullable restore
#line (86,66)-(86,70) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
WriteAttributeValue("", 2973,    item.Id, 2973, 8, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2981, ")", 2981, 1, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line (86,74)-(86,96) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                                                                      // A reminder is identified to the user by its
                                                                      // subject, since no name is written.
                                                                      Write(item.Subject);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a></td>\r\n                                    <td>");
#nullable restore
#line (87,41)-(87,69) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                                   // FrequencyDays is written as its plain value, with no unit
                                   // added.
                                   Write(item.FrequencyDays);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td align=\"right\"><form method=\"post\" class=\"d-inline\"");
            // A single value part fills the action attribute. Url.Action supplies the id as a
            // route value, or as a query string if the matched route has no id segment.
            BeginWriteAttribute("action", " action=\"", 3169, "\"", 3239, 1);
#nullable restore
#line (88,111)-(88,182) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
// Delete is a form posting to DeleteReminder, with the reminder Id in the route and the antiforgery token.
// confirm() returning false cancels the submission, so nothing is requested unless the user agrees.
WriteAttributeValue("", 3176, Url.Action(@"DeleteReminder", "Resource", new { id = item.Id}), 3176, 63, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("><button type=\"submit\" class=\"btn btn-icon btn-sm btn-danger\" onclick=\"return confirm(\'Are you sure you wish to delete this reminder?\');\"><i class=\"fa-duotone fa-trash\"></i></button>");
            // The token's hidden input is written after the button but still before </form>, so it
            // is inside the form that gets submitted.
            Write(Html.AntiForgeryToken());
            WriteLiteral("</form></td>\r\n                                </tr>\r\n");
#nullable restore
#line (90,33)-(90,37) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </tbody>\r\n                    </table>\r\n                </div>\r\n            </div>\r\n        </div>\r\n");
#nullable restore
#line (96,6)-(96,13) "C:\DevSource\web-session-manager\WebSessionManager\Views\Resource\EmailTemplates.cshtml"
    }

#line default
#line hidden
#nullable disable
            // Closes the row and writes one empty modal container. Every view, edit and add action
            // loads its HTML into this same element, replacing whatever it held before.
            WriteLiteral("</div>\r\n\r\n<div class=\"modal fade\" tabindex=\"-1\" id=\"ModalViewer\">\r\n</div>\r\n\r\n\r\n");
            // Defines the Scripts section, which runs only where the layout renders that section.
            // Razor throws if a page defines a section that its layout never renders.
            DefineSection("Scripts", async() => {
                // VariableBlot is registered globally before any editor exists, so later
                // formatText calls can apply it by the name 'variableBlot'. SaveEmailTemplate
                // takes a form selector and copies the cleaned editor HTML into #Message before
                // serializing. Serializing first would post the old value.
                WriteLiteral(@"    
    <script>
        let Inline = Quill.import('blots/inline');

        class VariableBlot extends Inline {
            static create(value) {
                let node = super.create();
                node.setAttribute('class', 'variable');
                return node;
            }

            static formats(domNode) {
                return domNode;
            }
        }

        VariableBlot.blotName = 'variableBlot';
        VariableBlot.tagName = 'span';
        VariableBlot.className = 'variable';

        Quill.register(VariableBlot);

        function SaveEmailTemplate(formId) {
            const raw = $('#MessageEditor .ql-editor').html();
            $('#Message').val(stripVariableSpans(raw));
            var url = $(formId).attr('action');
            var data = $(formId).serialize();
            
            console.log(data);
            $.ajax({
                method: ""POST"",
                url: url,
                data: data,
                cache: ");
                // On success the page reloads to show the saved data. Otherwise the handler reads
                // data.errors as an array and writes one paragraph per entry into
                // #EmailTemplateErrors. The stripVariableSpans regex is case-insensitive and lazy:
                // '<span class="variable">{{Name}}</span>' becomes '{{Name}}', and each match ends
                // at the first closing span tag.
                WriteLiteral(@"false
            }).done(function (data) {
                if (data.success) {
                    toastr.success('Email Template Saved ');
                    location.reload();
                }
                else {
                    toastr.error('Error saving email template');
                    var errorHtml = '<div class=""alert alert-danger"">';
                    for (index = 0; index < data.errors.length; index++) {
                        errorHtml = errorHtml + '<p>' + data.errors[index] + '</p>';
                    }
                    errorHtml = errorHtml + '</div>';
                    $('#EmailTemplateErrors').html(errorHtml);
                }
            });
        }
        
        function stripVariableSpans(html) {
            // Replace: <span class=""variable"">X</span> -> X
            return html.replace(/<span[^>]*class=[""']?variable[""']?[^>]*>(.*?)<\/span>/gi, '$1');
        }

        $(function () {
            $('.dt-table').DataTable({
              ");
                // The template table starts with ordering on but column 0 not sortable, and offers
                // an Excel export button. The Add handler is bound on document and always requests
                // EditEmailTemplate with id 0, showing a loading skeleton in the modal while it
                // waits.
                WriteLiteral(@"  ""ordering"": true,
                lengthMenu: [25, 50, 100, 250, 500],
                dom: '<B><""top""fl><r<t>ip>',
                buttons: ['excel'
                ],
                columnDefs: [{
                    orderable: false,
                    targets: 0
                }]
            });
            
            $(document).on('click', '#createReminder', function () {
                var id = 0;
                $('#ModalViewer').html(SkeletonModalLoading('Loading Email Template'));
                $('#ModalViewer').modal('show');
                $.ajax({
                    method: ""GET"",
                    url: '/Resource/EditEmailTemplate',
                    data: { id: id },
                    cache: false
                }).done(function (data) {
                    $('#ModalViewer').html(data);

                    var quill = new Quill('#MessageEditor', {
                        //formats: ['span', 'header', 'bold', 'italic', 'underline'],
                  ");
                // The editor is created on the #MessageEditor inside the freshly loaded HTML, so
                // it can only be built in the done callback. formatVariables and the first sync of
                // #Message run right after, so #Message starts out equal to the stripped editor
                // content.
                WriteLiteral(@"      modules: {
                            toolbar: [
                                [{
                                    header: [1, 2, false]
                                }],
                                ['bold', 'italic', 'underline']
                            ]
                        },
                        theme: 'snow' // or 'bubble'
                    });

                    formatVariables();
                    $('#Message').val(
                        stripVariableSpans($('#MessageEditor .ql-editor').html())
                    );


                    function formatVariables() {
                        const text = quill.getText();
                        const regex = /\{\{(\w+)\}\}/g;
                        let match;
                        while ((match = regex.exec(text)) !== null) {
                            const startIndex = match.index;
                            const variableLength = match[0].length;
                            quill.forma");
                // The handler acts only on 'user' edits. formatVariables calls formatText with
                // Quill's default 'api' source, so its own formatting does not fire the handler
                // again and cause a loop. Each call builds a new global regex whose lastIndex
                // starts at 0. For the text "Hi {{FirstName}}," the match is at index 3 with
                // length 13, giving formatText(3, 13). Names with spaces or dashes do not match
                // \w+.
                WriteLiteral(@"tText(startIndex, variableLength, { 'variableBlot': true });
                        }
                    }

                    quill.on('text-change', (delta, oldDelta, source) => {
                    if (source === 'user') {
                        const raw = $('#MessageEditor .ql-editor').html();
                        const cleaned = stripVariableSpans(raw);
                        $('#Message').val(cleaned);
                        formatVariables(); // keep if you still want in-editor highlighting
                    }

                    });
                });
            });
        })
        $(function () {
            $('.dt-reminders').DataTable({
                
            });
        })
        function ViewEmailTemplate(id) {
            $('#ModalViewer').html(SkeletonModalLoading('Loading Email Template'));
            $('#ModalViewer').modal('show');
            $.ajax({
                method: ""GET"",
                url: '/Resource/EditEmailTemplate',
    ");
                // ViewEmailTemplate follows the same path as the Add handler but passes the
                // clicked template's id. Each call replaces the modal HTML and builds a new Quill
                // instance on the new #MessageEditor.
                WriteLiteral(@"            data: { id: id },
                cache: false
            }).done(function (data) {
                $('#ModalViewer').html(data);

                var quill = new Quill('#MessageEditor', {
                    //formats: ['span', 'header', 'bold', 'italic', 'underline'],
                    modules: {
                        toolbar: [
                            [{
                                header: [1, 2, false]
                            }],
                            ['bold', 'italic', 'underline']
                        ]
                    },
                    theme: 'snow' // or 'bubble'
                });

                formatVariables();
                $('#Message').val(
                    stripVariableSpans($('#MessageEditor .ql-editor').html())
                );


                function formatVariables() {
                    const text = quill.getText();
                    const regex = /\{\{(\w+)\}\}/g;
                    let match;
   ");
                // Same placeholder scan and user-only text-change sync as the Add path, scoped to
                // this load's quill instance.
                WriteLiteral(@"                 while ((match = regex.exec(text)) !== null) {
                        const startIndex = match.index;
                        const variableLength = match[0].length;
                        quill.formatText(startIndex, variableLength, { 'variableBlot': true });
                    }
                }

                quill.on('text-change', (delta, oldDelta, source) => {
                    if (source === 'user') {
                        const raw = $('#MessageEditor .ql-editor').html();
                        const cleaned = stripVariableSpans(raw);
                        $('#Message').val(cleaned);
                        formatVariables(); // keep if you still want in-editor highlighting
                    }

                });
            });
        }
        function ViewReminder(id) {
            $('#ModalViewer').html(SkeletonModalLoading('Loading Reminders Template'));
            $('#ModalViewer').modal('show');
            $.ajax({
                method:");
                // ViewReminder loads its form from EditEmailReminder instead, into the same modal.
                // It gets the same editor setup, so that form is expected to contain
                // #MessageEditor and #Message too.
                WriteLiteral(@" ""GET"",
                url: '/Resource/EditEmailReminder',
                data: { id: id },
                cache: false
            }).done(function (data) {
                $('#ModalViewer').html(data);

                var quill = new Quill('#MessageEditor', {
                    //formats: ['span', 'header', 'bold', 'italic', 'underline'],
                    modules: {
                        toolbar: [
                            [{
                                header: [1, 2, false]
                            }],
                            ['bold', 'italic', 'underline']
                        ]
                    },
                    theme: 'snow' // or 'bubble'
                });

                formatVariables();
                $('#Message').val(
                    stripVariableSpans($('#MessageEditor .ql-editor').html())
                );


                function formatVariables() {
                    const text = quill.getText();
                    co");
                // Again the formatting comes from the 'api' source, so only user edits refresh
                // #Message.
                WriteLiteral(@"nst regex = /\{\{(\w+)\}\}/g;
                    let match;
                    while ((match = regex.exec(text)) !== null) {
                        const startIndex = match.index;
                        const variableLength = match[0].length;
                        quill.formatText(startIndex, variableLength, { 'variableBlot': true });
                    }
                }

                quill.on('text-change', (delta, oldDelta, source) => {
                    if (source === 'user') {
                        const raw = $('#MessageEditor .ql-editor').html();
                        const cleaned = stripVariableSpans(raw);
                        $('#Message').val(cleaned);
                        formatVariables(); // keep if you still want in-editor highlighting
                    }

                });
            });
        }
    </script>
    

");
            }
            );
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
        /// Supplies the page heading text through GetKey.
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
        /// <summary>
        /// Builds the DeleteReminder form actions in the reminders table.
        /// </summary>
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
        /// Emits the antiforgery token inside each delete form.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<WSM.ViewModels.Resource.EmailTemplatesViewModel> Html { get; private set; } = default!;
        #nullable disable
    }
}
#pragma warning restore 1591
