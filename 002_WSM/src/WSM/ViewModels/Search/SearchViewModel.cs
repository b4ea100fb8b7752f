
/*
 * Wraps the list of search items shown by the search view.
 */
namespace WSM.ViewModels.Search;

public class SearchViewModel
{
    public List<SearchItem> SearchItems { get; set; }
}
