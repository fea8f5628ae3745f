/*
 * Shapes and file-system locations for local database backup and restore. A status record reports
 * on backups. A descriptor stores a staged database path and its SHA-256 text. A result record
 * stores the outcome message. Every path hangs off one root directory, which is recomputed on each
 * access from the local application data folder or an environment override. EnsureDirectories
 * creates that tree before files are written.
 */
namespace GarveRia.Services.DTOs;

public sealed class PersonalBackupStatusDto
{
    public DateTime? LastBackupUtc { get; set; }
    public int BackupCount { get; set; }
    public bool BackupAvailable { get; set; }
    public string BackupDirectory { get; set; } = string.Empty;
    public string ProviderName { get; set; } = string.Empty;
    public string DatabaseLocation { get; set; } = string.Empty;
    public string LastRestoreMessage { get; set; } = string.Empty;
}

public sealed class PendingRestoreDescriptor
{
    /// <summary>
    /// Defaults identify the product and format version written with each descriptor.
    /// </summary>
    public string Product { get; set; } = "GARVERIA";
    public string FormatVersion { get; set; } = "2";
    public DateTime CreatedUtc { get; set; }
    public string StagedDatabasePath { get; set; } = string.Empty;
    /// <summary>
    /// SHA-256 of the staged database file kept as text, stored next to its path.
    /// </summary>
    public string StagedDatabaseSha256 { get; set; } = string.Empty;
    public string SourceBackupFileName { get; set; } = string.Empty;
}

public sealed class RestoreResultState
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime CompletedUtc { get; set; }
}

public static class BackupStoragePaths
{
    /// <summary>
    /// Expression-bodied, so the environment variable is re-read on every access. Changing it while
    /// the process runs moves all derived paths.
    /// </summary>
    public static string RootDirectory =>
        Path.Combine(ResolveLocalApplicationData(), "RENTATRO", "GARVERIA");

    public static string BackupDirectory =>
        Path.Combine(RootDirectory, "Backups");

    public static string AutomaticBackupDirectory =>
        Path.Combine(BackupDirectory, "Automaticos");

    public static string RecoveryDirectory =>
        Path.Combine(BackupDirectory, "Recuperacion");

    public static string RestoreStagingDirectory =>
        Path.Combine(RootDirectory, "Restore");

    /// <summary>
    /// Both pending-restore file names share the staging directory and differ only in extension.
    /// </summary>
    public static string PendingRestorePath =>
        Path.Combine(RestoreStagingDirectory, "pending-restore.bin");

    public static string LegacyPendingRestorePath =>
        Path.Combine(RestoreStagingDirectory, "pending-restore.json");

    public static string RestoreResultPath =>
        Path.Combine(RestoreStagingDirectory, "restore-result.json");

    /// <summary>
    /// Directory.CreateDirectory does nothing for an existing folder and creates missing parents.
    /// Calling this more than once is harmless, and the restore staging folder is created as well
    /// as the backup subfolders.
    /// </summary>
    public static void EnsureDirectories()
    {
        Directory.CreateDirectory(RootDirectory);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(AutomaticBackupDirectory);
        Directory.CreateDirectory(RecoveryDirectory);
        Directory.CreateDirectory(RestoreStagingDirectory);
    }

    /// <summary>
    /// A non-blank GARVERIA_LOCALAPPDATA value replaces the user's local application data
    /// folder; relative values are resolved against the current directory.
    /// </summary>
    private static string ResolveLocalApplicationData()
    {
        var overridePath = Environment.GetEnvironmentVariable("GARVERIA_LOCALAPPDATA");
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return Path.GetFullPath(overridePath);
        }

        // If the platform reports no such folder, GetFolderPath returns an empty string and the
        // root becomes a relative path.
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
