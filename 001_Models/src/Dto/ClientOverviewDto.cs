/*
 * One row of client platform, product and version per account, with WorkSpace and event counts and
 * optional last-seen time.
 */
using System;

namespace Models.Dto;

public class WorkspaceClientVersionSummaryDto
{
    public string Account { get; set; }

    public string Platform { get; set; }

    public string ClientProduct { get; set; }

    public string ClientVersion { get; set; }

    public int WorkspaceCount { get; set; }

    public int EventCount { get; set; }

    public DateTime? LastSeen { get; set; }
}
