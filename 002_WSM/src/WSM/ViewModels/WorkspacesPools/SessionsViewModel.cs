/*
 * Holds one pool, identified by account, region and pool id, along with its current sessions,
 * historic peak session counts, last year's peak usage and predicted session counts from the
 * SessionPrediction models.
 */
using Models.Dto;
using Models.SessionPrediction;
using Models;

namespace WSM.ViewModels.WorkspacesPools
{
    public class SessionsViewModel
    {
        public string Account { get; set; }
        public string Region { get; set; }
        public string PoolId { get; set; }
        public WorkSpacePool WorkSpacePool { get; set; }
        public List<WorkspacePoolSessionDto> Sessions { get; set; }     
        public List<WorkspacePoolSessionPeak> HistoricSessionCounts { get; set; }  
        public List<WorkspacePoolSessionPeak> PeakSessionUsuageLastYear { get; set; }
        public List<SessionCount> PredictedSessionCounts { get; set; }

    }
}
