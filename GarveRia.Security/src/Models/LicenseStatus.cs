namespace GarveRia.Security.Models;

public sealed class LicenseStatus
{
    public bool IsValid { get; init; }
    public bool IsExpired { get; init; }
    public bool RequiresActivation { get; init; }
    public string StatusText { get; init; } = string.Empty;
    public string LicenseType { get; init; } = string.Empty;
    public DateTime ExpirationDate { get; init; }
    public string MachineCode { get; init; } = string.Empty;
    public string ContractVersion { get; init; } = string.Empty;
    public string LicenseId { get; init; } = string.Empty;

    /// <summary>
    /// Whole days from today to the expiration date, never negative. A licence stays usable through
    /// its expiration day, so a trial installed today shows 7.
    /// </summary>
    public int DaysRemaining => Math.Max(0, (ExpirationDate.Date - DateTime.Today).Days);
}
