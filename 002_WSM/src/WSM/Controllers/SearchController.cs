/*
 * Answers the site search box with a partial view. Results are catalogue items the user may see,
 * plus up to five workspace hits when the user may browse workspaces. A catalogue item matches
 * only when every space-separated term appears, ignoring case, in its display text, search terms
 * or description. Workspace hits come from the workspace service's filtered list and become items
 * linking to the workspace page.
 */
using WSM.Data;
using Models.Dto;
using Models.Filtering;
using Services;
using System.Collections.Generic;
using WSM.ViewModels.Search;

namespace WSM.Controllers;

[Authorize]
public class SearchController : Controller
{
    private IWorkspacesService _workspaceService { get; set; }
    /// <summary>
    /// The action only reads this shared static list. Matches go into a separate list built by
    /// ToList.
    /// </summary>
    private readonly List<SearchItem> _searchItems = SearchItemRepository.SearchItems;

    public SearchController(IServiceBundle serviceBundle)
    {
        _workspaceService = serviceBundle.WorkspacesService;
    }

    // ========================================
    // INDEX PARAM SEARCH
    // ========================================
    [HttpGet]
    public async Task<IActionResult> Index([FromQuery] string query, CancellationToken cancellationToken = default)
    {
        SearchViewModel model = new SearchViewModel();

        var userPermissions = User.FindAll(Claims.Permission).Select(x => x.Value).ToList();

        // A null or empty query returns an empty list without using the catalogue or the workspace
        // service.
        if(String.IsNullOrEmpty(query))
        {
            model.SearchItems = new List<SearchItem>();
            return PartialView(model);
        }

        // Splitting on single spaces keeps empty terms when spaces are doubled. An empty term is
        // contained in any non-null text.
        var searchTerms = query.Split(' ');

        // The SuperAdmin role sees every item. Other users need the item's RequiredPermission
        // among their permission claims.
        var results = _searchItems.Where(item =>
            ((User.IsInRole("SuperAdmin") || userPermissions.Contains(item.RequiredPermission)) 
        && searchTerms.All(term => 
            (item.Display    != null && item.Display.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
            (item.SearchTerms!= null && item.SearchTerms.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
            (item.Description!= null && item.Description.Contains(term, StringComparison.OrdinalIgnoreCase))))).ToList();

        if(User.IsInRole("SuperAdmin") || userPermissions.Contains("Permissions.Navigation.Workspaces")) 
        {            
            WorkspaceDataFilterRequest wfr = new WorkspaceDataFilterRequest { Search = query };
            // The whole query, not the split terms, is used as the workspace filter, and only page
            // 1 with five records is requested.
            WorkspaceDataRequest wdr = new WorkspaceDataRequest() { Filter = wfr, PageNumber = 1, RecordsDisplayed = 5, Username = User.Identity.Name};

            var workspaceResults = await _workspaceService.GetFilteredOrderedWorkspaceList(wdr, cancellationToken);

            if (workspaceResults.Result.Any())
            {
                foreach (var item in workspaceResults.Result)
                {
                    // The link searches the workspace page by computer name, while the display
                    // shows the username.
                    SearchItem sItem = new SearchItem()
                    {
                        Category = "WorkSpace",
                        Display = item.Username + (item.Secondary ? " (Secondary)" : " (Primary)"),
                        SearchTerms = "",
                        Description = "View WorkSpaces data for " + item.Username,
                        Icon = "fa-duotone fa-solid fa-desktop",
                        Url = "/Workspaces/Index/?search=" + item.ComputerName
                    };

                    // An Environment tag is added only when more than one workspace matched and
                    // that tag has a non-empty value.
                    if (workspaceResults.Result.Count > 1 && item.Tags.Any())
                    {
                        var environmentTag = item.Tags.FirstOrDefault(x => x.Key == "Environment");
                        if (!String.IsNullOrEmpty(environmentTag.Value))
                        {
                            sItem.Tags = new List<string>() {environmentTag.Value};
                        }
                    }

                    results.Add(sItem);
                }
            }
        }

        model.SearchItems = results;
        return PartialView(model);
    }
}
