namespace Models.Dto
{
    /// <summary>
    /// The pool alerts for every pool, as built by GetWorkSpacePoolsAlerts.
    /// </summary>
    public class WorkSpacePoolsAlertContainer
    {
        /// <summary>
        /// One entry per pool, with its warning and danger alerts.
        /// </summary>
        public List<WorkSpacePoolContainer> Pools { get; set; } = new List<WorkSpacePoolContainer>();
    }

    /// <summary>
    /// The alerts of one pool: Warnings are users over the warning threshold and not over the
    /// danger one for the same type, Danger those over the danger threshold.
    /// </summary>
    public class WorkSpacePoolContainer
    {
        /// <summary>
        /// The string pool id (WorkSpacePool.PoolId), not the int key.
        /// </summary>
        public string PoolId { get; set; }
        public List<WorkSpacePoolAlert> Warnings { get; set; } = new List<WorkSpacePoolAlert>();
        public List<WorkSpacePoolAlert> Danger { get; set; } = new List<WorkSpacePoolAlert>();
    }

    /// <summary>
    /// One row of the threshold functions (volume, memory, processor): the user and the value
    /// the function returns for that user.
    /// </summary>
    public class AlertResult
    {
        public string UserId { get; set; }
        public int Result { get; set; }
    }

    /// <summary>
    /// What a pool alert is about. Volume, Memory and Processor come from the threshold
    /// functions; RootVolume and UserVolume from the stats' free-space figures.
    /// </summary>
    public enum AlertType
    {
        Volume,
        Memory,
        Processor,
        RootVolume,
        UserVolume
    }
}
