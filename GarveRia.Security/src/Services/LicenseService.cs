/*
 * Decides whether this machine may run the program by combining the newest license row, the
 * protected local state file, a serial validator and an optional central server. Status checks
 * first reject a damaged state, a clock set back, or a state from another machine. After that, a
 * row without serial is judged by its trial dates. A serial row must pass local validation and
 * then the central server, and the row is then aligned with the serial's payload. Activation
 * validates the serial before touching anything, refuses serials already recorded in the state
 * file, and records each accepted serial's hash there.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Security.Interfaces;
using GarveRia.Security.Licensing;
using GarveRia.Security.Models;

namespace GarveRia.Security.Services;

public class LicenseService(
    AppDbContext context,
    MachineCodeService machineCodeService,
    LocalLicenseStateStore stateStore,
    IConfiguration? configuration = null) : ILicenseService
{
    /// <summary>
    /// Trial length used only when EnsureLicenseAsync has to build a new license row.
    /// </summary>
    private const int TrialDurationDays = 7;

    /// <summary>
    /// Read once per instance; without configuration the defaults apply, and both central calls
    /// permit whenever IsConfigured is false.
    /// </summary>
    private readonly CentralLicenseOptions _centralOptions =
        configuration?.GetSection("CentralLicensing").Get<CentralLicenseOptions>()
        ?? new CentralLicenseOptions();

    private readonly RentatroLicenseValidator _validator = new();

    public string GetMachineCode() => machineCodeService.GetMachineCode();

    public async Task<LicenseStatus> GetStatusAsync()
    {
        var machineCode = GetMachineCode();
        var license = await EnsureLicenseAsync(machineCode);

        // La fecha persistida deja de ser la fuente de confianza.
        // Se cruza contra una marca local protegida antes de otorgar el acceso principal.
        var state = stateStore.LoadOrCreate(machineCode, license.FechaInstalacion.ToUniversalTime(), out var stateTrusted);
        // An untrusted state is not saved on this path, so status checks keep failing here until
        // ActivateAsync writes a fresh state file.
        if (!stateTrusted)
            return InvalidStatus(
                license,
                machineCode,
                "El estado local de licencia está dañado o fue modificado.");

        // Runs before any serial check, so a clock set back beyond the store's tolerance blocks
        // trial and activated licenses alike; a forward move is saved as the new last-seen time.
        if (!stateStore.Touch(state, DateTime.UtcNow))
            return InvalidStatus(
                license,
                machineCode,
                "Se detectó un retroceso no permitido en la fecha u hora del equipo.");

        // A state with an empty machine code skips this check; otherwise the codes must match
        // exactly, case included.
        if (!string.IsNullOrWhiteSpace(state.MachineCode)
            && !string.Equals(state.MachineCode, machineCode, StringComparison.Ordinal))
            return InvalidStatus(license, machineCode, "El estado local de licencia pertenece a otro equipo.");

        // A row without serial is a trial, judged only by its stored dates and Activa flag.
        if (string.IsNullOrWhiteSpace(license.Serial))
            return BuildTrialStatus(license, machineCode);

        if (!license.Activa)
            return InvalidStatus(license, machineCode, "La licencia está desactivada.");

        // The stored serial is validated again on every status check, against this machine code
        // and the current UTC time.
        var validation = _validator.Validate(license.Serial, machineCode, DateTimeOffset.UtcNow);
        if (!validation.IsValid || validation.Payload is null)
            return InvalidStatus(license, machineCode, validation.Message);

        var payload = validation.Payload;
        var serialHash = HashSerial(license.Serial);
        // The server is asked only about serials that already pass local validation.
        var centralDecision = await ValidateCentralLicenseAsync(payload, serialHash, machineCode);
        if (!centralDecision.Allowed)
            return InvalidStatus(license, machineCode, centralDecision.Message);

        // The row is rewritten only after both checks pass, so a rejected serial never changes the
        // stored dates.
        await SynchronizePersistedLicenseAsync(license, payload, machineCode);

        // The reported expiration comes from the payload's UTC date, not from the value stored in
        // the row.
        var expiration = ToStoredDate(payload.ExpiresAtUtc);
        return new LicenseStatus
        {
            IsValid = true,
            IsExpired = false,
            RequiresActivation = false,
            StatusText = "Activa · " + payload.Contract,
            LicenseType = payload.LicenseTypeName,
            ExpirationDate = expiration,
            MachineCode = machineCode,
            ContractVersion = payload.Contract,
            LicenseId = payload.LicenseId
        };
    }

    public async Task<ActivationResult> ActivateAsync(string serial)
    {
        string cleanSerial;
        try
        {
            // Normalization errors arrive as FormatException, and their message is returned
            // unchanged.
            cleanSerial = RentatroLicenseValidator.NormalizeSerial(serial);
        }
        catch (FormatException exception)
        {
            return new ActivationResult(false, exception.Message);
        }

        var machineCode = GetMachineCode();
        // The serial is checked against this machine before anything is read or written, so a
        // rejected serial leaves the database and state file untouched.
        var validation = _validator.Validate(cleanSerial, machineCode, DateTimeOffset.UtcNow);
        if (!validation.IsValid || validation.Payload is null)
            return new ActivationResult(false, validation.Message);

        var payload = validation.Payload;
        var license = await EnsureLicenseAsync(machineCode);
        // The row's installation date is the trial start used if the state file has to be created.
        var state = stateStore.LoadOrCreate(machineCode, license.FechaInstalacion.ToUniversalTime(), out var stateTrusted);

        // Un serial ya registrado en la marca local no puede reutilizarse en este equipo,
        // salvo que sea la licencia que ya está activa.
        var serialHash = HashSerial(cleanSerial);
        // The reuse check applies only to a trusted state; with a damaged state there is no list
        // to consult and activation continues.
        if (stateTrusted && stateStore.IsSerialUsed(state, serialHash))
        {
            // HashSerial returns an empty string for a row without serial, which never equals the
            // 64-character hash of an entered serial, so a trial row always falls through to the
            // reuse rejection.
            var alreadyInstalled = string.Equals(
                    HashSerial(license.Serial),
                    serialHash,
                    StringComparison.OrdinalIgnoreCase)
                &&
                license.Activa;

            if (alreadyInstalled)
            {
                // Re-entering the serial that is already active reports success with its
                // expiration and changes nothing.
                var existingExpiration = ToStoredDate(payload.ExpiresAtUtc);
                return new ActivationResult(
                    true,
                    $"Esta licencia ya está activa en este equipo. Vence el {existingExpiration:dd/MM/yyyy}.",
                    existingExpiration);
            }

            return new ActivationResult(false, "Este serial ya fue utilizado anteriormente en este equipo.");
        }

        var activationDate = DateTime.Now;
        var expiration = ToStoredDate(payload.ExpiresAtUtc);
        // The central server must accept before any local change is made; when it is not
        // configured the decision is always permitted.
        var centralDecision = await ActivateCentralLicenseAsync(payload, serialHash, machineCode);
        if (!centralDecision.Allowed)
            return new ActivationResult(false, centralDecision.Message);

        license.Serial = cleanSerial;
        license.Estado = "Activa";
        license.TipoLicencia = payload.LicenseTypeName;
        license.EquipoId = machineCode;
        license.FechaActivacion = activationDate;
        license.FechaExpiracion = expiration;
        license.DuracionDias = ResolveDurationDays(payload);
        license.Activa = true;

        // The database is saved first and the state file second.
        await context.SaveChangesAsync();

        // A trusted state gets the serial added in place. An untrusted one is replaced by a new
        // state that keeps the row's installation date as trial start and lists only this serial,
        // so later status checks trust the file again.
        if (stateTrusted)
            stateStore.MarkSerialUsed(state, serialHash, machineCode, DateTime.UtcNow);
        else
            stateStore.CreateFreshAfterActivation(
                machineCode,
                license.FechaInstalacion.ToUniversalTime(),
                serialHash,
                DateTime.UtcNow);

        return new ActivationResult(
            true,
            $"Licencia {payload.LicenseTypeName} activada correctamente mediante {payload.Contract}. Vence el {expiration:dd/MM/yyyy}.",
            expiration);
    }

    private LicenseStatus BuildTrialStatus(LicenciaSistema license, string machineCode)
    {
        // Dates are compared without time in local time: a trial expiring on day 8 is valid
        // throughout day 8 and expired from day 9.
        var expired = DateTime.Today > license.FechaExpiracion.Date;
        // An inactive trial row, as EnsureLicenseAsync builds from an untrusted state, is invalid
        // even before it expires.
        var valid = license.Activa && !expired;

        return new LicenseStatus
        {
            IsValid = valid,
            IsExpired = expired,
            RequiresActivation = !valid,
            StatusText = expired ? "Prueba vencida" : license.Estado,
            LicenseType = "Demo",
            ExpirationDate = license.FechaExpiracion,
            MachineCode = machineCode,
            ContractVersion = "Prueba local"
        };
    }

    private async Task<LicenciaSistema> EnsureLicenseAsync(string machineCode)
    {
        // Only the row with the highest id is used, and older rows are ignored.
        var license = await context.LicenciasSistema
            .OrderByDescending(x => x.LicenciaSistemaId)
            .FirstOrDefaultAsync();

        if (license is not null)
        {
            // A trial row without a machine code is stamped with the current one on first read;
            // rows that have a serial or a code are left as they are.
            if (string.IsNullOrWhiteSpace(license.Serial) && string.IsNullOrWhiteSpace(license.EquipoId))
            {
                license.EquipoId = machineCode;
                await context.SaveChangesAsync();
            }

            return license;
        }

        // Si la tabla fue borrada, se reconstruye desde la misma marca protegida.
        // Así una tabla eliminada no renueva automáticamente los 7 días de prueba.
        var state = stateStore.LoadOrCreate(machineCode, DateTime.UtcNow, out var trusted);
        // With no state file, LoadOrCreate creates one starting now and reports it trusted, so the
        // trial starts in full. An existing trusted file keeps its start, so a trial begun 5 days
        // earlier has 2 days left. An untrusted file yields an inactive row that needs activation.
        var installationDate = trusted ? state.TrialStartedUtc.ToLocalTime() : DateTime.Now;
        license = new LicenciaSistema
        {
            Estado = trusted ? "Demo" : "Requiere activación",
            TipoLicencia = "Demo",
            FechaInstalacion = installationDate,
            FechaExpiracion = installationDate.AddDays(TrialDurationDays),
            DuracionDias = TrialDurationDays,
            Activa = trusted,
            EquipoId = machineCode
        };

        context.LicenciasSistema.Add(license);
        await context.SaveChangesAsync();
        return license;
    }

    /// <summary>
    /// Compares the row field by field with a validated payload and saves only if something
    /// differed, so repeated status checks do not write every time.
    /// </summary>
    private async Task SynchronizePersistedLicenseAsync(
        LicenciaSistema license,
        RentatroLicensePayload payload,
        string machineCode)
    {
        var expiration = ToStoredDate(payload.ExpiresAtUtc);
        var changed = false;

        if (!string.Equals(license.EquipoId, machineCode, StringComparison.Ordinal))
        {
            license.EquipoId = machineCode;
            changed = true;
        }

        if (!string.Equals(license.TipoLicencia, payload.LicenseTypeName, StringComparison.Ordinal))
        {
            license.TipoLicencia = payload.LicenseTypeName;
            changed = true;
        }

        // Only the calendar day is compared, matching what ToStoredDate keeps.
        if (license.FechaExpiracion.Date != expiration.Date)
        {
            license.FechaExpiracion = expiration;
            changed = true;
        }

        // A payload duration of zero or less leaves the stored duration unchanged.
        if (payload.DurationDays > 0 && license.DuracionDias != payload.DurationDays)
        {
            license.DuracionDias = payload.DurationDays;
            changed = true;
        }

        // A valid payload reactivates a row that was marked inactive or carried another status
        // text.
        if (!string.Equals(license.Estado, "Activa", StringComparison.Ordinal) || !license.Activa)
        {
            license.Estado = "Activa";
            license.Activa = true;
            changed = true;
        }

        if (changed)
            await context.SaveChangesAsync();
    }

    private async Task<CentralLicenseDecision> ActivateCentralLicenseAsync(
        RentatroLicensePayload payload,
        string serialHash,
        string machineCode)
    {
        // Without central configuration, local validation is the only check.
        if (!_centralOptions.IsConfigured)
            return CentralLicenseDecision.Permit("Servidor central no configurado.");

        // A new client is built for each call from the options read at construction.
        var client = new CentralLicenseClient(_centralOptions);

        return await client.ActivateAsync(new CentralLicenseActivationRequest(
            payload.ProductId,
            serialHash,
            payload.LicenseId,
            payload.LicenseTypeName,
            payload.Contract,
            machineCode,
            payload.ExpiresAtUtc.UtcDateTime));
    }

    private async Task<CentralLicenseDecision> ValidateCentralLicenseAsync(
        RentatroLicensePayload payload,
        string serialHash,
        string machineCode)
    {
        if (!_centralOptions.IsConfigured)
            return CentralLicenseDecision.Permit("Servidor central no configurado.");

        var client = new CentralLicenseClient(_centralOptions);

        return await client.ValidateAsync(new CentralLicenseStatusRequest(
            payload.ProductId,
            serialHash,
            payload.LicenseId,
            machineCode));
    }

    /// <summary>
    /// Keeps the row's type and expiration for display. IsExpired is true when the message contains
    /// "vencida" in any case, so it follows the wording of the validator's and server's messages.
    /// </summary>
    private static LicenseStatus InvalidStatus(LicenciaSistema license, string machineCode, string message)
    {
        return new LicenseStatus
        {
            IsValid = false,
            IsExpired = message.Contains("vencida", StringComparison.OrdinalIgnoreCase),
            RequiresActivation = true,
            StatusText = message,
            LicenseType = license.TipoLicencia,
            ExpirationDate = license.FechaExpiracion,
            MachineCode = machineCode
        };
    }

    /// <summary>
    /// Prefers the payload's own duration; otherwise counts whole UTC days from today to the
    /// expiration day, with a floor of 1. An expiration 30 days ahead gives 30; one due today or
    /// already past gives 1.
    /// </summary>
    private static int ResolveDurationDays(RentatroLicensePayload payload)
    {
        if (payload.DurationDays > 0)
            return payload.DurationDays;

        var days = (payload.ExpiresAtUtc.UtcDateTime.Date - DateTime.UtcNow.Date).Days;
        return Math.Max(1, days);
    }

    /// <summary>
    /// For example, an expiration at 23:30 UTC is stored as midnight of that same UTC day with
    /// Unspecified kind.
    /// </summary>
    private static DateTime ToStoredDate(DateTimeOffset expirationUtc)
    {
        // La columna existente es fecha compatible con versiones anteriores.
        // La hora firmada queda preservada en el paquete de licencia.
        return DateTime.SpecifyKind(expirationUtc.UtcDateTime.Date, DateTimeKind.Unspecified);
    }

    private static string HashSerial(string serial)
    {
        // An empty serial hashes to an empty string, which no real hash can match.
        if (string.IsNullOrWhiteSpace(serial))
            return string.Empty;

        string normalized;
        try
        {
            // Uses the same normalization as ActivateAsync, so the stored serial and a freshly
            // entered one hash alike when they normalize alike. A serial that fails normalization
            // falls back to trimmed upper case instead of throwing.
            normalized = RentatroLicenseValidator.NormalizeSerial(serial);
        }
        catch
        {
            normalized = serial.Trim().ToUpperInvariant();
        }

        // Yields 64 upper-case hex characters, the form stored in the state file and sent to the
        // central server.
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(normalized)));
    }
}
