namespace GarveRia.Security.Models;

/// <summary>
/// Outcome of a sign-in or of creating the first administrator. UserId, UserName and FullName are
/// filled only on success, for <c>UserSessionContext.Start</c>.
/// </summary>
public sealed record AuthResult(
    bool Success,
    string Message,
    bool RequiresPasswordChange,
    int? UserId = null,
    string UserName = "",
    string FullName = "");
