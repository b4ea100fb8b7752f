/*
 * Filter and sort criteria for a WorkSpace list: free-text search, type, running mode, agent
 * presence and creation date, plus multi-value lists and a sort field and direction.
 */
using System;
using System.Collections.Generic;

namespace Models.Filtering;

public class WorkspaceDataFilterRequest
{
    public string Search { get; set; }

    public int WorkSpaceType { get; set; }

    public string RunningMode { get; set; }

    public bool? Agent { get; set; }

    public DateTime? CreatedDate { get; set; }

    /// <summary>
    /// These lists start empty so callers can append values without first creating them.
    /// </summary>
    public List<string> Region { get; set; } = new List<string>();

    public List<string> ComputeType { get; set; } = new List<string>();

    public List<string> State { get; set; } = new List<string>();

    public List<string> Directory { get; set; } = new List<string>();

    public List<string> Account { get; set; } = new List<string>();

    public List<int?> ApProfile { get; set; } = new List<int?>();

    //sorting
    public string Sort { get; set; }
    public string SortDir { get; set; }
}
