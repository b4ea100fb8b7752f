/*
 * Holds forest, domain and search text for an Active Directory user search, with domain choices
 * and the users found.
 */
using Models.AD;

namespace WSM.ViewModels.Users;

public class DomainSearchViewModel
{
    public string Forest { get; set; }

    public string Domain { get; set; }

    public string Search { get; set; }

    public List<string> Domains { get; set; }

    public List<ActiveDirectoryUser> Users { get; set; }
}
