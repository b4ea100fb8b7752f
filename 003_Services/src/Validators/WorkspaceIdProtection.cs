/*
 * Encrypts and decrypts workspace identifiers with ASP.NET Core Data Protection under one fixed
 * purpose string.
 */
using Microsoft.AspNetCore.DataProtection;

namespace Services.Validators
{
    public class WorkspaceIdProtection
    {
        private readonly IDataProtector _protector;

        public WorkspaceIdProtection(IDataProtectionProvider provider)
        {
            _protector = provider.CreateProtector("WorkspaceIdProtection");
        }

        public string Protect(string workspaceId) => _protector.Protect(workspaceId);
        /// <summary>
        /// Throws CryptographicException when the payload was altered or was protected under
        /// another purpose.
        /// </summary>
        public string Unprotect(string protectedData) => _protector.Unprotect(protectedData);
    }
}
