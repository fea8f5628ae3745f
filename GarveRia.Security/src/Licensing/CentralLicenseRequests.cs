namespace GarveRia.Security.Licensing;

/// <summary>Registers a serial (by its SHA-256 hash) to this machine on activation.</summary>
public sealed record CentralLicenseActivationRequest(
    string ProductId,
    string SerialHash,
    string LicenseId,
    string LicenseType,
    string Contract,
    string MachineCode,
    DateTime ExpiresAtUtc);

/// <summary>Re-checks an activated serial on every status check.</summary>
public sealed record CentralLicenseStatusRequest(
    string ProductId,
    string SerialHash,
    string LicenseId,
    string MachineCode);
