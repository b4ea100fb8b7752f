using Amazon.WorkSpaces;
using Models;
using Models.Dto;

namespace WSM.ViewModels.Workspaces;

/// <summary>
/// The bulk action form for the selected workspaces: the actions the user may run, and the
/// values an action needs (compute type, bundle, tag, termination date).
/// </summary>
public class ProcessSelectedViewModel
{
    /// <summary>The compute types available in the master account's default region.</summary>
    public List<Compute> ComputeType { get; set; }

    /// <summary>Each entry's Id is a BulkAction value.</summary>
    public List<Actions> Actions { get; set; }

    /// <summary>The chosen BulkAction value; -1 when nothing was selected.</summary>
    public int SelectedAction { get; set; }

    public int BulkCount { get; set; }

    /// <summary>DirectoryWorkspaceIds of the selected workspaces.</summary>
    public List<int> WorkSpacesToProcess { get; set; }

    /// <summary>Must be "confirm" (any case) for the post to run.</summary>
    public string ConfirmString { get; set; }

    public List<Bundle> Bundles { get; set; }

    public string NewBundle { get; set; }

    public bool FixedTags { get; set; }

    public List<TagName> TagNames { get; set; }

    /// <summary>The id of the chosen TagName; when set, its name replaces NewKey.</summary>
    public int? SelectedTag { get; set; }

    public string NewKey { get; set; }

    public string NewValue { get; set; }

    /// <summary>Passed on to each job as its Type.</summary>
    public string Type { get; set; }

    public DateTime? TerminationDate { get; set; }
}
