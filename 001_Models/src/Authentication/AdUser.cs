/*
 * Holds a directory user's name, email and group memberships, with strings starting empty and
 * Groups as an empty list rather than null.
 */
namespace Models.Authentication;

public class AdUser
{
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public List<string> Groups { get; set; } = new();    // AD group memberships
}
