/*
 * Carries the data for one pool session view: a list of Stat entries, optional aggregated
 * utilisation data, FreeC and FreeD values, the session date with a flag that allows it to change,
 * and the user, session, account, region and fleet name.
 */
using System.Reflection.Metadata;
using Models;
using Models.Dto;

namespace WSM.ViewModels.WorkspacesPools
{
    public class ViewPoolSessionViewModel
    {
        public List<Stat>PoolStatistics { get; set; }
        public List<AggregatedUtilisationData>? AggStats { get; set; }
        public decimal? FreeC { get; set; }
        public decimal? FreeD { get; set; }
        public bool EnableDateChange { get; set; }
        public DateTime SessionDate { get; set; }
        public string? UserId { get; set; }
        public string? SessionId { get; set; }
        public string? Account { get; set; }
        public string? Region { get; set; }
        public string FleetName { get; set; }
    }
}
