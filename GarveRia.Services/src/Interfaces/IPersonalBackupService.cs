/*
 * Reports backup status and creates a backup at a destination path, with a flag that marks it as
 * automatic. It validates and stages a restore from a backup path, and it offers
 * EnsureAutomaticBackupAsync.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IPersonalBackupService
{
    Task<PersonalBackupStatusDto> GetStatusAsync();

    Task<PersonalBackupOperationDto> CreateBackupAsync(string destinationPath, bool automatic = false);

    Task<PersonalRestoreOperationDto> ValidateAndStageRestoreAsync(string backupPath);

    Task EnsureAutomaticBackupAsync();
}
