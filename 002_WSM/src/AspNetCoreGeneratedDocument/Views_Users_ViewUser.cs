namespace AspNetCoreGeneratedDocument
{
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"22ca9f5d229f1cac0a9c97143e136957d7b2f0107e7b9b837a1fe259c618e930", @"/Views/Users/ViewUser.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"Sha256", @"ad19f21b1926675011e818bf0c4bb5015d66cbb38f48397906824d8ef685773d", @"/Views/_ViewImports.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Users/ViewUser.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_Users_ViewUser : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<WSM.ViewModels.Users.ViewUserViewModel>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Each authorization check is awaited before the next markup is written. Within a row the
        /// buttons therefore always appear in the order Copy, Reboot, Rebuild, Restore, Stop, or
        /// else Copy and Start.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("<div class=\"modal-dialog modal-lg\">\r\n    <div class=\"modal-content\">\r\n        <div class=\"modal-header\">\r\n            <h3 class=\"modal-title text-info\">");
            // Write HTML-encodes its argument, so a display name holding < or & shows as text
            // rather than markup. A null value writes nothing at all.
            Write(Model.DisplayName);
            WriteLiteral(" (");
            Write(Model.SamAccount);
            WriteLiteral(")</h3>\r\n\r\n        </div>\r\n        <div class=\"modal-body\">\r\n            <div class=\"card shadow-sm\">\r\n                <div class=\"card-header\">\r\n                    <h3 class=\"card-title\">WorkSpaces</h3>\r\n                    <div class=\"card-toolbar gap-2\">\r\n                        <button class=\"btn btn-sm btn-icon btn-primary\"");
            // Opens the onclick attribute with five pieces to follow, and EndWriteAttribute writes
            // the closing quote. Because the count is more than one, the attribute is written even
            // when one of the pieces is null; that piece alone contributes nothing.
            BeginWriteAttribute("onclick", " onclick=\"", 615, "\"", 671, 5);
            // A true last argument marks fixed text that is written unchanged. A false one marks a
            // runtime value that the attribute writer HTML-encodes.
            WriteAttributeValue("", 625, "ViewUser(\'", 625, 10, true);
#nullable restore
#line 13 "Views/Users/ViewUser.cshtml"
// The domain is escaped twice: JsString escapes it for a quoted JavaScript literal, and the
// attribute writer then HTML-encodes that result.
WriteAttributeValue("", 635, JsString(Model.Domain), 635, 15, false);

#line default
#line hidden
#nullable disable
            // The C# literal "\\\\" is two backslash characters, which is one escaped backslash
            // inside the single-quoted JavaScript string. With Domain CORP and Username jdoe the
            // attribute reads ViewUser('CORP\\jdoe'), and the handler receives CORP\jdoe. A
            // backslash inside either value is escaped again by JsString, so it can never merge
            // with this separator.
            WriteAttributeValue("", 650, "\\\\", 650, 2, true);
#nullable restore
#line 13 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 652, JsString(Model.Username), 652, 17, false);

#line default
#line hidden
#nullable disable
            // Closes the string literal and the call. Without this piece the handler would hold an
            // unterminated string.
            WriteAttributeValue("", 669, "\')", 669, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                            <i class=\"fa-solid fa-arrows-rotate fs-2\"></i>\r\n                        </button>\r\n                        <button class=\"btn btn-sm btn-primary\"");
            BeginWriteAttribute("onclick", " onclick=\"", 848, "\"", 911, 5);
            WriteAttributeValue("", 858, "CreateWorkSpace(\'", 858, 17, true);
#nullable restore
#line 16 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 875, JsString(Model.Domain), 875, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 890, "\\\\", 890, 2, true);
#nullable restore
#line 16 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 892, JsString(Model.Username), 892, 17, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 909, "\')", 909, 2, true);
            EndWriteAttribute();
            // The header declares five columns, and each row written in the loop below emits
            // exactly five cells to match.
            WriteLiteral(">\r\n                            Create WorkSpace\r\n                        </button>\r\n                    </div>\r\n                </div>\r\n                <div class=\"card-body\">\r\n                    <table class=\"table align-middle\">\r\n                        <thead>\r\n                            <tr class=\"fw-bold text-gray-800\">\r\n                                <th>WorkSpace</th>\r\n                                <th>Computer Name</th>\r\n                                <th>State</th>\r\n                                <th>Connected</th>\r\n                                <th></th>\r\n                            </tr>\r\n                        </thead>\r\n                        <tbody>\r\n");
#nullable restore
#line 33 "Views/Users/ViewUser.cshtml"
                              // An empty MyWorkSpaces leaves a table with a header and no rows. A
                              // null collection throws NullReferenceException when the loop
                              // starts.
                              foreach (var workspace in Model.MyWorkSpaces)
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <tr>\r\n                                    <td>");
#nullable restore
#line 36 "Views/Users/ViewUser.cshtml"
                                   // Like the other cell values, the identifier is HTML-encoded. A
                                   // null value leaves the cell empty.
                                   Write(workspace.WorkSpId);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td>");
#nullable restore
#line 37 "Views/Users/ViewUser.cshtml"
                                   Write(workspace.ComputerName);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td>");
#nullable restore
#line 38 "Views/Users/ViewUser.cshtml"
                                   // The State is written as its string form. The same string form
                                   // drives the button choices further down.
                                   Write(workspace.State);

#line default
#line hidden
#nullable disable
            WriteLiteral("</td>\r\n                                    <td>");
#nullable restore
#line 39 "Views/Users/ViewUser.cshtml"
                                   Write(workspace.ConnectionState);

#line default
#line hidden
#nullable disable
            // The last cell holds the action buttons. It stays empty when no permission or state
            // test passes.
            WriteLiteral("</td>\r\n                                    <td align=\"right\">\r\n");
#nullable restore
#line 41 "Views/Users/ViewUser.cshtml"
                                         // The Copy button depends only on this policy and not on
                                         // State, so it can appear for a workspace in any state.
                                         // The policy is evaluated again for each row, so N
                                         // workspaces cost N evaluations. An unregistered policy
                                         // name makes the default authorization service throw
                                         // InvalidOperationException.
                                         if ((await AuthorizationService.AuthorizeAsync(User, "Permissions.Users.CopyWorkSpace")).Succeeded)
                                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                            <button class=\"btn btn-sm btn-icon btn-dark\" type=\"button\" title=\"Copy WorkSpace\"");
            BeginWriteAttribute("onclick", " onclick=\"", 2734, "\"", 2862, 14);
            WriteAttributeValue("", 2744, "CopyWorkSpace(\'", 2744, 15, true);
#nullable restore
#line 43 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 2759, JsString(Model.Domain), 2759, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2772, "\\\\", 2772, 2, true);
#nullable restore
#line 43 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 2774, JsString(Model.Username), 2774, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2789, "\',", 2789, 2, true);
            // The single-space prefix puts a space after each comma, so the arguments read '…',
            // '…'.
            WriteAttributeValue(" ", 2791, "\'", 2792, 2, true);
#nullable restore
#line 43 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 2793, workspace.BundleId, 2793, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2812, "\',", 2812, 2, true);
            WriteAttributeValue(" ", 2814, "\'", 2815, 2, true);
#nullable restore
#line 43 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 2816, workspace.DirectoryId, 2816, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2838, "\',", 2838, 2, true);
            WriteAttributeValue(" ", 2840, "\'", 2841, 2, true);
#nullable restore
#line 43 "Views/Users/ViewUser.cshtml"
// The account gets the same JsString escaping as the domain and username.
WriteAttributeValue("", 2842, JsString(workspace.Account), 2842, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 2860, "\')", 2860, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                <i class=\"fa-duotone fa-solid fa-copy text-white\"></i>\r\n                                            </button>\r\n");
#nullable restore
#line 46 "Views/Users/ViewUser.cshtml"
                                        }
                                        // Convert.ToString gives the State's text for an exact,
                                        // case-sensitive match; a lowercase "available" would not
                                        // match. A null State becomes an empty string and matches
                                        // neither branch, so only Copy can show for it.
                                        if (Convert.ToString(workspace.State) == "AVAILABLE")
                                        {
                                            // Reboot, Rebuild and Restore each need their own
                                            // policy, and all three are offered only when State is
                                            // exactly AVAILABLE.
                                            if ((await AuthorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.Restart")).Succeeded)
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <button class=\"btn btn-sm btn-icon btn-primary\" type=\"button\" title=\"Reboot\"");
            BeginWriteAttribute("onclick", " onclick=\"", 3521, "\"", 3661, 15);
            WriteAttributeValue("", 3531, "WorkSpaceAction(\'", 3531, 17, true);
#nullable restore
#line 49 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 3548, workspace.WorkSpId, 3548, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 3567, "\',", 3567, 2, true);
            WriteAttributeValue(" ", 3569, "\'", 3570, 2, true);
#nullable restore
#line 49 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 3571, JsString(Model.Domain), 3571, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 3584, "\\\\", 3584, 2, true);
#nullable restore
#line 49 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 3586, JsString(Model.Username), 3586, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 3601, "\',", 3601, 2, true);
            // The fixed keyword carries its own closing comma, and the space prefix keeps the
            // spacing consistent with the other arguments.
            WriteAttributeValue(" ", 3603, "\'REBOOT\',", 3604, 10, true);
            WriteAttributeValue(" ", 3613, "\'", 3614, 2, true);
#nullable restore
#line 49 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 3615, workspace.DirectoryId, 3615, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 3637, "\',", 3637, 2, true);
            WriteAttributeValue(" ", 3639, "\'", 3640, 2, true);
#nullable restore
#line 49 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 3641, JsString(workspace.Account), 3641, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 3659, "\')", 3659, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                    <i class=\"fa-duotone fa-power-off text-white\"></i>\r\n                                                </button>\r\n");
#nullable restore
#line 52 "Views/Users/ViewUser.cshtml"
                                            }
                                            // Rebuild has its own policy, separate from Reboot's.
                                            // A user may hold either one without the other.
                                            if ((await AuthorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.Rebuild")).Succeeded)
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <button class=\"btn btn-sm btn-icon btn-danger\" type=\"button\" title=\"Rebuild\"");
            BeginWriteAttribute("onclick", " onclick=\"", 4189, "\"", 4330, 15);
            WriteAttributeValue("", 4199, "WorkSpaceAction(\'", 4199, 17, true);
#nullable restore
#line 55 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4216, workspace.WorkSpId, 4216, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4235, "\',", 4235, 2, true);
            WriteAttributeValue(" ", 4237, "\'", 4238, 2, true);
#nullable restore
#line 55 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4239, JsString(Model.Domain), 4239, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4252, "\\\\", 4252, 2, true);
#nullable restore
#line 55 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4254, JsString(Model.Username), 4254, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4269, "\',", 4269, 2, true);
            // REBUILD is the keyword the client receives for this button.
            WriteAttributeValue(" ", 4271, "\'REBUILD\',", 4272, 11, true);
            WriteAttributeValue(" ", 4282, "\'", 4283, 2, true);
#nullable restore
#line 55 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4284, workspace.DirectoryId, 4284, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4306, "\',", 4306, 2, true);
            WriteAttributeValue(" ", 4308, "\'", 4309, 2, true);
#nullable restore
#line 55 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4310, JsString(workspace.Account), 4310, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4328, "\')", 4328, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                    <i class=\"fa-duotone fa-trowel-bricks text-white\"></i>\r\n                                                </button>\r\n");
#nullable restore
#line 58 "Views/Users/ViewUser.cshtml"
                                            }
                                            // Restore is gated by a third, independent policy, and
                                            // its button has the same danger styling as Rebuild.
                                            if ((await AuthorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.Restore")).Succeeded)
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <button class=\"btn btn-sm btn-icon btn-danger\" type=\"button\" title=\"Restore\"");
            BeginWriteAttribute("onclick", " onclick=\"", 4862, "\"", 5003, 15);
            WriteAttributeValue("", 4872, "WorkSpaceAction(\'", 4872, 17, true);
#nullable restore
#line 61 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4889, workspace.WorkSpId, 4889, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4908, "\',", 4908, 2, true);
            WriteAttributeValue(" ", 4910, "\'", 4911, 2, true);
#nullable restore
#line 61 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4912, JsString(Model.Domain), 4912, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4925, "\\\\", 4925, 2, true);
#nullable restore
#line 61 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4927, JsString(Model.Username), 4927, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4942, "\',", 4942, 2, true);
            // RESTORE is the keyword the client receives for this button.
            WriteAttributeValue(" ", 4944, "\'RESTORE\',", 4945, 11, true);
            WriteAttributeValue(" ", 4955, "\'", 4956, 2, true);
#nullable restore
#line 61 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4957, workspace.DirectoryId, 4957, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 4979, "\',", 4979, 2, true);
            WriteAttributeValue(" ", 4981, "\'", 4982, 2, true);
#nullable restore
#line 61 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 4983, JsString(workspace.Account), 4983, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5001, "\')", 5001, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                    <i class=\"fa-duotone fa-screwdriver-wrench text-white\"></i>\r\n                                                </button>\r\n");
#nullable restore
#line 64 "Views/Users/ViewUser.cshtml"
                                            }
                                            // The policy is evaluated first, so it runs even when
                                            // RunningMode rules the button out. Stop appears only
                                            // when RunningMode's text is exactly AUTO_STOP; an
                                            // AVAILABLE workspace in any other running mode gets
                                            // no Stop button.
                                            if ((await AuthorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.StopStart")).Succeeded && Convert.ToString(workspace.RunningMode) == "AUTO_STOP")
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                    <button class=\"btn btn-sm btn-icon btn-danger\" type=\"button\" title=\"Stop\"");
            BeginWriteAttribute("onclick", " onclick=\"", 5704, "\"", 5842, 15);
            WriteAttributeValue("", 5714, "WorkSpaceAction(\'", 5714, 17, true);
#nullable restore
#line 67 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 5731, workspace.WorkSpId, 5731, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5750, "\',", 5750, 2, true);
            WriteAttributeValue(" ", 5752, "\'", 5753, 2, true);
#nullable restore
#line 67 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 5754, JsString(Model.Domain), 5754, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5767, "\\\\", 5767, 2, true);
#nullable restore
#line 67 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 5769, JsString(Model.Username), 5769, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5784, "\',", 5784, 2, true);
            // STOP is the keyword passed for this button.
            WriteAttributeValue(" ", 5786, "\'STOP\',", 5787, 8, true);
            WriteAttributeValue(" ", 5794, "\'", 5795, 2, true);
#nullable restore
#line 67 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 5796, workspace.DirectoryId, 5796, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5818, "\',", 5818, 2, true);
            WriteAttributeValue(" ", 5820, "\'", 5821, 2, true);
#nullable restore
#line 67 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 5822, JsString(workspace.Account), 5822, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 5840, "\')", 5840, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                        <i class=\"fa-duotone fa-stop text-white\"></i>\r\n                                                    </button>\r\n");
#nullable restore
#line 70 "Views/Users/ViewUser.cshtml"
                                            }
                                        }
                                        else if (Convert.ToString(workspace.State) == "STOPPED")
                                        {
                                            // A STOPPED workspace can only be started. Start uses
                                            // the same StopStart policy as Stop but does not check
                                            // RunningMode. A State other than AVAILABLE or STOPPED
                                            // leaves the row with at most the Copy button.
                                            if ((await AuthorizationService.AuthorizeAsync(User, "Permissions.WorkSpace.StopStart")).Succeeded)
                                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                <button class=\"btn btn-sm btn-icon btn-success\" type=\"button\" title=\"Start\"");
            BeginWriteAttribute("onclick", " onclick=\"", 6608, "\"", 6747, 15);
            WriteAttributeValue("", 6618, "WorkSpaceAction(\'", 6618, 17, true);
#nullable restore
#line 74 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 6635, workspace.WorkSpId, 6635, 19, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6654, "\',", 6654, 2, true);
            WriteAttributeValue(" ", 6656, "\'", 6657, 2, true);
#nullable restore
#line 74 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 6658, JsString(Model.Domain), 6658, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6671, "\\\\", 6671, 2, true);
#nullable restore
#line 74 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 6673, JsString(Model.Username), 6673, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6688, "\',", 6688, 2, true);
            // START is the keyword passed for this button. All other arguments follow the same
            // order as the other actions.
            WriteAttributeValue(" ", 6690, "\'START\',", 6691, 9, true);
            WriteAttributeValue(" ", 6699, "\'", 6700, 2, true);
#nullable restore
#line 74 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 6701, workspace.DirectoryId, 6701, 22, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6723, "\',", 6723, 2, true);
            WriteAttributeValue(" ", 6725, "\'", 6726, 2, true);
#nullable restore
#line 74 "Views/Users/ViewUser.cshtml"
WriteAttributeValue("", 6727, JsString(workspace.Account), 6727, 18, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 6745, "\')", 6745, 2, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                                                    <i class=\"fa-solid fa-play text-white\"></i>\r\n                                                </button>\r\n");
#nullable restore
#line 77 "Views/Users/ViewUser.cshtml"
                                            }
                                        }

#line default
#line hidden
#nullable disable
            // Closes the action cell and the row, whether or not any button was written into it.
            WriteLiteral("                                    </td>\r\n                                </tr>\r\n");
#nullable restore
#line 81 "Views/Users/ViewUser.cshtml"
                            }

#line default
#line hidden
#nullable disable
            // Closes the table, card and modal. The Close button relies on data-bs-dismiss to hide
            // the modal without a server call.
            WriteLiteral("                        </tbody>\r\n                    </table>\r\n                </div>\r\n            </div>\r\n        </div>\r\n        <div class=\"modal-footer\">\r\n            <button type=\"button\" class=\"btn btn-light\" data-bs-dismiss=\"modal\">Close</button>\r\n        </div>\r\n    </div>\r\n</div>");
        }
        #pragma warning restore 1998
        /// <summary>
        /// Turns any value into text that fits inside a single-quoted JavaScript string literal in
        /// an onclick handler.
        /// </summary>
        private static string JsString(object value)
        {
            return global::System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(global::System.Convert.ToString(value) ?? string.Empty);
        }
        /// <summary>
        /// The Razor view activator sets this property from dependency injection before
        /// ExecuteAsync runs. Until then it is null despite the default! initializer. Every
        /// permission check in the page goes through it.
        /// </summary>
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
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<WSM.ViewModels.Users.ViewUserViewModel> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
