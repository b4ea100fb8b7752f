namespace WSM.ViewModels.Reports;

public class UserActivityViewModel
{
    /// <summary>The distinct usernames with recorded activity, sorted.</summary>
    public List<string> Usernames { get; set; }
}
