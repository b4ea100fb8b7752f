/*
 * One page of results plus its page number, page size and overall record count.
 */
namespace Models.Pagination
{
	public class WsmPaginatedResponse<T> where T : class
	{
		public List<T> Result { get; set; }
        public int RecordsDisplayed { get; set; }
        public int PageNumber { get; set; }
        public int TotalRecords { get; set; }
    }
}
