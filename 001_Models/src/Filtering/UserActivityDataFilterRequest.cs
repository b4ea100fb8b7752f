/*
 * Request carrying a search term, a username, and a sort field with its direction, all as text.
 */
namespace Models.Filtering
{
    public class UserActivityDataFilterRequest
    {
        public string Search { get; set; }

        public string Username { get; set; }

        public string Sort { get; set; }

        public string SortDir { get; set; }
    }
}
