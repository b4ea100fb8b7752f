using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace Models
{
    /// <summary>
    /// An Active Directory user with the attributes UserPrincipal does not expose (company,
    /// department, title). Found with FindByIdentity, changed, then saved like any principal.
    /// </summary>
    [DirectoryRdnPrefix("CN")]
    [DirectoryObjectClass("user")]
    public class UserPrincipalEx : UserPrincipal
    {
        public UserPrincipalEx(PrincipalContext context) : base(context)
        {
        }

        public UserPrincipalEx(PrincipalContext context, string samAccountName, string password, bool enabled)
            : base(context, samAccountName, password, enabled)
        {
        }

        [DirectoryProperty("company")]
        public string Company
        {
            get => Read("company");
            set => ExtensionSet("company", value);
        }

        [DirectoryProperty("department")]
        public string Department
        {
            get => Read("department");
            set => ExtensionSet("department", value);
        }

        [DirectoryProperty("title")]
        public string Title
        {
            get => Read("title");
            set => ExtensionSet("title", value);
        }

        /// <summary>The user with this identity (sAMAccountName, UPN, DN …), or null.</summary>
        public static new UserPrincipalEx FindByIdentity(PrincipalContext context, string identityValue)
        {
            return (UserPrincipalEx)FindByIdentityWithType(context, typeof(UserPrincipalEx), identityValue);
        }

        private string Read(string attribute)
        {
            var values = ExtensionGet(attribute);
            return values.Length == 0 ? null : values[0] as string;
        }
    }

    public static class PrincipalExtensions
    {
        /// <summary>
        /// One attribute of the directory object behind the principal, as text; null when the
        /// object has no value for it.
        /// </summary>
        public static string GetProperty(this Principal principal, string property)
        {
            var entry = principal.GetUnderlyingObject() as DirectoryEntry;
            if (entry == null || !entry.Properties.Contains(property))
            {
                return null;
            }

            return entry.Properties[property].Value?.ToString();
        }
    }
}
