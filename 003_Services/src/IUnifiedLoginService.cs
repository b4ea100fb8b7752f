using Models;
using Microsoft.AspNetCore.Identity;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using Microsoft.Extensions.Options;

namespace Services;

/// <summary>
/// Defines a service for performing unified user authentication using Active Directory FS credentials.
/// </summary>
/// <remarks>IUnifiedLoginService provides asynchronous methods for authenticating users without requiring
/// separate credentials for Active Directory and database access. Implementations are expected to handle all necessary
/// authentication steps, including validating credentials against Active Directory and ensuring related accounts remain
/// synchronized.</remarks>
public interface IUnifiedLoginService
{
    /// <summary>
    /// Signs the user in using AD FS
    /// </summary>
    /// <param name="username">The username.</param>
    /// <param name="password">The password.</param>
    /// <returns></returns>
    Task<SignInResult> SignInAsync(string username, string password);
}
