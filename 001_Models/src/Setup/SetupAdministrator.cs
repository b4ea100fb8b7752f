/*
 * Holds the form values for creating the first administrator. CreateAdministratorAsync checks
 * these data annotations through Validate with no field filter, so every failing rule is reported.
 */
using System.ComponentModel.DataAnnotations;
using System.DirectoryServices.Protocols;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Models.Context;
using Models.Helpers;

namespace Models.Setup
{
    public class SetupAdministrator
    {
        public bool IsSuperAdminSetup { get; set; }

        [Required, EmailAddress, Display(Name = nameof(Email))]
        public string Email { get; set; } = null!;
        /// <summary>
        /// Length must be 6 to 100 characters; {0}, {1} and {2} in the message become the display
        /// name, the maximum and the minimum.
        /// </summary>
        [Required, StringLength(100, ErrorMessage = "The {0} must be at least {2} and at max {1} characters long.", MinimumLength = 6), DataType(DataType.Password), Display(Name = nameof(Password))]
        public string Password { get; set; } = null!;
        /// <summary>
        /// Not marked Required itself; Compare reports it whenever it differs from Password,
        /// including when it is left empty.
        /// </summary>
        [DataType(DataType.Password), Display(Name = "Confirm password"), Compare(nameof(Password), ErrorMessage = "The password and confirmation password do not match.")]
        public string ConfirmPassword { get; set; } = null!;
        [Required, Display(Name = "First Name")]
        public string FirstName { get; set; } = null!;
        [Required, Display(Name = "Last Name")]
        public string LastName { get; set; } = null!;
    }
}
