/*
 * Records which tab is active and which pool is shown, by numeric id, pool id, account and region.
 */
namespace WSM.ViewModels.WorkspacesPools
{
    public class HeaderProperties
    {
        public string ActiveTab { get; set; }
        public int Id { get; set; }
        public string PoolId { get; set; }
        public string Account { get; set; }
        public string Region { get; set; }
    }
}
