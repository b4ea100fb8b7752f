/*
 * Settings for one bulk WorkSpace job: action code, target id, user, type, optional termination
 * date, new key, value and bundle.
 */
using System;

namespace Models.Dto;

public class BulkWorkspaceJobAttributes
{
    public int SelectedAction { get; set; }

    public int DirectoryWorkspaceId { get; set; }

    public string Username { get; set; }

    public string Type { get; set; }

    public DateTime? TerminationDate { get; set; }

    public string NewKey { get; set; }

    public string NewValue { get; set; }

    public string NewBundle { get; set; }
}
