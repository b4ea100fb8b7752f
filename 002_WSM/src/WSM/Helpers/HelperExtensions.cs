/*
 * Razor helpers for highlighting navigation and for showing directory group names. The navigation
 * helpers read ViewData["Navigation"] as a controller and an action joined by a hyphen, and
 * compare them with the arguments.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Text.RegularExpressions;

namespace WSM.Helpers
{
    public static class HelperExtensions
    {
        /// <summary>
        /// Returns the class only when the controller equals the first part. A null or empty action
        /// matches any action; otherwise the action must equal the second part.
        /// </summary>
        public static string IsActive(this IHtmlHelper html, string? controller = null, string? action = null,
                                      string cssClass = "active text-active-info")
        {
            if (html.ViewData["Navigation"] == null) { return string.Empty; }
            string[] data = html.ViewData["Navigation"].ToString().Split('-');

            if (string.IsNullOrEmpty(controller) ||
                controller != data[0])
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(action) && action != data[1])
            {
                return string.Empty;
            }

            return cssClass;
        }

        /// <summary>
        /// Uses the same matching as IsActive but returns a flag.
        /// </summary>
        public static bool IsActivePage(this IHtmlHelper html, string? controller = null, string? action = null)
        {
            if (html.ViewData["Navigation"] == null) { return false; }
            string[] data = html.ViewData["Navigation"].ToString().Split('-');

            if (string.IsNullOrEmpty(controller) ||
                controller != data[0])
            {
                return false;
            }

            if (!string.IsNullOrEmpty(action) && action != data[1])
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the first CN= value up to the next comma, so "CN=Admins,OU=Groups" gives "Admins";
        /// input without CN= is returned unchanged.
        /// </summary>
        public static string ExtractGroupName(string groupName)
        {
            var match = Regex.Match(groupName, @"CN=([^,]+)");
            return match.Success ? match.Groups[1].Value : groupName;
        }
    }
}
