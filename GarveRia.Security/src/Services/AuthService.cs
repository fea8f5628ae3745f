/*
 * Handles sign-in for the local user table. It reports whether any account exists and creates the
 * first administrator only while the table is empty. It also checks a user name and password
 * against a stored BCrypt hash and replaces a user's hash when the password changes. Login and
 * password change match user names case-insensitively by upper-casing in .NET, so rows are read
 * and compared in memory rather than filtered in SQL. The users they load are tracked by the
 * context, so edits to them are persisted by the following SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Security.Interfaces;
using GarveRia.Security.Models;

namespace GarveRia.Security.Services;

public class AuthService(AppDbContext context) : IAuthService
{
    /// <summary>
    /// Shared by ValidateCredentials and ChangePasswordAsync, so changing it affects both account
    /// creation and later password changes.
    /// </summary>
    private const int MinimumPasswordLength = 10;

    /// <summary>
    /// Read-only and counts inactive users too, matching the condition that makes
    /// CreateInitialAdministratorAsync refuse.
    /// </summary>
    public Task<bool> HasUsersAsync() => context.Usuarios.AsNoTracking().AnyAsync();

    /// <summary>
    /// Returns the login of the first active user whose hash still verifies against the legacy
    /// password, or null when none does. Every active user is loaded and checked one by one.
    /// </summary>
    public async Task<string?> GetLegacyDefaultUserNameAsync()
    {
        // Instalaciones muy antiguas podían traer el usuario heredado con contraseña 123456.
        // Solo se ofrece automáticamente cuando el hash local confirma que todavía usa esa clave.
        var users = await context.Usuarios
            .AsNoTracking()
            .Where(x => x.Activo)
            .ToListAsync();

        foreach (var user in users)
        {
            // A hash that BCrypt cannot parse throws; catching here skips that user instead of
            // failing the whole scan.
            try
            {
                if (!string.IsNullOrWhiteSpace(user.PasswordHash)
                    && BCrypt.Net.BCrypt.Verify("123456", user.PasswordHash, hashType: BCrypt.Net.HashType.SHA384))
                    return user.UsuarioLogin;
            }
            catch
            {
                // Hash inválido o restaurado desde otra instalación.
            }
        }

        return null;
    }

    public async Task<AuthResult> CreateInitialAdministratorAsync(string fullName, string userName, string password)
    {
        // Any existing row, active or not, blocks creation, so this succeeds at most once per
        // database.
        if (await context.Usuarios.AnyAsync())
            return new AuthResult(false, "La cuenta administradora inicial ya fue creada.", false);

        // Trimming comes before validation, so a name of only spaces is rejected and a login typed
        // as "  admin " is stored as "admin"; a null argument throws here.
        fullName = fullName.Trim();
        userName = userName.Trim();

        // Returns the first failing rule's message or null. For example, "abcdefghij" passes the
        // length rule but fails the letters-and-digits rule.
        var validation = ValidateCredentials(fullName, userName, password);
        if (validation is not null)
            return new AuthResult(false, validation, false);

        var administrator = new Usuario
        {
            NombreCompleto = fullName,
            UsuarioLogin = userName,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(password),
            Activo = true,
            FechaCreacion = DateTime.Now
        };

        context.Usuarios.Add(administrator);
        // UsuarioId is generated on save, which is why the result is built only after this call.
        await context.SaveChangesAsync();

        return new AuthResult(
            true,
            "Cuenta administradora creada correctamente.",
            false,
            administrator.UsuarioId,
            administrator.UsuarioLogin,
            administrator.NombreCompleto);
    }

    public async Task<AuthResult> LoginAsync(string userName, string password)
    {
        userName = userName.Trim();
        // The user name is checked after trimming but the password is not trimmed, so leading or
        // trailing spaces in a password count.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrEmpty(password))
            return new AuthResult(false, "Debe ingresar el usuario y la contraseña.", false);

        // Comparison is case-insensitive: both sides are upper-cased here, in .NET, because
        // SQLite's upper() only changes ASCII letters (ñ, á…).
        var normalizedUserName = userName.ToUpperInvariant();
        // Only active accounts match, and the scan stops at the first matching row.
        var user = await context.Usuarios.AsAsyncEnumerable().FirstOrDefaultAsync(x =>
            x.UsuarioLogin.ToUpperInvariant() == normalizedUserName && x.Activo);

        // A missing user, an empty hash and a wrong password all return the same message, so the
        // caller cannot tell which one failed.
        if (user is null || string.IsNullOrWhiteSpace(user.PasswordHash))
            return new AuthResult(false, "Usuario o contraseña incorrectos.", false);

        bool passwordIsValid;
        try
        {
            passwordIsValid = BCrypt.Net.BCrypt.Verify(password, user.PasswordHash, hashType: BCrypt.Net.HashType.SHA384);
        }
        catch
        {
            // Hash inválido o migrado desde una instalación incompatible.
            passwordIsValid = false;
        }

        if (!passwordIsValid)
            return new AuthResult(false, "Usuario o contraseña incorrectos.", false);

        // Runs only after a successful check; the user is tracked, so SaveChangesAsync persists
        // the new last-access time.
        user.UltimoAcceso = DateTime.Now;
        await context.SaveChangesAsync();

        return new AuthResult(
            true,
            "Acceso correcto.",
            false,
            user.UsuarioId,
            user.UsuarioLogin,
            user.NombreCompleto);
    }

    public async Task ChangePasswordAsync(string userName, string newPassword)
    {
        userName = userName.Trim();
        // Rules are checked before the database is read, so a short password is refused even for
        // an unknown user.
        if (newPassword.Length < MinimumPasswordLength)
            throw new InvalidOperationException($"La contraseña debe tener al menos {MinimumPasswordLength} caracteres.");
        if (newPassword == "123456")
            throw new InvalidOperationException("No puede utilizar la contraseña temporal anterior.");

        var normalizedUserName = userName.ToUpperInvariant();
        // This match does not filter on Activo, so an inactive account's password can be changed
        // as well.
        var user = await context.Usuarios.AsAsyncEnumerable().FirstOrDefaultAsync(x => x.UsuarioLogin.ToUpperInvariant() == normalizedUserName);
        if (user is null)
            throw new InvalidOperationException("No se encontró el usuario indicado.");

        // A fresh hash with a new salt replaces the old one, and the tracked user is saved with
        // it.
        user.PasswordHash = BCrypt.Net.BCrypt.HashPassword(newPassword);
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// Checks run in order and the first failure wins: name, user name, user name of at least 4
    /// characters, password length, then at least one letter and one digit. char.IsLetter accepts
    /// any Unicode letter, so "ñandú12345" passes.
    /// </summary>
    private static string? ValidateCredentials(string fullName, string userName, string password)
    {
        if (string.IsNullOrWhiteSpace(fullName))
            return "Debe ingresar el nombre completo del administrador.";

        if (string.IsNullOrWhiteSpace(userName))
            return "Debe ingresar un nombre de usuario.";

        if (userName.Length < 4)
            return "El nombre de usuario debe tener al menos 4 caracteres.";

        if (password.Length < MinimumPasswordLength)
            return $"La contraseña debe tener al menos {MinimumPasswordLength} caracteres.";

        if (!password.Any(char.IsLetter) || !password.Any(char.IsDigit))
            return "La contraseña debe combinar letras y números.";

        return null;
    }
}
