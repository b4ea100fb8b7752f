namespace Models.Dto
{
    /// <summary>
    /// The pool alerts for every pool, as built by GetWorkSpacePoolsAlerts.
    /// </summary>
    public class WorkSpacePoolsAlertContainer
    {
    }
}
