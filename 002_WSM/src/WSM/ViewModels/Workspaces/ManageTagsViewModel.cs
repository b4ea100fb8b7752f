using Amazon.WorkSpaces.Model;
using Models;

namespace WSM.ViewModels.Workspaces;

/// <summary>
/// A workspace's tags and the form for adding one. With fixed tags configured, the key is picked
/// from TagNames (SelectedTag) and, when that name has fixed values, the value from TagValues;
/// otherwise NewKey and NewValue are free text.
/// </summary>
public class ManageTagsViewModel
{
    public int DirectoryWorkspaceId { get; set; }

    public string WorkSpaceId { get; set; }

    /// <summary>The tags AWS holds for the workspace now.</summary>
    public List<Tag> Tags { get; set; }

    public bool FixedTags { get; set; }

    public List<TagName> TagNames { get; set; }

    /// <summary>The id of the chosen TagName.</summary>
    public int? SelectedTag { get; set; }

    public List<TagValue> TagValues { get; set; }

    /// <summary>True when the chosen tag name takes any value rather than one of its fixed values.</summary>
    public bool FreeText { get; set; }

    public string NewKey { get; set; }

    /// <summary>"{{date}}" and "{{DD-MMM-YYYY}}" are replaced by today's date when saved.</summary>
    public string NewValue { get; set; }
}
