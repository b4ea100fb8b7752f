using Models.Dto;

namespace WSM.ViewModels.Ec2;

/// <summary>
/// One page of EC2 instances with their schedules, optionally filtered by username.
/// </summary>
public class IndexViewModel
{
    public List<Ec2Dto> Instances { get; set; }

    /// <summary>1-based.</summary>
    public int Page { get; set; }

    public int PageSize { get; set; }

    /// <summary>The count over all pages.</summary>
    public int TotalItems { get; set; }

    public string Username { get; set; }
}
