/*
 * Groups two AWS WorkSpaces SDK responses with per-account last-connect entries, a workspace
 * total, a last-connect time and an admin flag for one connection report.
 */
using Models;

namespace WSM.ViewModels
{

    public class ConnectionReportViewModel
    {
        public DateTime LastConnect { get; set; }
        public int TotalWorkSpaces { get; set; }
        public bool IsValidAdmin { get; set; }
        public Amazon.WorkSpaces.Model.DescribeWorkspacesResponse WorkSpaces { get; set; }
        public Amazon.WorkSpaces.Model.DescribeWorkspacesConnectionStatusResponse ConnectionResponse { get; set; }
        public List<WSLastViewModel> WSLast { get; set; }
    }
}
