using System.Text.Json;
using GarveRia.Services.DTOs;
using GarveRia.Services.Infrastructure;
using GarveRia.WPF.Infrastructure;
using Xunit;

namespace GarveRia.Tests;

public class WpfBootstrapperTests
{
    [Fact]
    public async Task PendingRestore_ThatCannotBeUnprotected_LeavesDatabaseAndIsRecordedOnce()
    {
        using var db = await TestDb.CreateAsync();
        // The database App would open: the %LOCALAPPDATA% default under the test root.
        var target = Path.Combine(BackupStoragePaths.RootDirectory, "garveria.db");
        BackupStoragePaths.EnsureDirectories();
        File.Copy(db.DbPath, target);
        var before = RestoreSecurityPolicy.ComputeSha256(target);
        // Off Windows DPAPI is unavailable; on Windows these bytes don't unprotect either.
        File.WriteAllBytes(BackupStoragePaths.PendingRestorePath, [1, 2, 3]);
        File.WriteAllText(BackupStoragePaths.LegacyPendingRestorePath, "{}");

        BackupRestoreBootstrapper.ApplyPendingRestoreIfPresent();

        Assert.Equal(before, RestoreSecurityPolicy.ComputeSha256(target));
        Assert.False(File.Exists(BackupStoragePaths.PendingRestorePath));
        Assert.False(File.Exists(BackupStoragePaths.LegacyPendingRestorePath));
        var message = BackupRestoreBootstrapper.ConsumeLastMessage();
        Assert.Contains("no fue modificada", message);
        Assert.Null(BackupRestoreBootstrapper.ConsumeLastMessage());
        var result = JsonSerializer.Deserialize<RestoreResultState>(File.ReadAllText(BackupStoragePaths.RestoreResultPath))!;
        Assert.False(result.Success);
        Assert.Equal(message, result.Message);

        // With nothing staged, a later start does nothing and has nothing to say.
        BackupRestoreBootstrapper.ApplyPendingRestoreIfPresent();
        Assert.Null(BackupRestoreBootstrapper.ConsumeLastMessage());
    }
}
