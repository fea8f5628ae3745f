/*
 * Packages the local SQLite database into a .ucbackup zip that holds a JSON manifest, the database
 * copy and a readme, and prepares restores from such packages. A backup takes an online SQLite
 * snapshot into a temporary folder, checks its integrity and hashes it. It then writes the package
 * under a temporary name beside the destination and moves it into place. A restore validates the
 * manifest, extracts and rehashes the database and rechecks its integrity. It then saves the
 * current database as a recovery copy, stages the extracted file and writes a pending-restore
 * descriptor, so the result asks for a restart. Most failures in the create and restore operations
 * come back as result objects with a message, while EnsureAutomaticBackupAsync turns a failed
 * result into an exception.
 */
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Services.DTOs;
using GarveRia.Services.Infrastructure;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed class PersonalBackupService : IPersonalBackupService
{
    /// <summary>
    /// Written into every manifest and compared ordinally on restore, so a package whose Product
    /// differs in any character is rejected.
    /// </summary>
    private const string ProductName = "GARVERIA";
    /// <summary>
    /// Restore accepts only a manifest whose FormatVersion equals this value exactly.
    /// </summary>
    private const string PackageFormatVersion = "1";
    /// <summary>
    /// EnsureAutomaticBackupAsync skips creating a backup while the newest automatic file is
    /// younger than this.
    /// </summary>
    private static readonly TimeSpan AutomaticBackupInterval = TimeSpan.FromDays(7);
    /// <summary>
    /// After each automatic backup, only this many of the newest automatic packages are kept.
    /// </summary>
    private const int AutomaticRetentionCount = 5;
    /// <summary>
    /// 2 GiB, or 2,147,483,648 bytes; a database entry whose declared length is larger than this,
    /// or zero, is refused before extraction.
    /// </summary>
    private const long MaximumRestoreDatabaseBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>
    /// Shared by manifest writing, manifest reading and restore-result reading; property names are
    /// matched case-insensitively on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly AppDbContext _context;

    /// <summary>
    /// Creating the service already makes sure the backup folders exist, so later enumerations of
    /// them do not fail on a missing directory.
    /// </summary>
    public PersonalBackupService(AppDbContext context)
    {
        _context = context;
        BackupStoragePaths.EnsureDirectories();
    }

    /// <summary>
    /// Builds the status from the files on disk and the current provider, and does no asynchronous
    /// work of its own.
    /// </summary>
    public async Task<PersonalBackupStatusDto> GetStatusAsync()
    {
        await Task.CompletedTask;
        BackupStoragePaths.EnsureDirectories();

        var directory = new DirectoryInfo(BackupStoragePaths.BackupDirectory);
        // Searches subfolders too, so BackupCount and LastBackupUtc cover every .ucbackup file
        // anywhere under the backup directory, newest write first.
        var backups = directory.EnumerateFiles("*.ucbackup", SearchOption.AllDirectories)
            .OrderByDescending(x => x.LastWriteTimeUtc)
            .ToArray();

        var providerName = _context.Database.ProviderName ?? "Desconocido";
        var isSqlite = _context.Database.IsSqlite();
        // A file path is resolved only for SQLite, and BackupAvailable below follows the same
        // check.
        var databasePath = isSqlite ? ResolveDatabasePath() : "Conexión avanzada SQL Server";

        return new PersonalBackupStatusDto
        {
            BackupDirectory = BackupStoragePaths.BackupDirectory,
            LastBackupUtc = backups.FirstOrDefault()?.LastWriteTimeUtc,
            BackupCount = backups.Length,
            BackupAvailable = isSqlite,
            ProviderName = providerName,
            DatabaseLocation = databasePath,
            LastRestoreMessage = ReadLastRestoreMessage()
        };
    }

    public async Task<PersonalBackupOperationDto> CreateBackupAsync(string destinationPath, bool automatic = false)
    {
        if (!_context.Database.IsSqlite())
        {
            return new PersonalBackupOperationDto
            {
                Success = false,
                Message = "El respaldo integrado está diseñado para la base local SQLite de GARVERIA. La conexión actual no es SQLite."
            };
        }

        if (string.IsNullOrWhiteSpace(destinationPath))
        {
            return new PersonalBackupOperationDto
            {
                Success = false,
                Message = "Selecciona una ubicación válida para el respaldo."
            };
        }

        BackupStoragePaths.EnsureDirectories();

        // A relative path is made absolute first, and then the extension is added when it is
        // missing, so "notes" becomes "<full path>/notes.ucbackup".
        destinationPath = EnsureBackupExtension(Path.GetFullPath(destinationPath));
        var destinationDirectory = Path.GetDirectoryName(destinationPath);

        if (string.IsNullOrWhiteSpace(destinationDirectory))
        {
            throw new InvalidOperationException("No se pudo determinar la carpeta del respaldo.");
        }

        Directory.CreateDirectory(destinationDirectory);

        // Every call gets its own GUID-named scratch folder, so concurrent backups never share
        // snapshot files; the finally block removes it.
        var workingDirectory = Path.Combine(
            Path.GetTempPath(),
            ProductName,
            "Backup",
            Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(workingDirectory);

        var snapshotPath = Path.Combine(workingDirectory, "garveria.db");
        // The package is built in the destination folder under a hidden, unique name, so the
        // destination file is only replaced after the whole zip has been written and closed.
        var temporaryPackagePath = Path.Combine(
            destinationDirectory,
            $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.tmp");

        try
        {
            var sourceConnectionString = _context.Database.GetDbConnection().ConnectionString;
            await CreateSqliteSnapshotAsync(sourceConnectionString, snapshotPath);
            // The snapshot is checked before it is hashed, so the stored hash always describes a
            // database that passed the check.
            await EnsureDatabaseIntegrityAsync(snapshotPath);

            // An uppercase 64-character hex SHA-256 of the raw snapshot file, which the restore
            // path compares against the extracted copy.
            var databaseHash = await ComputeSha256Async(snapshotPath);
            var manifest = new BackupPackageManifest
            {
                Product = ProductName,
                FormatVersion = PackageFormatVersion,
                ApplicationVersion = GetApplicationVersion(),
                CreatedUtc = DateTime.UtcNow,
                Provider = "SQLite",
                DatabaseEntry = "database/garveria.db",
                DatabaseSha256 = databaseHash,
                Automatic = automatic
            };

            await CreatePackageAsync(temporaryPackagePath, snapshotPath, manifest);
            // The overwrite flag lets an existing backup at the same path be replaced.
            File.Move(temporaryPackagePath, destinationPath, true);

            // Only automatic runs prune older files, so manual and recovery backups are never
            // deleted by this step.
            if (automatic)
            {
                ApplyAutomaticRetention();
            }

            return new PersonalBackupOperationDto
            {
                Success = true,
                FilePath = destinationPath,
                Message = automatic
                    ? "Respaldo automático creado correctamente."
                    : "Tu información universitaria fue respaldada correctamente."
            };
        }
        catch (Exception ex)
        {
            return new PersonalBackupOperationDto
            {
                Success = false,
                Message = $"No se pudo crear el respaldo: {ex.Message}"
            };
        }
        finally
        {
            // After a successful move the temporary file no longer exists and this does nothing;
            // after a failure it removes the partial package.
            TryDeleteFile(temporaryPackagePath);
            TryDeleteDirectory(workingDirectory);
        }
    }

    /// <summary>
    /// The steps must stay in this order: validate the package, verify the hash and integrity, save
    /// a recovery copy, stage the file, then write the descriptor. If the recovery copy cannot be
    /// made, no descriptor is written and the current data is left alone.
    /// </summary>
    public async Task<PersonalRestoreOperationDto> ValidateAndStageRestoreAsync(string backupPath)
    {
        if (!_context.Database.IsSqlite())
        {
            return new PersonalRestoreOperationDto
            {
                Success = false,
                Message = "La restauración integrada requiere la base local SQLite de GARVERIA."
            };
        }

        if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
        {
            return new PersonalRestoreOperationDto
            {
                Success = false,
                Message = "El archivo de respaldo seleccionado no existe."
            };
        }

        BackupStoragePaths.EnsureDirectories();

        var workingDirectory = Path.Combine(
            Path.GetTempPath(),
            ProductName,
            "Restore",
            Guid.NewGuid().ToString("N"));

        Directory.CreateDirectory(workingDirectory);

        var extractedDatabasePath = Path.Combine(workingDirectory, "garveria.db");

        try
        {
            BackupPackageManifest manifest;

            // The zip is closed before hashing, so the extracted file is fully flushed when it is
            // read back.
            await using (var packageStream = File.OpenRead(backupPath))
            using (var archive = new ZipArchive(packageStream, ZipArchiveMode.Read, false))
            {
                var manifestEntry = archive.GetEntry("manifest.json")
                    ?? throw new InvalidDataException("El respaldo no contiene su manifiesto de seguridad.");

                var databaseEntry = archive.GetEntry("database/garveria.db")
                    ?? throw new InvalidDataException("El respaldo no contiene la base de datos.");

                // Length is the uncompressed size recorded in the zip entry, checked before any
                // bytes are copied.
                if (databaseEntry.Length <= 0 || databaseEntry.Length > MaximumRestoreDatabaseBytes)
                {
                    throw new InvalidDataException("El tamaño de la base incluida en el respaldo no es válido.");
                }

                await using (var manifestStream = manifestEntry.Open())
                {
                    manifest = await JsonSerializer.DeserializeAsync<BackupPackageManifest>(
                        manifestStream,
                        JsonOptions)
                        ?? throw new InvalidDataException("El manifiesto del respaldo no es válido.");
                }

                // Product, format version, provider and hash length are checked before the
                // database entry is extracted.
                ValidateManifest(manifest);

                // CreateNew fails if the file already exists, which cannot happen in the fresh
                // GUID folder unless something else wrote there.
                await using (var databaseStream = databaseEntry.Open())
                await using (var destination = new FileStream(
                    extractedDatabasePath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None))
                {
                    await databaseStream.CopyToAsync(destination);
                }
            }

            var extractedHash = await ComputeSha256Async(extractedDatabasePath);

            // Both hex strings decode to 32 bytes. A manifest hash that is 64 characters but not
            // valid hex throws in FromHexString, which the catch turns into a failed result.
            if (!CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(extractedHash),
                Convert.FromHexString(manifest.DatabaseSha256)))
            {
                throw new InvalidDataException("La integridad del respaldo no coincide. El archivo pudo ser alterado o quedar incompleto.");
            }

            // A file whose hash matches could still be a damaged database if it was packaged that
            // way, so SQLite's own check runs again.
            await EnsureDatabaseIntegrityAsync(extractedDatabasePath);

            var recoveryPath = Path.Combine(
                BackupStoragePaths.RecoveryDirectory,
                $"antes-de-restaurar-{DateTime.Now:yyyyMMdd-HHmmss}.ucbackup");

            // Backs up the database currently in use into the recovery folder before anything is
            // staged, with a second-resolution local timestamp in the name.
            var recovery = await CreateBackupAsync(recoveryPath, automatic: false);

            if (!recovery.Success)
            {
                throw new InvalidOperationException(
                    $"No se pudo crear la copia de recuperación previa: {recovery.Message}");
            }

            // Runs after the new recovery copy exists, so it is counted among the three that are
            // kept.
            ApplyRecoveryRetention();

            var stagedFileName = $"pending-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}.db";
            var stagedPath = Path.Combine(BackupStoragePaths.RestoreStagingDirectory, stagedFileName);
            // Overwrite is off; the timestamp plus GUID in the name keeps each staged file
            // distinct.
            File.Copy(extractedDatabasePath, stagedPath, false);

            var stagedHash = await ComputeSha256Async(stagedPath);

            var pendingDescriptor = new PendingRestoreDescriptor
            {
                Product = ProductName,
                FormatVersion = "2",
                StagedDatabasePath = stagedPath,
                StagedDatabaseSha256 = stagedHash,
                SourceBackupFileName = Path.GetFileName(backupPath),
                CreatedUtc = DateTime.UtcNow
            };

            // Removes any descriptor at the legacy path first, so only the protected descriptor
            // written next describes a pending restore. This descriptor carries its own format
            // value, which is separate from the package format.
            TryDeleteFile(BackupStoragePaths.LegacyPendingRestorePath);
            await RestoreSecurityPolicy.WriteProtectedDescriptorAsync(
                BackupStoragePaths.PendingRestorePath,
                pendingDescriptor);

            return new PersonalRestoreOperationDto
            {
                Success = true,
                RestartRequired = true,
                Message = "El respaldo fue validado correctamente. GARVERIA debe cerrarse para aplicar la restauración de forma segura."
            };
        }
        catch (Exception ex)
        {
            return new PersonalRestoreOperationDto
            {
                Success = false,
                Message = $"No se pudo preparar la restauración: {ex.Message}"
            };
        }
        finally
        {
            TryDeleteDirectory(workingDirectory);
        }
    }

    /// <summary>
    /// Returns without action for non-SQLite providers or when the newest top-level automatic file
    /// is recent. Otherwise it creates one, and a failed result is raised as an exception for the
    /// caller.
    /// </summary>
    public async Task EnsureAutomaticBackupAsync()
    {
        if (!_context.Database.IsSqlite())
        {
            return;
        }

        BackupStoragePaths.EnsureDirectories();

        var latest = new DirectoryInfo(BackupStoragePaths.AutomaticBackupDirectory)
            .EnumerateFiles("*.ucbackup", SearchOption.TopDirectoryOnly)
            .OrderByDescending(x => x.LastWriteTimeUtc)
            .FirstOrDefault();

        // Example: a newest file written 3 days ago is within the 7-day interval, so the method
        // returns; at 8 days it creates a new backup. With no files at all, a backup is created.
        if (latest != null && DateTime.UtcNow - latest.LastWriteTimeUtc < AutomaticBackupInterval)
        {
            return;
        }

        var backupPath = Path.Combine(
            BackupStoragePaths.AutomaticBackupDirectory,
            $"GARVERIA-Automatico-{DateTime.Now:yyyyMMdd-HHmmss}.ucbackup");

        var result = await CreateBackupAsync(backupPath, automatic: true);

        if (!result.Success)
        {
            throw new InvalidOperationException(result.Message);
        }
    }

    /// <summary>
    /// Uses SQLite's online backup between two unpooled connections, so the copy is consistent even
    /// while the application's own connection stays open.
    /// </summary>
    private static async Task CreateSqliteSnapshotAsync(string sourceConnectionString, string snapshotPath)
    {
        var sourceBuilder = new SqliteConnectionStringBuilder(sourceConnectionString);

        if (string.IsNullOrWhiteSpace(sourceBuilder.DataSource))
        {
            throw new InvalidOperationException("La conexión SQLite no contiene la ubicación de la base de datos.");
        }

        // With pooling off, disposing these connections closes the underlying file handles instead
        // of returning them to a pool.
        sourceBuilder.Pooling = false;

        var destinationBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = snapshotPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };

        await using (var source = new SqliteConnection(sourceBuilder.ToString()))
        await using (var destination = new SqliteConnection(destinationBuilder.ToString()))
        {
            await source.OpenAsync();

            await using (var checkpoint = source.CreateCommand())
            {
                // A full checkpoint moves committed write-ahead-log pages into the main database
                // file before the copy.
                checkpoint.CommandText = "PRAGMA wal_checkpoint(FULL);";
                await checkpoint.ExecuteNonQueryAsync();
            }

            await destination.OpenAsync();

            // SqliteConnection.BackupDatabase implementa la copia consistente de SQLite.
            source.BackupDatabase(destination);
        }

        // Drops any pooled SQLite connections, so no handle keeps the source or snapshot file open
        // after this method.
        SqliteConnection.ClearAllPools();
    }

    private static async Task EnsureDatabaseIntegrityAsync(string databasePath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };

        object? result;

        await using (var connection = new SqliteConnection(builder.ToString()))
        {
            await connection.OpenAsync();

            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check;";

            result = await command.ExecuteScalarAsync();
        }

        SqliteConnection.ClearAllPools();

        // integrity_check returns a single "ok" row for a sound database and error rows otherwise;
        // ExecuteScalar reads only the first, and a null result also fails.
        if (!string.Equals(Convert.ToString(result), "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("La base de datos incluida no superó la comprobación de integridad.");
        }
    }

    /// <summary>
    /// CreateNew makes this fail if the path exists, which the unique temporary name avoids.
    /// Disposal at the end of the method writes the zip's central directory.
    /// </summary>
    private static async Task CreatePackageAsync(
        string packagePath,
        string databasePath,
        BackupPackageManifest manifest)
    {
        await using var packageStream = new FileStream(packagePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        // leaveOpen keeps the file stream for its own disposal, which comes after the archive's
        // because disposal runs in reverse order of declaration.
        using var archive = new ZipArchive(packageStream, ZipArchiveMode.Create, leaveOpen: true);

        var manifestEntry = archive.CreateEntry("manifest.json", CompressionLevel.Optimal);
        await using (var manifestStream = manifestEntry.Open())
        {
            await JsonSerializer.SerializeAsync(manifestStream, manifest, JsonOptions);
        }

        // The entry name comes from the manifest, so the path the restore looks up and the path
        // written here stay the same.
        var databaseEntry = archive.CreateEntry(manifest.DatabaseEntry, CompressionLevel.Optimal);
        await using (var databaseEntryStream = databaseEntry.Open())
        await using (var databaseStream = File.OpenRead(databasePath))
        {
            await databaseStream.CopyToAsync(databaseEntryStream);
        }

        // A plain-text note written with UTF-8 and no byte order mark; restore never reads it.
        var readme = archive.CreateEntry("LEEME.txt", CompressionLevel.Optimal);
        await using var readmeStream = readme.Open();
        await using var writer = new StreamWriter(readmeStream, new UTF8Encoding(false));

        await writer.WriteAsync(
            "GARVERIA - Respaldo personal\r\n" +
            "Este archivo contiene una copia verificada de tu información universitaria.\r\n" +
            "Restáuralo únicamente desde Ajustes > Protección de tus datos.\r\n" +
            "No edites el contenido interno del paquete.\r\n");
    }

    /// <summary>
    /// A relative Data Source is resolved against the application base directory, not the current
    /// working directory. An empty source gives an empty string.
    /// </summary>
    private string ResolveDatabasePath()
    {
        var connectionString = _context.Database.GetDbConnection().ConnectionString;
        var builder = new SqliteConnectionStringBuilder(connectionString);

        if (string.IsNullOrWhiteSpace(builder.DataSource))
        {
            return string.Empty;
        }

        return Path.IsPathRooted(builder.DataSource)
            ? Path.GetFullPath(builder.DataSource)
            : Path.GetFullPath(builder.DataSource, AppContext.BaseDirectory);
    }

    /// <summary>
    /// Throws InvalidDataException on the first failed rule. Provider is compared
    /// case-insensitively; Product and FormatVersion must match exactly.
    /// </summary>
    private static void ValidateManifest(BackupPackageManifest manifest)
    {
        if (!string.Equals(manifest.Product, ProductName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("El archivo no pertenece a GARVERIA.");
        }

        if (!string.Equals(manifest.FormatVersion, PackageFormatVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException("La versión del formato de respaldo no es compatible.");
        }

        if (!string.Equals(manifest.Provider, "SQLite", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("El proveedor de datos del respaldo no es compatible.");
        }

        // 64 hex characters is the length of a SHA-256 hash; whether they are valid hex is only
        // found out when they are decoded.
        if (string.IsNullOrWhiteSpace(manifest.DatabaseSha256) || manifest.DatabaseSha256.Length != 64)
        {
            throw new InvalidDataException("El respaldo no contiene una firma de integridad válida.");
        }
    }

    /// <summary>
    /// The extension check ignores case, so "a.UCBACKUP" is kept as is.
    /// </summary>
    private static string EnsureBackupExtension(string path)
    {
        return path.EndsWith(".ucbackup", StringComparison.OrdinalIgnoreCase)
            ? path
            : path + ".ucbackup";
    }

    /// <summary>
    /// Uses the entry assembly's major.minor.build version and falls back to a fixed string when it
    /// is unavailable.
    /// </summary>
    private static string GetApplicationVersion()
    {
        return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.16.0";
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns uppercase hex, the same form that is
    /// stored in the manifest and the restore descriptor.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Keeps the three newest recovery copies by write time and deletes the rest. For example, with
    /// five copies the two oldest are removed.
    /// </summary>
    private static void ApplyRecoveryRetention()
    {
        var old = new DirectoryInfo(BackupStoragePaths.RecoveryDirectory)
            .EnumerateFiles("antes-de-restaurar-*.ucbackup", SearchOption.TopDirectoryOnly)
            .OrderByDescending(x => x.LastWriteTimeUtc)
            .ToArray()
            .Skip(3);

        foreach (var file in old)
        {
            TryDeleteFile(file.FullName);
        }
    }

    /// <summary>
    /// Sorts newest first and skips five. With seven automatic packages the two oldest are deleted,
    /// and with five or fewer nothing is deleted.
    /// </summary>
    private static void ApplyAutomaticRetention()
    {
        var old = new DirectoryInfo(BackupStoragePaths.AutomaticBackupDirectory)
            .EnumerateFiles("*.ucbackup", SearchOption.TopDirectoryOnly)
            .OrderByDescending(x => x.LastWriteTimeUtc)
            .ToArray()
            .Skip(AutomaticRetentionCount);

        foreach (var file in old)
        {
            TryDeleteFile(file.FullName);
        }
    }

    /// <summary>
    /// Returns an empty string when the result file is missing, unreadable, not valid JSON or has
    /// no message, because any exception is caught.
    /// </summary>
    private static string ReadLastRestoreMessage()
    {
        try
        {
            if (!File.Exists(BackupStoragePaths.RestoreResultPath))
            {
                return string.Empty;
            }

            return JsonSerializer.Deserialize<RestoreResultState>(
                File.ReadAllText(BackupStoragePaths.RestoreResultPath),
                JsonOptions)?.Message ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Swallows every error, so cleanup in finally blocks never hides the real result of an
    /// operation.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Limpieza no bloqueante.
        }
    }

    /// <summary>
    /// Deletes recursively, which removes the snapshot or extracted database inside a working
    /// folder.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
            // Limpieza no bloqueante.
        }
    }

    /// <summary>
    /// Serialized as manifest.json inside every package and read back and checked by
    /// ValidateManifest during restore.
    /// </summary>
    private sealed class BackupPackageManifest
    {
        public string Product { get; set; } = ProductName;
        public string FormatVersion { get; set; } = PackageFormatVersion;
        public string ApplicationVersion { get; set; } = string.Empty;
        public DateTime CreatedUtc { get; set; }
        public string Provider { get; set; } = "SQLite";
        public string DatabaseEntry { get; set; } = "database/garveria.db";
        public string DatabaseSha256 { get; set; } = string.Empty;
        public bool Automatic { get; set; }
    }
}
