/*
 * Holds a pool's integer id, the pool record and a search string.
 */
namespace WSM.ViewModels.WorkspacesPools
{
    public class ViewPoolLogsViewModel
    {
        public int PoolId { get; set; } 
        public string Search { get; set; }
        public Models.WorkSpacePool Pool { get; set; }

    }
}
