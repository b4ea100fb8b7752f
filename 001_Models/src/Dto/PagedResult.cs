namespace Models.Dto;

/// <summary>
/// One page of items with its 1-based page number, page size and the total count over all pages.
/// </summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; }

    public int CurrentPage { get; set; }

    public int PageSize { get; set; }

    public int TotalCount { get; set; }

    /// <summary>
    /// Same as CurrentPage; the EC2 page reads this name.
    /// </summary>
    public int Page => CurrentPage;

    /// <summary>
    /// Same as TotalCount; the EC2 page reads this name.
    /// </summary>
    public int TotalItems => TotalCount;
}
