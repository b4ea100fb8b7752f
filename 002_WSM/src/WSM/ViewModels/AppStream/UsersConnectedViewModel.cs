using Models;

namespace WSM.ViewModels.AppStream;

/// <summary>
/// The regions and accounts offered as filters on the sessions page; the sessions come from
/// SessionsJson.
/// </summary>
public class UsersConnectedViewModel
{
    public List<Region> Regions { get; set; }

    public List<AWSAccount> Accounts { get; set; }
}
