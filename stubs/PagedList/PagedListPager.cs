// Replacement for X.PagedList.Mvc.Core (not served here): the page links shown under a paged list.
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace X.PagedList.Mvc.Core
{
    public static class HtmlHelperExtension
    {
        /// <summary>
        /// Previous, the page numbers and next, as a Bootstrap pagination list; generatePageUrl gives
        /// each page's address.
        /// </summary>
        public static IHtmlContent PagedListPager(this IHtmlHelper html, IPagedList list, Func<int, string> generatePageUrl)
        {
            var builder = new HtmlContentBuilder();
            if (list == null || list.PageCount <= 1) return builder;
            builder.AppendHtml("<ul class=\"pagination\">");
            void Item(int page, string text, bool enabled, bool active)
            {
                var css = "page-item" + (active ? " active" : "") + (enabled ? "" : " disabled");
                builder.AppendHtml($"<li class=\"{css}\"><a class=\"page-link\" href=\"{HtmlEncoder.Default.Encode(generatePageUrl(page))}\">");
                builder.Append(text);
                builder.AppendHtml("</a></li>");
            }

            Item(list.PageNumber - 1, "«", list.HasPreviousPage, false);
            for (var page = 1; page <= list.PageCount; page++)
            {
                Item(page, page.ToString(), true, page == list.PageNumber);
            }

            Item(list.PageNumber + 1, "»", list.HasNextPage, false);
            builder.AppendHtml("</ul>");
            return builder;
        }
    }
}
