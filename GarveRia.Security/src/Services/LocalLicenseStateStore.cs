/*
 * Keeps the local license state as a JSON file whose Integrity field is a SHA-256 over the salt,
 * machine code, trial start, last-seen time and sorted used-serial hashes. Every write goes
 * through Save, which recomputes that value and replaces the file through a temporary copy.
 * LoadOrCreate recomputes it on read and reports the state untrusted when it differs or the file
 * cannot be read or parsed. An untrusted state is returned new and unsaved, so nothing is written
 * until a caller uses Touch, MarkSerialUsed or CreateFreshAfterActivation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarveRia.Security.Services;

/// <summary>
/// Marca de confianza local para el periodo de prueba y el uso de seriales.
///
/// Se guarda en %LOCALAPPDATA% (o en la carpeta indicada por GARVERIA_LOCALAPPDATA)
/// bajo ...\GARVERIA\Security\license-state.json.
///
/// El archivo evita reinstalar para obtener una prueba nueva
/// o reutilizar un serial ya consumido. El hash usa un salt público de integridad local:
/// detecta cambios accidentales/ingenuos, pero no sustituye la activación firmada
/// ni el servidor central de licencias.
/// </summary>
public sealed class LocalLicenseStateStore
{
    /// <summary>
    /// Mixed into every integrity hash; changing it makes every existing state file untrusted.
    /// </summary>
    private const string IntegritySalt = "JAT-BIOS|GARVERIA|LOCAL-LICENSE-STATE|V1";
    /// <summary>
    /// Backward clock moves up to this many minutes are accepted by Touch.
    /// </summary>
    private const int ClockRollbackToleranceMinutes = 10;

    private readonly string _statePath;

    /// <summary>
    /// The path is fixed at construction, so an environment override must be set before the store
    /// is created.
    /// </summary>
    public LocalLicenseStateStore()
    {
        var root = Path.Combine(
            ResolveLocalApplicationData(),
            "RENTATRO",
            "GARVERIA",
            "Security");

        _statePath = Path.Combine(root, "license-state.json");
    }

    public LocalLicenseState LoadOrCreate(
        string machineCode,
        DateTime? fallbackInstallUtc,
        out bool trusted)
    {
        // A missing file counts as trusted: a new state starting at the fallback time, or now, is
        // written immediately.
        if (!File.Exists(_statePath))
        {
            trusted = true;
            var created = CreateState(machineCode, fallbackInstallUtc ?? DateTime.UtcNow);
            Save(created);
            return created;
        }

        try
        {
            var json = File.ReadAllText(_statePath);
            var state = JsonSerializer.Deserialize<LocalLicenseState>(json);
            // A null result or a mismatching integrity value falls through to an untrusted new
            // state, as does any read or parse exception.
            if (state is not null && VerifyIntegrity(state))
            {
                trusted = true;
                state.UsedSerialHashes ??= [];
                return state;
            }
        }
        catch
        {
            // Se trata igual a una marca ausente o manipulada.
        }

        trusted = false;
        // This state is not saved, so the damaged file stays on disk until a caller saves.
        return CreateState(machineCode, fallbackInstallUtc ?? DateTime.UtcNow);
    }

    /// <summary>
    /// With LastSeenUtc at 12:00: now 11:55 is accepted and nothing is written, 11:49 is refused,
    /// and 12:30 is accepted and saved as the new last-seen time.
    /// </summary>
    public bool Touch(LocalLicenseState state, DateTime utcNow)
    {
        // Permite pequeñas correcciones de hora, pero bloquea un retroceso claro.
        if (utcNow < state.LastSeenUtc.AddMinutes(-ClockRollbackToleranceMinutes))
            return false;

        if (utcNow > state.LastSeenUtc)
        {
            state.LastSeenUtc = utcNow;
            Save(state);
        }

        return true;
    }

    public bool IsSerialUsed(LocalLicenseState state, string serialHash) =>
        state.UsedSerialHashes.Any(x => string.Equals(x, serialHash, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Also records the machine code and last-seen time. A hash already listed, compared
    /// case-insensitively, is not added twice, and the state is saved either way.
    /// </summary>
    public void MarkSerialUsed(LocalLicenseState state, string serialHash, string machineCode, DateTime utcNow)
    {
        state.MachineCode = machineCode;
        state.LastSeenUtc = utcNow;

        if (!IsSerialUsed(state, serialHash))
            state.UsedSerialHashes.Add(serialHash);

        Save(state);
    }

    public LocalLicenseState CreateFreshAfterActivation(string machineCode, DateTime originalTrialStartUtc, string serialHash, DateTime utcNow)
    {
        // Starts from the original trial start rather than now, so replacing a damaged file does
        // not restart the trial.
        var state = CreateState(machineCode, originalTrialStartUtc);
        state.LastSeenUtc = utcNow;
        state.UsedSerialHashes.Add(serialHash);
        Save(state);
        return state;
    }

    private static LocalLicenseState CreateState(string machineCode, DateTime trialStartUtc)
    {
        // Local and Unspecified values are both treated as local time by ToUniversalTime.
        var value = trialStartUtc.Kind == DateTimeKind.Utc
            ? trialStartUtc
            : trialStartUtc.ToUniversalTime();

        return new LocalLicenseState
        {
            MachineCode = machineCode,
            TrialStartedUtc = value,
            LastSeenUtc = DateTime.UtcNow,
            UsedSerialHashes = []
        };
    }

    private void Save(LocalLicenseState state)
    {
        var directory = Path.GetDirectoryName(_statePath);
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException("No se pudo determinar la carpeta de seguridad de la licencia.");

        Directory.CreateDirectory(directory);
        // Integrity is computed before serializing, so the stored value covers every field except
        // itself.
        state.Integrity = CalculateIntegrity(state);

        var json = JsonSerializer.Serialize(
            state,
            new JsonSerializerOptions { WriteIndented = true });

        // The final file is replaced only by a move, so a failed write leaves the previous file in
        // place.
        var temp = _statePath + ".tmp";
        File.WriteAllText(temp, json);
        File.Move(temp, _statePath, overwrite: true);
    }

    private static bool VerifyIntegrity(LocalLicenseState state)
    {
        if (string.IsNullOrWhiteSpace(state.Integrity))
            return false;

        var expected = Encoding.UTF8.GetBytes(CalculateIntegrity(state));
        var actual = Encoding.UTF8.GetBytes(state.Integrity.Trim());
        // Bytes must match exactly, so the same hex in lower case fails; only surrounding
        // whitespace is tolerated.
        return expected.Length == actual.Length && CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    private static string CalculateIntegrity(LocalLicenseState state)
    {
        // Sorting case-insensitively means the order of the list in the file does not affect the
        // hash.
        var serials = string.Join(
            ",",
            state.UsedSerialHashes.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase));

        // Times are written as UTC in round-trip format, down to fractional seconds, so any change
        // to them alters the hash.
        var payload = string.Join("|",
            IntegritySalt,
            state.MachineCode,
            state.TrialStartedUtc.ToUniversalTime().ToString("O"),
            state.LastSeenUtc.ToUniversalTime().ToString("O"),
            serials);

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(payload));
        return Convert.ToHexString(hash);
    }

    private static string ResolveLocalApplicationData()
    {
        // An override from the environment is made absolute; otherwise the user's local
        // application-data folder is used.
        var installerPath = Environment.GetEnvironmentVariable("GARVERIA_LOCALAPPDATA");
        if (!string.IsNullOrWhiteSpace(installerPath))
            return Path.GetFullPath(installerPath);

        var systemLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return systemLocal;
    }
}

/// <summary>
/// Plain data persisted as JSON; every property except Integrity feeds the integrity hash.
/// </summary>
public sealed class LocalLicenseState
{
    public string MachineCode { get; set; } = string.Empty;

    public DateTime TrialStartedUtc { get; set; }

    public DateTime LastSeenUtc { get; set; }

    public List<string> UsedSerialHashes { get; set; } = [];

    /// <summary>
    /// Upper-case hex written by Save; an empty value means the state was never saved and is
    /// rejected by VerifyIntegrity.
    /// </summary>
    public string Integrity { get; set; } = string.Empty;
}
