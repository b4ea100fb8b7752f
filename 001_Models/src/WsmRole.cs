/*
 * Defines an Identity role keyed by Guid; each constructor assigns a fresh Guid.
 */
using Microsoft.AspNetCore.Identity;
using System;

namespace Models
{
    public class WsmRole : IdentityRole<Guid>
    {
        public WsmRole() : base()
        {
            Id = Guid.NewGuid();
        }

        public WsmRole(string roleName) : base()
        {
            Id = Guid.NewGuid();
            Name = roleName;
            // A null roleName throws here.
            NormalizedName = roleName.ToUpperInvariant();
        }
    }
}
