/*
 * Declares asynchronous account operations: checking whether users exist, looking up a legacy
 * default name, creating the first administrator, logging in and changing passwords.
 */
using GarveRia.Security.Models;

namespace GarveRia.Security.Interfaces;

public interface IAuthService
{
    Task<bool> HasUsersAsync();
    Task<string?> GetLegacyDefaultUserNameAsync();
    Task<AuthResult> CreateInitialAdministratorAsync(string fullName, string userName, string password);
    Task<AuthResult> LoginAsync(string userName, string password);
    Task ChangePasswordAsync(string userName, string newPassword);
}
