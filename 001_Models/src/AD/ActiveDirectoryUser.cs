namespace Models.AD;

/// <summary>
/// A user read from the directory. A search fills the profile fields and Status (false when the
/// account is disabled); a directory sync fills Guid, the names, UserName and Email.
/// </summary>
public class ActiveDirectoryUser
{
    public string Guid { get; set; }

    public string UserName { get; set; }

    public string DisplayName { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public string UserGroup { get; set; }

    public string Company { get; set; }

    public string Department { get; set; }

    public string Country { get; set; }

    public bool Status { get; set; }

    /// <summary>
    /// Held as text, as the directory lookup returns it.
    /// </summary>
    public string PasswordExpiry { get; set; }
}
