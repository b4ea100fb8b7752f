namespace Models.Dto;

/// <summary>
/// A directory user keyed by sAMAccountName (Username). Enabled is false when the account is
/// disabled.
/// </summary>
public class UserPrincipalDto
{
    public string Username { get; set; }

    public string EmailAddress { get; set; }

    public string GivenName { get; set; }

    public string Surname { get; set; }

    public bool Enabled { get; set; }
}
