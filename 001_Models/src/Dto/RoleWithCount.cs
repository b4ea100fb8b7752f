/*
 * A role's id and name with a user count.
 */
using System;

namespace Models.Dto
{
    public class RoleWithCount
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }  
        public int UserCount { get; set; }
    }
}
