/*
 * Pairs one user's Guid id, first and last name, user name and email with the names of the roles
 * it holds.
 */
namespace WSM.ViewModels
{
    public class UserRolesViewModel
    {
        public Guid UserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public IEnumerable<string> Roles { get; set; }
    }
}
