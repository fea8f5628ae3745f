/*
 * Declares asynchronous license status and serial activation calls, plus a synchronous
 * machine-code getter.
 */
using GarveRia.Security.Models;

namespace GarveRia.Security.Interfaces;

public interface ILicenseService
{
    Task<LicenseStatus> GetStatusAsync();
    Task<ActivationResult> ActivateAsync(string serial);
    string GetMachineCode();
}
