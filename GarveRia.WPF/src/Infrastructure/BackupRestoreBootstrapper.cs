using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarveRia.Services.DTOs;
using GarveRia.Services.Infrastructure;
using Microsoft.Data.Sqlite;

namespace GarveRia.WPF.Infrastructure;

/// <summary>
/// Applies the restore that PersonalBackupService staged, at the next start and before EF Core
/// opens the database. Synchronous and never throws: any failure leaves the database untouched,
/// discards the staged request and records the reason.
/// </summary>
public static class BackupRestoreBootstrapper
{
    /// <summary>A staged request older than this is discarded instead of applied.</summary>
    private static readonly TimeSpan MaximumRequestAge = TimeSpan.FromHours(24);

    private static string? _lastMessage;

    public static void ApplyPendingRestoreIfPresent()
    {
        string? stagedPath = null;
        try
        {
            // The old plain-JSON request could be written by anyone, so it is never applied.
            if (File.Exists(BackupStoragePaths.LegacyPendingRestorePath))
            {
                File.Delete(BackupStoragePaths.LegacyPendingRestorePath);
                Record(false, "Se descartó una solicitud de restauración antigua sin protección. La base de datos actual no fue modificada.");
            }

            if (!File.Exists(BackupStoragePaths.PendingRestorePath))
            {
                return;
            }

            var descriptor = RestoreSecurityPolicy.ReadProtectedDescriptor(BackupStoragePaths.PendingRestorePath);
            // Only a copy inside the Restore folder is ever used, or deleted below.
            stagedPath = RestoreSecurityPolicy.ValidateAndNormalizeStagedPath(descriptor.StagedDatabasePath);
            if (descriptor.Product != "GARVERIA" || descriptor.FormatVersion != "2")
            {
                throw new InvalidDataException("La solicitud de restauración no corresponde a este formato de GARVERIA.");
            }

            if (!RestoreSecurityPolicy.IsFresh(descriptor.CreatedUtc, MaximumRequestAge))
            {
                throw new InvalidDataException("La solicitud de restauración expiró. Vuelve a restaurar el respaldo.");
            }

            if (!RestoreSecurityPolicy.HashEquals(descriptor.StagedDatabaseSha256, RestoreSecurityPolicy.ComputeSha256(stagedPath)))
            {
                throw new InvalidDataException("La base preparada fue modificada después de validarse.");
            }

            var databasePath = ResolveSqliteDatabasePath();
            SqliteConnection.ClearAllPools();
            var restoringPath = databasePath + ".restoring";
            File.Copy(stagedPath, restoringPath, overwrite: true);
            File.Delete(databasePath + "-wal");
            File.Delete(databasePath + "-shm");
            File.Move(restoringPath, databasePath, overwrite: true);

            Record(true, $"Se restauró el respaldo {descriptor.SourceBackupFileName} correctamente.");
        }
        catch (Exception ex)
        {
            Record(false, "No se pudo aplicar la restauración pendiente. La base de datos actual no fue modificada.\n\n" + ex.Message);
        }
        finally
        {
            // The request is consumed either way, so a failing restore is not retried on every start.
            TryDelete(BackupStoragePaths.PendingRestorePath);
            if (!string.IsNullOrWhiteSpace(stagedPath))
            {
                TryDelete(stagedPath);
            }
        }
    }

    /// <summary>Returns this start's restore message once, then null.</summary>
    public static string? ConsumeLastMessage()
    {
        var message = _lastMessage;
        _lastMessage = null;
        return message;
    }

    /// <summary>
    /// The same database App opens: appsettings' DefaultConnection, or the default file under
    /// %LOCALAPPDATA%. Only a SQLite file can be restored.
    /// </summary>
    private static string ResolveSqliteDatabasePath()
    {
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var connectionString = File.Exists(settingsPath)
            ? JsonNode.Parse(File.ReadAllText(settingsPath))?["ConnectionStrings"]?["DefaultConnection"]?.GetValue<string>()
            : null;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            connectionString = "Data Source=" + Path.Combine("%LOCALAPPDATA%", "RENTATRO", "GARVERIA", "garveria.db");
        }

        var localAppData = Environment.GetEnvironmentVariable("GARVERIA_LOCALAPPDATA");
        localAppData = string.IsNullOrWhiteSpace(localAppData)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Path.GetFullPath(localAppData);
        connectionString = connectionString.Replace("%LOCALAPPDATA%", localAppData, StringComparison.OrdinalIgnoreCase);
        if (!connectionString.TrimStart().StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)
            || !connectionString.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("La restauración integrada requiere la base local SQLite de GARVERIA.");
        }

        var dataSource = new SqliteConnectionStringBuilder(connectionString).DataSource;
        return Path.GetFullPath(dataSource, AppContext.BaseDirectory);
    }

    private static void Record(bool success, string message)
    {
        _lastMessage = message;
        try
        {
            Directory.CreateDirectory(BackupStoragePaths.RestoreStagingDirectory);
            File.WriteAllText(
                BackupStoragePaths.RestoreResultPath,
                JsonSerializer.Serialize(new RestoreResultState { Success = success, Message = message, CompletedUtc = DateTime.UtcNow }));
        }
        catch
        {
            // The message is still shown once; only the copy for Configuración is lost.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // A leftover file is harmless: the descriptor is re-validated and a stray copy is never read.
        }
    }
}
