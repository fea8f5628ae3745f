namespace GarveRia.Security.Licensing;

/// <summary>
/// The central server's answer. When Allowed is false, Message is shown as the licence status or
/// the activation error.
/// </summary>
public sealed record CentralLicenseDecision(bool Allowed, string Message)
{
    public static CentralLicenseDecision Permit(string message) => new(true, message);

    public static CentralLicenseDecision Deny(string message) => new(false, message);
}
