namespace Models.Dto
{
    /// <summary>
    /// Query of the paged WorkSpaces API: the API key, the page size and the NextToken of the
    /// previous page (empty for the first).
    /// </summary>
    public class GetAllWorkSpacesRequest
    {
        public string ApiKey { get; set; }

        public int? Limit { get; set; }

        public string NextToken { get; set; }
    }
}
