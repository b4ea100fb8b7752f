/*
 * Carries one directory user's identity, contact, organisation and account flags as plain settable
 * properties, with password expiry held as text rather than a date.
 */
namespace Models.Dto;

public class ADUser
{
    public string UserName { get; set; }

    public string DisplayName { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public string UserGroup { get; set; }

    public string PasswordExpiry { get; set; }

    public string Company { get; set; }

    public string Country { get; set; }

    public string Department { get; set; }

    public bool Status { get; set; }

    public bool Enabled { get; set; }

    public string AlternativeEmail { get; set; }
}
