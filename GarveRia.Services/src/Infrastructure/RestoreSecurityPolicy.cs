/*
 * Protects pending-restore descriptors with Windows DPAPI for the current user and checks restore
 * inputs before they are used. A descriptor is serialized to JSON, encrypted with a fixed entropy
 * value and written through a temporary file; reading reverses these steps and only succeeds for
 * the same Windows user. The other helpers confine a staged database to the restore staging
 * folder, test timestamp freshness, and hash and compare files.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Infrastructure;

/// <summary>
/// Protección real y rutas seguras para restaurar respaldos de forma elevada.
/// </summary>
public static class RestoreSecurityPolicy
{
    /// <summary>Escribe una solicitud protegida con DPAPI.</summary>
    public static async Task WriteProtectedDescriptorAsync(
        string path,
        PendingRestoreDescriptor descriptor,
        CancellationToken cancellationToken = default)
    {
        EnsureWindows();
        byte[] clear = JsonSerializer.SerializeToUtf8Bytes(descriptor, JsonOptions);
        // The same Entropy must be passed when unprotecting, so changing its label makes every
        // existing descriptor unreadable.
        byte[] encrypted = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
        string temporary = $"{path}.tmp";
        await File.WriteAllBytesAsync(temporary, encrypted, cancellationToken);
        // Writing a ".tmp" sibling first and then moving it with overwrite keeps a half-written
        // file from ever sitting at the target path.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>Lee una solicitud solo con el usuario de Windows que la cifró.</summary>
    public static PendingRestoreDescriptor ReadProtectedDescriptor(string path)
    {
        EnsureWindows();
        byte[] encrypted = File.ReadAllBytes(path);
        // Data encrypted by another user or altered after writing fails here with a
        // CryptographicException.
        byte[] clear = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<PendingRestoreDescriptor>(clear, JsonOptions)
            ?? throw new InvalidDataException("La solicitud protegida de restauración está vacía.");
    }

    /// <summary>Acepta solo una copia preparada dentro de la carpeta protegida.</summary>
    public static string ValidateAndNormalizeStagedPath(string stagedPath)
    {
        if (string.IsNullOrWhiteSpace(stagedPath))
        {
            throw new InvalidDataException("La restauración no contiene una base preparada.");
        }

        // GetFullPath resolves ".." segments before the prefix check, so a relative path cannot
        // climb out of the staging folder.
        string full = Path.GetFullPath(stagedPath);
        // The trailing separator stops a sibling folder that shares the prefix from passing, e.g.
        // root "C:\Staging\" rejects "C:\StagingX\a.db".
        string stagingRoot = EnsureTrailingSeparator(Path.GetFullPath(BackupStoragePaths.RestoreStagingDirectory));
        if (!full.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("La base preparada está fuera de la carpeta segura de restauración.");
        }

        if (!string.Equals(Path.GetExtension(full), ".db", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("La base preparada no tiene un formato permitido.");
        }

        if (!File.Exists(full))
        {
            throw new FileNotFoundException("No se encontró la base preparada para restaurar.", full);
        }

        return full;
    }

    /// <summary>Indica si la marca es reciente sin aceptar fechas futuras excesivas.</summary>
    public static bool IsFresh(DateTime createdUtc, TimeSpan maximumAge)
    {
        DateTime now = DateTime.UtcNow;
        // With maximumAge of 30 minutes, times from 30 minutes ago up to 5 minutes ahead are
        // accepted, allowing small clock skew.
        return createdUtc <= now.AddMinutes(5) && createdUtc >= now.Subtract(maximumAge);
    }

    /// <summary>Calcula SHA256 en formato hexadecimal mayúscula.</summary>
    public static string ComputeSha256(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // ToHexString gives uppercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>Compara hashes SHA256 hexadecimales sin filtrar diferencias por tiempo.</summary>
    public static bool HashEquals(string expectedHex, string actualHex)
    {
        try
        {
            byte[] expected = Convert.FromHexString(expectedHex);
            byte[] actual = Convert.FromHexString(actualHex);
            // FixedTimeEquals returns false for arrays of different lengths, and malformed hex
            // returns false through the catch.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (FormatException) { return false; }
    }

    /// <summary>
    /// Hashing a fixed label gives a stable 32-byte entropy value across runs.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes("GARVERIA|RESTORE-DESCRIPTOR|V2"));

    /// <summary>
    /// Property names match without regard to case when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("La protección de restauraciones usa Windows DPAPI.");
        }
    }

    private static string EnsureTrailingSeparator(string path)
        => path.EndsWith(Path.DirectorySeparatorChar)
            ? path
            : path + Path.DirectorySeparatorChar;
}
