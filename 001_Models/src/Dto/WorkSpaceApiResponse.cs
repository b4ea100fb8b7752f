namespace Models.Dto
{
    /// <summary>
    /// One page of the WorkSpaces API. While HasMore is true, NextToken fetches the next page.
    /// </summary>
    public class WorkSpaceApiResponse
    {
        public List<WorkspaceDetails> WorkSpaces { get; set; }

        public string NextToken { get; set; }

        public bool HasMore { get; set; }
    }
}
