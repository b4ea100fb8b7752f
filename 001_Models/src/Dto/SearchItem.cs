namespace Models.Dto;
/// <summary>
/// Represents a searchable quicklink or feature within the application.
/// </summary>
public class SearchItem
{
    /// <summary>
    /// The name shown to the user in the search dropdown.
    /// </summary>
    public string Display { get; set; } = default!;

    /// <summary>
    /// Searchable terms — includes keywords, phrases, or context the 
    /// user may type to find this item.
    /// </summary>
    public string SearchTerms { get; set; } = default!;

    /// <summary>
    /// Short description shown under or beside the result to clarify usage.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// The modal or page category this item belongs to.
    /// </summary>
    public string Category { get; set; } = default!;

    /// <summary>
    /// Optional Font Awesome icon class (example: "fa-bolt").
    /// </summary>
    public string? Icon { get; set; }

    /// <summary>
    /// Optional absolute or relative URL this item navigates to.
    /// </summary>
    public string? Url { get; set; }

    /// <summary>
    /// Optional permission flag required to view this item.
    /// If null, the item is assumed public.
    /// </summary>
    public string? RequiredPermission { get; set; }

    /// <summary>
    /// Optional list of additional keywords (aliases, synonyms, alternate phrasing).
    /// </summary>
    public List<string> Tags { get; set; } = new();
}
