/*
 * ASP.NET Core Identity user keyed by Guid, adding names, an optional picture as raw bytes, a
 * tenant id for IMustHaveTenant, last login and a username change allowance defaulting to 10.
 */
using Microsoft.AspNetCore.Identity;
using Models.Tenancy;

namespace Models
{
    public class WsmUser : IdentityUser<Guid>, IMustHaveTenant
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public byte[]? ProfilePicture { get; set; }
        public string TenantId { get; set; }
        public string? samAccountName {get;set;}
        public DateTime? LastLogin {get;set;}
        public int UsernameChangeLimit { get; set; } = 10;
    }
}
