/*
 * Request parameters naming which page to fetch and how many records it holds.
 */
namespace Models.Pagination
{
	public class PaginatedRequest
	{
		public int PageNumber { get; set; }
		public int RecordsDisplayed { get; set; }
    }
}
