/*
 * Logs one applied migration by id, with a description, the UTC time it was applied and the
 * application version string.
 */
namespace GarveRia.Data.Entities;

/// <summary>
/// One applied schema migration.
/// </summary>
public class SchemaMigrationHistory
{
    public int SchemaMigrationHistoryId { get; set; }
    public string MigrationId { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime AppliedUtc { get; set; }
    public string ApplicationVersion { get; set; } = string.Empty;
}
