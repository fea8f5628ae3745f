/*
 * Brings a SQLite or SQL Server database up to the tables, columns and data shape the application
 * expects, and records which numbered migration steps have been applied. InitializeAsync first
 * lets EF create a missing database and reads the applied step IDs directly from the connection.
 * When any step is pending it takes a SQLite file copy, checks it and hashes it before changing
 * anything. It then creates the history table, seeds minimal reference rows and runs each step
 * through RunMigrationAsync, which wraps the step's schema statements, its data repairs and its
 * history row in one transaction. Schema methods branch on the provider name and emit guarded DDL,
 * while repair methods load whole tables through the shared context, correct values in memory and
 * save once; a failing step rethrows, so the steps after it are not attempted.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GarveRia.Data.Entities;

namespace GarveRia.Data.Context;

/// <summary>
/// Holds no state besides the context, and every step awaits the one before it, so InitializeAsync
/// does all of its work strictly in sequence on that single context and its connection.
/// </summary>
public class DatabaseInitializer
{
    /// <summary>
    /// Position in this array is binding: InitializeAsync pairs each step body with a fixed index,
    /// so inserting or reordering entries changes which body runs under which ID. The Id is the key
    /// written to SchemaMigrationHistories and checked before a step runs. A step whose Id already
    /// has a row is skipped, so renaming an Id makes that step run again on databases that already
    /// applied it. The Description is only copied into the history row.
    /// </summary>
    private static readonly (string Id, string Description)[] RequiredMigrations =
    [
        ("0001-financial-schema", "Estructura financiera y consistencia de facturas"),
        ("0002-credit-schema", "Créditos, cuotas y aplicaciones de pagos"),
        ("0003-benefits-schema", "Becas, descuentos y aplicaciones"),
        ("0004-academic-history-schema", "Historial académico e índice acumulado"),
        ("0005-collections-schema", "Estado de cuenta, cobranzas y acuerdos"),
        ("0006-personal-profile-owner", "Perfil personal unipersonal explícito")
    ];

    /// <summary>
    /// The one context that every method reads, tracks changes in and saves through.
    /// RunMigrationAsync opens its transaction on this context, so raw DDL, repair saves and the
    /// history row of a step all share one connection and commit together.
    /// </summary>
    private readonly AppDbContext _context;

    public DatabaseInitializer(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Steps run in the order written. An exception from the backup, the infrastructure DDL,
    /// seeding or any migration step reaches the caller. A failed step's transaction is rolled
    /// back, so the next run resumes at the first step that has no history row.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Creates the model's tables only when the database is missing or has no tables; an
        // existing schema is left as it is. For that reason the Ensure methods below add the newer
        // tables and columns themselves.
        await _context.Database.EnsureCreatedAsync();
        // Read before EnsureMigrationInfrastructureAsync because the history table may not exist
        // yet. ReadAppliedMigrationIdsAsync returns an empty set in that case, and every step then
        // counts as pending.
        var appliedBeforeInfrastructure = await ReadAppliedMigrationIdsAsync();
        // Compares against the full list, so a database missing even one ID triggers the backup. A
        // database with an empty history table also counts as fully pending. Only a database with
        // every ID recorded skips the copy.
        var hasPendingMigrations = RequiredMigrations.Any(x => !appliedBeforeInfrastructure.Contains(x.Id));
        if (hasPendingMigrations)
        {
            // Runs before any DDL or data repair, so the copy reflects the database as it was. If
            // the copy fails its integrity check or cannot be hashed, the exception ends
            // initialization before any migration runs.
            await CreatePreMigrationBackupIfNeededAsync();
        }
        // Creates the history table that RunMigrationAsync queries and inserts into, plus the
        // PerfilPersonalEstudianteId column and its index. Both must exist before seeding and
        // before the first step. These statements run outside any step transaction.
        await EnsureMigrationInfrastructureAsync();
        // Seeding comes after the configuration column is added and before the steps. As a result,
        // the seeded career and subjects are already present when step 5 recomputes career credit
        // totals.
        await SeedBaseDataAsync();

        // The collection schema is created inside step 1 as well, because the invoice repair needs
        // the due-date column. Step 5 calls the same method again, and that second call only
        // re-runs checks, since every statement creates only what is missing. Existing invoices
        // keep the year-2000 default due date until step 5 repairs it.
        await RunMigrationAsync(RequiredMigrations[0], async () =>
        {
            await EnsureFinancialSchemaAsync();
            // The invoice repair loads full invoice rows, so the due-date column must exist first.
            await EnsureCollectionSchemaAsync();
            await RepairFinancialStructureAsync();
        });

        // Step 2 builds the credit, installment and payment-application tables. It then
        // recalculates installment states and credit balances from the stored amounts.
        await RunMigrationAsync(RequiredMigrations[1], async () =>
        {
            await EnsureCreditSchemaAsync();
            await RepairCreditStructureAsync();
        });

        // Step 3 adds the extra benefit columns with default values and creates the assignment and
        // application tables. The repair that follows replaces those defaults and normalizes
        // codes, so the schema must come first within the step.
        await RunMigrationAsync(RequiredMigrations[2], async () =>
        {
            await EnsureBenefitsSchemaAsync();
            await RepairBenefitsStructureAsync();
        });

        // Step 4 adds the grading columns to HistorialMaterias before RepairAcademicHistoryAsync
        // writes Intento, CalificacionLiteral, PuntosCalidad and FechaCalificacion through EF.
        // Those writes need the columns to exist.
        await RunMigrationAsync(RequiredMigrations[3], async () =>
        {
            await EnsureAcademicHistorySchemaAsync();
            await RepairAcademicHistoryAsync();
        });

        // Step 5 runs three things in one transaction: the collection repair for due dates,
        // contact records and payment agreements, then the career-credit cleanup and the
        // active-period cleanup.
        await RunMigrationAsync(RequiredMigrations[4], async () =>
        {
            await EnsureCollectionSchemaAsync();
            await RepairCollectionStructureAsync();
            await RepairAcademicStructureAsync();
        });

        // Step 6 passes the method group directly. Any tracked changes left by
        // PersonalProfileResolver.ResolveIdAsync are flushed by the SaveChangesAsync in
        // RunMigrationAsync, together with the history row.
        await RunMigrationAsync(RequiredMigrations[5], EnsurePersonalProfileOwnerAsync);

    }

    /// <summary>
    /// Each block checks its own table independently, so a database that has some reference data
    /// only gets the missing pieces. Rows that already exist are never updated. The subject check
    /// runs after the first save and depends only on the subject table, so a rerun after a failure
    /// between the two saves adds just the subjects.
    /// </summary>
    private async Task SeedBaseDataAsync()
    {
        if (!await _context.ConfiguracionesSistema.AnyAsync())
        {
            // These values are defaults for a first run only. CostoPorCredito and the semester
            // credit cap are stored once, and later runs never overwrite them because the table is
            // no longer empty.
            _context.ConfiguracionesSistema.Add(new ConfiguracionSistema
            {
                CostoPorCredito = 2500m,
                Idioma = "es",
                Tema = "DarkNeon",
                ColorPrincipal = "#7C3AED",
                Fuente = "Segoe UI",
                CreditosMaximosPorSemestre = 24
            });
        }

        if (!await _context.PeriodosAcademicos.AnyAsync())
        {
            // The period runs from one month before to four months after the day the seed
            // executes, so it is current on that day. Because the dates are relative, installs
            // seeded on different days get different period dates.
            _context.PeriodosAcademicos.Add(new PeriodoAcademico
            {
                Nombre = "Periodo Actual",
                FechaInicio = DateTime.Today.AddMonths(-1),
                FechaFin = DateTime.Today.AddMonths(4),
                Activo = true
            });
        }

        if (!await _context.Carreras.AnyAsync())
        {
            // TotalCreditos starts at 0. RepairAcademicStructureAsync in step 5 recomputes it from
            // the career's active subjects.
            _context.Carreras.Add(new Carrera
            {
                Codigo = "GEN",
                Nombre = "Carrera general",
                TotalCreditos = 0,
                Activa = true
            });
        }

        // Saved before the subject check so that a newly added career has its generated CarreraId,
        // which the query below reads back.
        await _context.SaveChangesAsync();

        if (!await _context.Materias.AnyAsync())
        {
            // Takes the lowest CarreraId. That is the seeded general career only when no career
            // existed before. On a database that already had careers but no subjects, the three
            // sample subjects attach to its oldest career.
            var carreraId = await _context.Carreras
                .OrderBy(x => x.CarreraId)
                .Select(x => x.CarreraId)
                .FirstAsync();
            _context.Materias.AddRange(
                new() { Codigo = "ESP-101", Nombre = "Español I", Creditos = 3, CarreraId = carreraId, SemestreRecomendado = 1 },
                new() { Codigo = "MAT-101", Nombre = "Matemática I", Creditos = 4, CarreraId = carreraId, SemestreRecomendado = 1 },
                new() { Codigo = "INF-101", Nombre = "Introducción a la informática", Creditos = 3, CarreraId = carreraId, SemestreRecomendado = 1 }
            );
            await _context.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Every statement is guarded, so repeated startups change nothing once the objects exist. A
    /// provider whose name contains neither Sqlite nor SqlServer falls through both branches, and
    /// no DDL runs here.
    /// </summary>
    private async Task EnsureMigrationInfrastructureAsync()
    {
        var providerName = _context.Database.ProviderName ?? string.Empty;
        if (providerName.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            await _context.Database.ExecuteSqlRawAsync("""
CREATE TABLE IF NOT EXISTS "SchemaMigrationHistories" (
    "SchemaMigrationHistoryId" INTEGER NOT NULL CONSTRAINT "PK_SchemaMigrationHistories" PRIMARY KEY AUTOINCREMENT,
    "MigrationId" TEXT NOT NULL,
    "Description" TEXT NOT NULL,
    "AppliedUtc" TEXT NOT NULL,
    "ApplicationVersion" TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_SchemaMigrationHistories_MigrationId"
    ON "SchemaMigrationHistories" ("MigrationId");
""");

            if (!await SqliteColumnExistsAsync("ConfiguracionesSistema", "PerfilPersonalEstudianteId"))
            {
                await _context.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE \"ConfiguracionesSistema\" ADD COLUMN \"PerfilPersonalEstudianteId\" INTEGER NULL;");
            }

            // Runs after the column is known to exist, and IF NOT EXISTS lets it repeat harmlessly
            // on every start.
            await _context.Database.ExecuteSqlRawAsync("""
CREATE INDEX IF NOT EXISTS "IX_ConfiguracionesSistema_PerfilPersonalEstudianteId" ON "ConfiguracionesSistema" ("PerfilPersonalEstudianteId");
""");
        }
        else if (providerName.Contains("SqlServer", StringComparison.OrdinalIgnoreCase))
        {
            // The T-SQL tests for a user table with OBJECT_ID and type U, for a missing column
            // with COL_LENGTH returning NULL, and for the index with a sys.indexes lookup, so the
            // whole batch can run on every startup. The unique MigrationId index is created only
            // in the same block as a new table.
            await _context.Database.ExecuteSqlRawAsync("""
IF OBJECT_ID(N'[SchemaMigrationHistories]', N'U') IS NULL
BEGIN
    CREATE TABLE [SchemaMigrationHistories] (
        [SchemaMigrationHistoryId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_SchemaMigrationHistories] PRIMARY KEY,
        [MigrationId] nvarchar(120) NOT NULL,
        [Description] nvarchar(500) NOT NULL,
        [AppliedUtc] datetime2 NOT NULL,
        [ApplicationVersion] nvarchar(30) NOT NULL
    );
    CREATE UNIQUE INDEX [IX_SchemaMigrationHistories_MigrationId]
        ON [SchemaMigrationHistories]([MigrationId]);
END;
IF COL_LENGTH(N'ConfiguracionesSistema', N'PerfilPersonalEstudianteId') IS NULL
    ALTER TABLE [ConfiguracionesSistema] ADD [PerfilPersonalEstudianteId] int NULL;
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_ConfiguracionesSistema_PerfilPersonalEstudianteId' AND object_id = OBJECT_ID(N'[ConfiguracionesSistema]'))
    CREATE INDEX [IX_ConfiguracionesSistema_PerfilPersonalEstudianteId]
        ON [ConfiguracionesSistema]([PerfilPersonalEstudianteId]);
""");
        }
    }

    /// <summary>
    /// Checks the history through EF, which compares MigrationId with the database's own collation.
    /// It then runs the step body and inserts the history row inside one transaction on the
    /// context's connection. Raw SQL from the Ensure methods and the repairs' SaveChangesAsync
    /// calls join that transaction because they go through the same context.
    /// </summary>
    private async Task RunMigrationAsync((string Id, string Description) migration, Func<Task> apply)
    {
        // A recorded step is skipped together with its repairs, so each repair runs at most once
        // per database.
        if (await _context.SchemaMigrationHistories.AnyAsync(x => x.MigrationId == migration.Id))
            return;

        // await using disposes the transaction on every path. The catch block still rolls back
        // explicitly and clears the tracker before rethrowing.
        await using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            await apply();
            // The history row is added only after apply() returns, so a step that throws never
            // records its ID.
            _context.SchemaMigrationHistories.Add(new SchemaMigrationHistory
            {
                MigrationId = migration.Id,
                Description = migration.Description,
                AppliedUtc = DateTime.UtcNow,
                ApplicationVersion = GetApplicationVersion()
            });
            // This save also flushes any tracked changes the step left unsaved. The commit then
            // makes the step's changes and its history row visible together.
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            // Rollback undoes the database side, but tracked entities would still hold the failed
            // step's in-memory edits. Clearing the change tracker keeps a later SaveChangesAsync
            // on this context from writing them. throw keeps the original exception and stack and
            // ends InitializeAsync.
            await transaction.RollbackAsync();
            _context.ChangeTracker.Clear();
            throw;
        }
    }

    /// <summary>
    /// Uses the raw connection instead of the SchemaMigrationHistories set because the table may be
    /// absent, and querying a missing table through EF would throw. The set ignores case, so IDs
    /// that differ only in letter case count as the same ID.
    /// </summary>
    private async Task<HashSet<string>> ReadAppliedMigrationIdsAsync()
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var connection = _context.Database.GetDbConnection();
        // Opens the connection only when it was closed, and the finally block closes it only in
        // that case. A connection EF already holds open is left as the method found it.
        var mustClose = connection.State != System.Data.ConnectionState.Open;
        if (mustClose) await connection.OpenAsync();
        try
        {
            await using (var exists = connection.CreateCommand())
            {
                var providerNameForExists = _context.Database.ProviderName ?? string.Empty;
                // Anything that is not SQLite gets the SQL Server OBJECT_ID probe. Both queries
                // return a single integer that is 0 when the table is missing.
                exists.CommandText = providerNameForExists.Contains("Sqlite", StringComparison.OrdinalIgnoreCase)
                    ? "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='SchemaMigrationHistories';"
                    : "SELECT CASE WHEN OBJECT_ID(N'[SchemaMigrationHistories]', N'U') IS NULL THEN 0 ELSE 1 END;";
                var tableExists = Convert.ToInt32(await exists.ExecuteScalarAsync()) > 0;
                // Returning the empty set here still runs the finally block, which closes a
                // connection this method opened.
                if (!tableExists) return result;
            }

            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT MigrationId FROM SchemaMigrationHistories;";
            // Each row's first column is read as a string, and repeated IDs collapse into one set
            // entry.
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync()) result.Add(reader.GetString(0));
            return result;
        }
        finally
        {
            if (mustClose) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Copies the SQLite database through SQLite's online backup API into a staging file, checks
    /// the copy, hashes it, and only then gives it its final name. It returns without copying when
    /// the skip variable is exactly "1", the provider is not SQLite, the data source is blank, or
    /// the file is missing or empty. Nothing is ever copied for SQL Server.
    /// </summary>
    private async Task CreatePreMigrationBackupIfNeededAsync()
    {
        if (string.Equals(Environment.GetEnvironmentVariable("GARVERIA_SKIP_MIGRATION_BACKUP"), "1", StringComparison.Ordinal))
            return;

        var providerName = _context.Database.ProviderName ?? string.Empty;
        if (!providerName.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
            return;

        // The copy uses its own connection, built from the context's connection string. Pooling is
        // turned off here and on the destination below, so disposing each connection closes its
        // file handle instead of keeping it in a pool. A private cache keeps the connection from
        // sharing a page cache with other connections.
        var sourceBuilder = new SqliteConnectionStringBuilder(_context.Database.GetDbConnection().ConnectionString)
        {
            Pooling = false,
            Cache = SqliteCacheMode.Private
        };
        if (string.IsNullOrWhiteSpace(sourceBuilder.DataSource))
            return;

        // A relative Data Source is resolved against AppContext.BaseDirectory to get the file path
        // that is checked and copied. An absolute one is only normalized.
        var sourcePath = Path.IsPathRooted(sourceBuilder.DataSource)
            ? Path.GetFullPath(sourceBuilder.DataSource)
            : Path.GetFullPath(sourceBuilder.DataSource, AppContext.BaseDirectory);
        // A missing or zero-length file has nothing to preserve, so no backup is made and no
        // directory is created.
        if (!File.Exists(sourcePath) || new FileInfo(sourcePath).Length == 0)
            return;

        var directory = ResolveMigrationBackupDirectory();
        // CreateDirectory creates every missing level and does nothing if the folder already
        // exists.
        Directory.CreateDirectory(directory);
        var version = GetApplicationVersion();
        // Local time to the millisecond plus a GUID in N format (32 hex digits, no hyphens) gives
        // each run a distinct name, even for two runs in the same millisecond. The version part
        // records which application version made the copy.
        var stamp = $"{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid():N}";
        var backupPath = Path.Combine(directory, $"antes-migracion-{version}-{stamp}.db");
        // The copy is written under a .partial name first, so an interrupted run never leaves a
        // file that matches the retention pattern antes-migracion-*.db. The .sha256 sidecar sits
        // next to the final name.
        var stagingPath = backupPath + ".partial";
        var hashPath = backupPath + ".sha256";
        // completed is set only after the final file and its hash file both exist. Until then the
        // finally block removes all three possible files, and TryDeleteFile ignores the ones that
        // were never written.
        var completed = false;

        try
        {
            await using (var source = new SqliteConnection(sourceBuilder.ToString()))
            {
                await source.OpenAsync();
                await using (var checkpoint = source.CreateCommand())
                {
                    // A FULL checkpoint writes committed write-ahead-log frames back into the main
                    // database file before the copy is taken.
                    checkpoint.CommandText = "PRAGMA wal_checkpoint(FULL);";
                    await checkpoint.ExecuteNonQueryAsync();
                }

                // ReadWriteCreate lets SQLite create the staging file if it does not exist.
                var destinationBuilder = new SqliteConnectionStringBuilder
                {
                    DataSource = stagingPath,
                    Mode = SqliteOpenMode.ReadWriteCreate,
                    Cache = SqliteCacheMode.Private,
                    Pooling = false
                };

                await using var destination = new SqliteConnection(destinationBuilder.ToString());
                await destination.OpenAsync();
                // BackupDatabase copies every page through SQLite's backup API while both
                // connections are open. This gives a consistent snapshot of the database rather
                // than a byte copy of a file that may be changing.
                source.BackupDatabase(destination);

                await using var integrityCheck = destination.CreateCommand();
                // integrity_check returns the single row ok when the copy is sound, and otherwise
                // rows that describe problems. Anything but ok, compared ignoring case, throws.
                // The finally block then deletes the staging file, and initialization stops before
                // migrating.
                integrityCheck.CommandText = "PRAGMA integrity_check;";
                var integrity = Convert.ToString(await integrityCheck.ExecuteScalarAsync()) ?? string.Empty;
                if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("La copia previa a la migración no superó la verificación de integridad SQLite.");
            }

            // Hashing runs on the staging file after the using block has disposed both
            // connections. The hash stays valid across the rename because the bytes do not change.
            var hash = await ComputeFileSha256WithRetryAsync(stagingPath);
            // File.Move without overwrite throws if the final name already exists; the GUID in the
            // stamp keeps the names distinct.
            File.Move(stagingPath, backupPath);
            // Written as the hex hash, two spaces and the final .db file name, the layout that
            // sha256sum -c reads. It names the final file, not the staging one.
            await File.WriteAllTextAsync(hashPath, $"{hash}  {Path.GetFileName(backupPath)}");
            completed = true;
            // Pruning runs after completed is set, so the new backup is kept even if enumerating
            // the directory throws. Per-file delete errors are swallowed by TryDeleteFile.
            ApplyMigrationBackupRetention(directory);
        }
        finally
        {
            if (!completed)
            {
                TryDeleteFile(stagingPath);
                TryDeleteFile(backupPath);
                TryDeleteFile(hashPath);
            }
        }
    }

    /// <summary>
    /// An explicit directory variable wins; a relative value is made absolute against the current
    /// directory. Otherwise backups go to a fixed chain of subfolders under the folder returned by
    /// ResolveLocalApplicationData.
    /// </summary>
    private static string ResolveMigrationBackupDirectory()
    {
        var overridePath = Environment.GetEnvironmentVariable("GARVERIA_MIGRATION_BACKUP_DIRECTORY");
        if (!string.IsNullOrWhiteSpace(overridePath))
            return Path.GetFullPath(overridePath);

        return Path.Combine(ResolveLocalApplicationData(), "RENTATRO", "GARVERIA", "Backups", "Actualizaciones");
    }

    /// <summary>
    /// The override variable replaces the platform's local application data folder and is made
    /// absolute. A blank or whitespace-only value counts as unset.
    /// </summary>
    private static string ResolveLocalApplicationData()
    {
        var overridePath = Environment.GetEnvironmentVariable("GARVERIA_LOCALAPPDATA");
        return string.IsNullOrWhiteSpace(overridePath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Path.GetFullPath(overridePath);
    }

    /// <summary>
    /// Retries only on IOException, up to eight opens, waiting 75 ms times the attempt number after
    /// each failure: 75, 150 and so on up to 525 ms, about 2.1 s in total. The filter is false on
    /// the eighth attempt, so that IOException propagates unchanged, and any other exception
    /// propagates at once. FileShare.Read lets other readers open the file meanwhile.
    /// </summary>
    private static async Task<string> ComputeFileSha256WithRetryAsync(string path)
    {
        for (var attempt = 1; attempt <= 8; attempt++)
        {
            try
            {
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
                var bytes = await SHA256.HashDataAsync(stream);
                // Convert.ToHexString returns uppercase hex, 64 characters for a SHA-256 digest.
                return Convert.ToHexString(bytes);
            }
            catch (IOException) when (attempt < 8)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(75 * attempt));
            }
        }

        throw new IOException("No se pudo abrir la copia previa a la migración después de varios intentos.");
    }

    /// <summary>
    /// Keeps the five newest backups by last write time and deletes the rest, together with their
    /// .sha256 sidecars. Only the top directory is searched, and staging files ending in .partial
    /// do not match the pattern. With seven backups present, the two oldest are removed.
    /// </summary>
    private static void ApplyMigrationBackupRetention(string directory)
    {
        var oldFiles = new DirectoryInfo(directory)
            .EnumerateFiles("antes-migracion-*.db", SearchOption.TopDirectoryOnly)
            .OrderByDescending(x => x.LastWriteTimeUtc)
            .ToArray();
        foreach (var file in oldFiles.Skip(5))
        {
            TryDeleteFile(file.FullName);
            TryDeleteFile(file.FullName + ".sha256");
        }
    }

    /// <summary>
    /// Deletes on a best-effort basis: any exception, such as a locked or read-only file, is
    /// swallowed. Because of this, cleanup in a finally block or during pruning never replaces the
    /// exception that was already in flight.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs as the last step inside RunMigrationAsync's transaction, so anything it writes commits
    /// or rolls back with the step's history row. The value returned by the resolver is discarded
    /// here.
    /// </summary>
    private async Task EnsurePersonalProfileOwnerAsync()
    {
        await Runtime.PersonalProfileResolver.ResolveIdAsync(_context, true);
    }

    /// <summary>
    /// ToString(3) keeps only major.minor.build and drops the revision part. The literal is used
    /// only when the assembly carries no version. The result goes into history rows and backup file
    /// names.
    /// </summary>
    private static string GetApplicationVersion()
    {
        return typeof(DatabaseInitializer).Assembly.GetName().Version?.ToString(3) ?? "0.16.0";
    }

    /// <summary>
    /// Creates the cash-session, payment-annulment and cash-movement tables in dependency order:
    /// MovimientosCaja references CajasSesiones, and both annulments and movements reference Pagos
    /// and Usuarios, which must already exist. SQLite stores money and dates as TEXT, as EF Core's
    /// SQLite provider does for decimal and DateTime, while SQL Server uses decimal(18,2) and
    /// datetime2.
    /// </summary>
    private async Task EnsureFinancialSchemaAsync()
    {
        var providerName = _context.Database.ProviderName ?? string.Empty;
        if (providerName.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            // Every statement uses IF NOT EXISTS, so rerunning the batch on a database that
            // already has these objects changes nothing. The unique index on PagoId allows at most
            // one annulment per payment, which matches the repair below reading Anulacion as a
            // single optional row per payment.
            await _context.Database.ExecuteSqlRawAsync("""
CREATE TABLE IF NOT EXISTS "CajasSesiones" (
    "CajaSesionId" INTEGER NOT NULL CONSTRAINT "PK_CajasSesiones" PRIMARY KEY AUTOINCREMENT,
    "FechaApertura" TEXT NOT NULL,
    "FechaCierre" TEXT NULL,
    "MontoInicial" TEXT NOT NULL,
    "MontoEsperado" TEXT NOT NULL,
    "MontoContado" TEXT NULL,
    "Diferencia" TEXT NOT NULL,
    "Estado" TEXT NOT NULL,
    "UsuarioAperturaId" INTEGER NULL,
    "UsuarioCierreId" INTEGER NULL,
    "ObservacionApertura" TEXT NOT NULL,
    "ObservacionCierre" TEXT NOT NULL,
    CONSTRAINT "FK_CajasSesiones_Usuarios_UsuarioAperturaId" FOREIGN KEY ("UsuarioAperturaId") REFERENCES "Usuarios" ("UsuarioId"),
    CONSTRAINT "FK_CajasSesiones_Usuarios_UsuarioCierreId" FOREIGN KEY ("UsuarioCierreId") REFERENCES "Usuarios" ("UsuarioId")
);
CREATE INDEX IF NOT EXISTS "IX_CajasSesiones_Estado" ON "CajasSesiones" ("Estado");
CREATE INDEX IF NOT EXISTS "IX_CajasSesiones_UsuarioAperturaId" ON "CajasSesiones" ("UsuarioAperturaId");
CREATE INDEX IF NOT EXISTS "IX_CajasSesiones_UsuarioCierreId" ON "CajasSesiones" ("UsuarioCierreId");

CREATE TABLE IF NOT EXISTS "PagosAnulaciones" (
    "PagoAnulacionId" INTEGER NOT NULL CONSTRAINT "PK_PagosAnulaciones" PRIMARY KEY AUTOINCREMENT,
    "PagoId" INTEGER NOT NULL,
    "Fecha" TEXT NOT NULL,
    "Motivo" TEXT NOT NULL,
    "UsuarioId" INTEGER NULL,
    CONSTRAINT "FK_PagosAnulaciones_Pagos_PagoId" FOREIGN KEY ("PagoId") REFERENCES "Pagos" ("PagoId") ON DELETE RESTRICT,
    CONSTRAINT "FK_PagosAnulaciones_Usuarios_UsuarioId" FOREIGN KEY ("UsuarioId") REFERENCES "Usuarios" ("UsuarioId") ON DELETE SET NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_PagosAnulaciones_PagoId" ON "PagosAnulaciones" ("PagoId");
CREATE INDEX IF NOT EXISTS "IX_PagosAnulaciones_UsuarioId" ON "PagosAnulaciones" ("UsuarioId");

CREATE TABLE IF NOT EXISTS "MovimientosCaja" (
    "MovimientoCajaId" INTEGER NOT NULL CONSTRAINT "PK_MovimientosCaja" PRIMARY KEY AUTOINCREMENT,
    "CajaSesionId" INTEGER NOT NULL,
    "PagoId" INTEGER NULL,
    "Fecha" TEXT NOT NULL,
    "Tipo" TEXT NOT NULL,
    "Concepto" TEXT NOT NULL,
    "Monto" TEXT NOT NULL,
    "MetodoPago" TEXT NOT NULL,
    "Referencia" TEXT NOT NULL,
    "Observacion" TEXT NOT NULL,
    "UsuarioId" INTEGER NULL,
    CONSTRAINT "FK_MovimientosCaja_CajasSesiones_CajaSesionId" FOREIGN KEY ("CajaSesionId") REFERENCES "CajasSesiones" ("CajaSesionId") ON DELETE RESTRICT,
    CONSTRAINT "FK_MovimientosCaja_Pagos_PagoId" FOREIGN KEY ("PagoId") REFERENCES "Pagos" ("PagoId") ON DELETE SET NULL,
    CONSTRAINT "FK_MovimientosCaja_Usuarios_UsuarioId" FOREIGN KEY ("UsuarioId") REFERENCES "Usuarios" ("UsuarioId") ON DELETE SET NULL
);
CREATE INDEX IF NOT EXISTS "IX_MovimientosCaja_CajaSesionId_Fecha" ON "MovimientosCaja" ("CajaSesionId", "Fecha");
CREATE INDEX IF NOT EXISTS "IX_MovimientosCaja_PagoId" ON "MovimientosCaja" ("PagoId");
CREATE INDEX IF NOT EXISTS "IX_MovimientosCaja_UsuarioId" ON "MovimientosCaja" ("UsuarioId");
""");
        }
        else if (providerName.Contains("SqlServer", StringComparison.OrdinalIgnoreCase))
        {
            // SQL Server foreign keys without an ON DELETE clause use NO ACTION, the counterpart
            // of SQLite's RESTRICT here. The empty-string defaults let inserts that omit the
            // observation and reference columns succeed. Indexes are created only in the same
            // block as a new table.
            await _context.Database.ExecuteSqlRawAsync("""
IF OBJECT_ID(N'[CajasSesiones]', N'U') IS NULL
BEGIN
    CREATE TABLE [CajasSesiones] (
        [CajaSesionId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_CajasSesiones] PRIMARY KEY,
        [FechaApertura] datetime2 NOT NULL,
        [FechaCierre] datetime2 NULL,
        [MontoInicial] decimal(18,2) NOT NULL,
        [MontoEsperado] decimal(18,2) NOT NULL,
        [MontoContado] decimal(18,2) NULL,
        [Diferencia] decimal(18,2) NOT NULL,
        [Estado] nvarchar(20) NOT NULL,
        [UsuarioAperturaId] int NULL,
        [UsuarioCierreId] int NULL,
        [ObservacionApertura] nvarchar(500) NOT NULL CONSTRAINT [DF_CajasSesiones_ObservacionApertura] DEFAULT N'',
        [ObservacionCierre] nvarchar(500) NOT NULL CONSTRAINT [DF_CajasSesiones_ObservacionCierre] DEFAULT N'',
        CONSTRAINT [FK_CajasSesiones_Usuarios_UsuarioAperturaId] FOREIGN KEY ([UsuarioAperturaId]) REFERENCES [Usuarios]([UsuarioId]),
        CONSTRAINT [FK_CajasSesiones_Usuarios_UsuarioCierreId] FOREIGN KEY ([UsuarioCierreId]) REFERENCES [Usuarios]([UsuarioId])
    );
    CREATE INDEX [IX_CajasSesiones_Estado] ON [CajasSesiones]([Estado]);
    CREATE INDEX [IX_CajasSesiones_UsuarioAperturaId] ON [CajasSesiones]([UsuarioAperturaId]);
    CREATE INDEX [IX_CajasSesiones_UsuarioCierreId] ON [CajasSesiones]([UsuarioCierreId]);
END;

IF OBJECT_ID(N'[PagosAnulaciones]', N'U') IS NULL
BEGIN
    CREATE TABLE [PagosAnulaciones] (
        [PagoAnulacionId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_PagosAnulaciones] PRIMARY KEY,
        [PagoId] int NOT NULL,
        [Fecha] datetime2 NOT NULL,
        [Motivo] nvarchar(500) NOT NULL,
        [UsuarioId] int NULL,
        CONSTRAINT [FK_PagosAnulaciones_Pagos_PagoId] FOREIGN KEY ([PagoId]) REFERENCES [Pagos]([PagoId]),
        CONSTRAINT [FK_PagosAnulaciones_Usuarios_UsuarioId] FOREIGN KEY ([UsuarioId]) REFERENCES [Usuarios]([UsuarioId]) ON DELETE SET NULL
    );
    CREATE UNIQUE INDEX [IX_PagosAnulaciones_PagoId] ON [PagosAnulaciones]([PagoId]);
    CREATE INDEX [IX_PagosAnulaciones_UsuarioId] ON [PagosAnulaciones]([UsuarioId]);
END;

IF OBJECT_ID(N'[MovimientosCaja]', N'U') IS NULL
BEGIN
    CREATE TABLE [MovimientosCaja] (
        [MovimientoCajaId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_MovimientosCaja] PRIMARY KEY,
        [CajaSesionId] int NOT NULL,
        [PagoId] int NULL,
        [Fecha] datetime2 NOT NULL,
        [Tipo] nvarchar(30) NOT NULL,
        [Concepto] nvarchar(200) NOT NULL,
        [Monto] decimal(18,2) NOT NULL,
        [MetodoPago] nvarchar(30) NOT NULL,
        [Referencia] nvarchar(100) NOT NULL CONSTRAINT [DF_MovimientosCaja_Referencia] DEFAULT N'',
        [Observacion] nvarchar(500) NOT NULL CONSTRAINT [DF_MovimientosCaja_Observacion] DEFAULT N'',
        [UsuarioId] int NULL,
        CONSTRAINT [FK_MovimientosCaja_CajasSesiones_CajaSesionId] FOREIGN KEY ([CajaSesionId]) REFERENCES [CajasSesiones]([CajaSesionId]),
        CONSTRAINT [FK_MovimientosCaja_Pagos_PagoId] FOREIGN KEY ([PagoId]) REFERENCES [Pagos]([PagoId]) ON DELETE SET NULL,
        CONSTRAINT [FK_MovimientosCaja_Usuarios_UsuarioId] FOREIGN KEY ([UsuarioId]) REFERENCES [Usuarios]([UsuarioId]) ON DELETE SET NULL
    );
    CREATE INDEX [IX_MovimientosCaja_CajaSesionId_Fecha] ON [MovimientosCaja]([CajaSesionId], [Fecha]);
    CREATE INDEX [IX_MovimientosCaja_PagoId] ON [MovimientosCaja]([PagoId]);
    CREATE INDEX [IX_MovimientosCaja_UsuarioId] ON [MovimientosCaja]([UsuarioId]);
END;
""");
        }
    }

    /// <summary>
    /// Creates credits, their installments and the payment applications that split a payment into
    /// capital, interest and late-charge parts. Installments are deleted with their credit, while
    /// applications block deleting a credit, installment or payment they reference. The unique
    /// (credit, installment number) index rules out two installments with the same number on one
    /// credit.
    /// </summary>
    private async Task EnsureCreditSchemaAsync()
    {
        var providerName = _context.Database.ProviderName ?? string.Empty;
        if (providerName.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            await _context.Database.ExecuteSqlRawAsync("""
CREATE TABLE IF NOT EXISTS "CreditosEstudiantiles" (
    "CreditoEstudiantilId" INTEGER NOT NULL CONSTRAINT "PK_CreditosEstudiantiles" PRIMARY KEY AUTOINCREMENT,
    "NumeroCredito" TEXT NOT NULL,
    "EstudianteId" INTEGER NOT NULL,
    "FacturaId" INTEGER NOT NULL,
    "FechaSolicitud" TEXT NOT NULL,
    "FechaAprobacion" TEXT NULL,
    "FechaCancelacion" TEXT NULL,
    "FechaPrimeraCuota" TEXT NOT NULL,
    "PlazoMeses" INTEGER NOT NULL,
    "TasaInteresAnual" TEXT NOT NULL,
    "TasaMoraMensual" TEXT NOT NULL,
    "MontoOriginalFactura" TEXT NOT NULL,
    "AbonadoAntesFinanciar" TEXT NOT NULL,
    "MontoFinanciado" TEXT NOT NULL,
    "InteresTotal" TEXT NOT NULL,
    "MontoTotalCredito" TEXT NOT NULL,
    "CuotaMensual" TEXT NOT NULL,
    "CapitalPendiente" TEXT NOT NULL,
    "SaldoPendiente" TEXT NOT NULL,
    "Estado" TEXT NOT NULL,
    "Observaciones" TEXT NOT NULL,
    "MotivoRechazo" TEXT NOT NULL,
    "MotivoCancelacion" TEXT NOT NULL,
    "UsuarioCreadorId" INTEGER NULL,
    "UsuarioAprobadorId" INTEGER NULL,
    "FechaCreacion" TEXT NOT NULL,
    "FechaActualizacion" TEXT NULL,
    CONSTRAINT "FK_CreditosEstudiantiles_Estudiantes_EstudianteId" FOREIGN KEY ("EstudianteId") REFERENCES "Estudiantes" ("EstudianteId") ON DELETE RESTRICT,
    CONSTRAINT "FK_CreditosEstudiantiles_Facturas_FacturaId" FOREIGN KEY ("FacturaId") REFERENCES "Facturas" ("FacturaId") ON DELETE RESTRICT,
    CONSTRAINT "FK_CreditosEstudiantiles_Usuarios_UsuarioCreadorId" FOREIGN KEY ("UsuarioCreadorId") REFERENCES "Usuarios" ("UsuarioId"),
    CONSTRAINT "FK_CreditosEstudiantiles_Usuarios_UsuarioAprobadorId" FOREIGN KEY ("UsuarioAprobadorId") REFERENCES "Usuarios" ("UsuarioId")
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_CreditosEstudiantiles_NumeroCredito" ON "CreditosEstudiantiles" ("NumeroCredito");
CREATE INDEX IF NOT EXISTS "IX_CreditosEstudiantiles_FacturaId_Estado" ON "CreditosEstudiantiles" ("FacturaId", "Estado");
CREATE INDEX IF NOT EXISTS "IX_CreditosEstudiantiles_EstudianteId" ON "CreditosEstudiantiles" ("EstudianteId");
CREATE INDEX IF NOT EXISTS "IX_CreditosEstudiantiles_UsuarioCreadorId" ON "CreditosEstudiantiles" ("UsuarioCreadorId");
CREATE INDEX IF NOT EXISTS "IX_CreditosEstudiantiles_UsuarioAprobadorId" ON "CreditosEstudiantiles" ("UsuarioAprobadorId");

CREATE TABLE IF NOT EXISTS "CreditoCuotas" (
    "CreditoCuotaId" INTEGER NOT NULL CONSTRAINT "PK_CreditoCuotas" PRIMARY KEY AUTOINCREMENT,
    "CreditoEstudiantilId" INTEGER NOT NULL,
    "NumeroCuota" INTEGER NOT NULL,
    "FechaVencimiento" TEXT NOT NULL,
    "Capital" TEXT NOT NULL,
    "Interes" TEXT NOT NULL,
    "MontoCuota" TEXT NOT NULL,
    "CapitalPagado" TEXT NOT NULL,
    "InteresPagado" TEXT NOT NULL,
    "MoraGenerada" TEXT NOT NULL,
    "MoraPagada" TEXT NOT NULL,
    "Estado" TEXT NOT NULL,
    "FechaUltimoPago" TEXT NULL,
    CONSTRAINT "FK_CreditoCuotas_CreditosEstudiantiles_CreditoEstudiantilId" FOREIGN KEY ("CreditoEstudiantilId") REFERENCES "CreditosEstudiantiles" ("CreditoEstudiantilId") ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_CreditoCuotas_CreditoEstudiantilId_NumeroCuota" ON "CreditoCuotas" ("CreditoEstudiantilId", "NumeroCuota");
CREATE INDEX IF NOT EXISTS "IX_CreditoCuotas_FechaVencimiento_Estado" ON "CreditoCuotas" ("FechaVencimiento", "Estado");

CREATE TABLE IF NOT EXISTS "CreditoPagoAplicaciones" (
    "CreditoPagoAplicacionId" INTEGER NOT NULL CONSTRAINT "PK_CreditoPagoAplicaciones" PRIMARY KEY AUTOINCREMENT,
    "CreditoEstudiantilId" INTEGER NOT NULL,
    "CreditoCuotaId" INTEGER NOT NULL,
    "PagoId" INTEGER NOT NULL,
    "Fecha" TEXT NOT NULL,
    "MontoCapital" TEXT NOT NULL,
    "MontoInteres" TEXT NOT NULL,
    "MontoMora" TEXT NOT NULL,
    "MontoTotal" TEXT NOT NULL,
    CONSTRAINT "FK_CreditoPagoAplicaciones_CreditosEstudiantiles_CreditoEstudiantilId" FOREIGN KEY ("CreditoEstudiantilId") REFERENCES "CreditosEstudiantiles" ("CreditoEstudiantilId") ON DELETE RESTRICT,
    CONSTRAINT "FK_CreditoPagoAplicaciones_CreditoCuotas_CreditoCuotaId" FOREIGN KEY ("CreditoCuotaId") REFERENCES "CreditoCuotas" ("CreditoCuotaId") ON DELETE RESTRICT,
    CONSTRAINT "FK_CreditoPagoAplicaciones_Pagos_PagoId" FOREIGN KEY ("PagoId") REFERENCES "Pagos" ("PagoId") ON DELETE RESTRICT
);
CREATE INDEX IF NOT EXISTS "IX_CreditoPagoAplicaciones_PagoId_CreditoCuotaId" ON "CreditoPagoAplicaciones" ("PagoId", "CreditoCuotaId");
CREATE INDEX IF NOT EXISTS "IX_CreditoPagoAplicaciones_CreditoEstudiantilId" ON "CreditoPagoAplicaciones" ("CreditoEstudiantilId");
CREATE INDEX IF NOT EXISTS "IX_CreditoPagoAplicaciones_CreditoCuotaId" ON "CreditoPagoAplicaciones" ("CreditoCuotaId");
""");
        }
        else if (providerName.Contains("SqlServer", StringComparison.OrdinalIgnoreCase))
        {
            // Interest and late-charge rates use decimal(8,4), four decimal places, while every
            // amount uses decimal(18,2). The free-text reason columns default to empty strings,
            // like the SQLite version's NOT NULL TEXT columns.
            await _context.Database.ExecuteSqlRawAsync("""
IF OBJECT_ID(N'[CreditosEstudiantiles]', N'U') IS NULL
BEGIN
    CREATE TABLE [CreditosEstudiantiles] (
        [CreditoEstudiantilId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_CreditosEstudiantiles] PRIMARY KEY,
        [NumeroCredito] nvarchar(50) NOT NULL,
        [EstudianteId] int NOT NULL,
        [FacturaId] int NOT NULL,
        [FechaSolicitud] datetime2 NOT NULL,
        [FechaAprobacion] datetime2 NULL,
        [FechaCancelacion] datetime2 NULL,
        [FechaPrimeraCuota] datetime2 NOT NULL,
        [PlazoMeses] int NOT NULL,
        [TasaInteresAnual] decimal(8,4) NOT NULL,
        [TasaMoraMensual] decimal(8,4) NOT NULL,
        [MontoOriginalFactura] decimal(18,2) NOT NULL,
        [AbonadoAntesFinanciar] decimal(18,2) NOT NULL,
        [MontoFinanciado] decimal(18,2) NOT NULL,
        [InteresTotal] decimal(18,2) NOT NULL,
        [MontoTotalCredito] decimal(18,2) NOT NULL,
        [CuotaMensual] decimal(18,2) NOT NULL,
        [CapitalPendiente] decimal(18,2) NOT NULL,
        [SaldoPendiente] decimal(18,2) NOT NULL,
        [Estado] nvarchar(30) NOT NULL,
        [Observaciones] nvarchar(1000) NOT NULL CONSTRAINT [DF_CreditosEstudiantiles_Observaciones] DEFAULT N'',
        [MotivoRechazo] nvarchar(500) NOT NULL CONSTRAINT [DF_CreditosEstudiantiles_MotivoRechazo] DEFAULT N'',
        [MotivoCancelacion] nvarchar(500) NOT NULL CONSTRAINT [DF_CreditosEstudiantiles_MotivoCancelacion] DEFAULT N'',
        [UsuarioCreadorId] int NULL,
        [UsuarioAprobadorId] int NULL,
        [FechaCreacion] datetime2 NOT NULL,
        [FechaActualizacion] datetime2 NULL,
        CONSTRAINT [FK_CreditosEstudiantiles_Estudiantes_EstudianteId] FOREIGN KEY ([EstudianteId]) REFERENCES [Estudiantes]([EstudianteId]),
        CONSTRAINT [FK_CreditosEstudiantiles_Facturas_FacturaId] FOREIGN KEY ([FacturaId]) REFERENCES [Facturas]([FacturaId]),
        CONSTRAINT [FK_CreditosEstudiantiles_Usuarios_UsuarioCreadorId] FOREIGN KEY ([UsuarioCreadorId]) REFERENCES [Usuarios]([UsuarioId]),
        CONSTRAINT [FK_CreditosEstudiantiles_Usuarios_UsuarioAprobadorId] FOREIGN KEY ([UsuarioAprobadorId]) REFERENCES [Usuarios]([UsuarioId])
    );
    CREATE UNIQUE INDEX [IX_CreditosEstudiantiles_NumeroCredito] ON [CreditosEstudiantiles]([NumeroCredito]);
    CREATE INDEX [IX_CreditosEstudiantiles_FacturaId_Estado] ON [CreditosEstudiantiles]([FacturaId], [Estado]);
    CREATE INDEX [IX_CreditosEstudiantiles_EstudianteId] ON [CreditosEstudiantiles]([EstudianteId]);
    CREATE INDEX [IX_CreditosEstudiantiles_UsuarioCreadorId] ON [CreditosEstudiantiles]([UsuarioCreadorId]);
    CREATE INDEX [IX_CreditosEstudiantiles_UsuarioAprobadorId] ON [CreditosEstudiantiles]([UsuarioAprobadorId]);
END;

IF OBJECT_ID(N'[CreditoCuotas]', N'U') IS NULL
BEGIN
    CREATE TABLE [CreditoCuotas] (
        [CreditoCuotaId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_CreditoCuotas] PRIMARY KEY,
        [CreditoEstudiantilId] int NOT NULL,
        [NumeroCuota] int NOT NULL,
        [FechaVencimiento] datetime2 NOT NULL,
        [Capital] decimal(18,2) NOT NULL,
        [Interes] decimal(18,2) NOT NULL,
        [MontoCuota] decimal(18,2) NOT NULL,
        [CapitalPagado] decimal(18,2) NOT NULL,
        [InteresPagado] decimal(18,2) NOT NULL,
        [MoraGenerada] decimal(18,2) NOT NULL,
        [MoraPagada] decimal(18,2) NOT NULL,
        [Estado] nvarchar(30) NOT NULL,
        [FechaUltimoPago] datetime2 NULL,
        CONSTRAINT [FK_CreditoCuotas_CreditosEstudiantiles_CreditoEstudiantilId] FOREIGN KEY ([CreditoEstudiantilId]) REFERENCES [CreditosEstudiantiles]([CreditoEstudiantilId]) ON DELETE CASCADE
    );
    CREATE UNIQUE INDEX [IX_CreditoCuotas_CreditoEstudiantilId_NumeroCuota] ON [CreditoCuotas]([CreditoEstudiantilId], [NumeroCuota]);
    CREATE INDEX [IX_CreditoCuotas_FechaVencimiento_Estado] ON [CreditoCuotas]([FechaVencimiento], [Estado]);
END;

IF OBJECT_ID(N'[CreditoPagoAplicaciones]', N'U') IS NULL
BEGIN
    CREATE TABLE [CreditoPagoAplicaciones] (
        [CreditoPagoAplicacionId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_CreditoPagoAplicaciones] PRIMARY KEY,
        [CreditoEstudiantilId] int NOT NULL,
        [CreditoCuotaId] int NOT NULL,
        [PagoId] int NOT NULL,
        [Fecha] datetime2 NOT NULL,
        [MontoCapital] decimal(18,2) NOT NULL,
        [MontoInteres] decimal(18,2) NOT NULL,
        [MontoMora] decimal(18,2) NOT NULL,
        [MontoTotal] decimal(18,2) NOT NULL,
        CONSTRAINT [FK_CreditoPagoAplicaciones_CreditosEstudiantiles_CreditoEstudiantilId] FOREIGN KEY ([CreditoEstudiantilId]) REFERENCES [CreditosEstudiantiles]([CreditoEstudiantilId]),
        CONSTRAINT [FK_CreditoPagoAplicaciones_CreditoCuotas_CreditoCuotaId] FOREIGN KEY ([CreditoCuotaId]) REFERENCES [CreditoCuotas]([CreditoCuotaId]),
        CONSTRAINT [FK_CreditoPagoAplicaciones_Pagos_PagoId] FOREIGN KEY ([PagoId]) REFERENCES [Pagos]([PagoId])
    );
    CREATE INDEX [IX_CreditoPagoAplicaciones_PagoId_CreditoCuotaId] ON [CreditoPagoAplicaciones]([PagoId], [CreditoCuotaId]);
    CREATE INDEX [IX_CreditoPagoAplicaciones_CreditoEstudiantilId] ON [CreditoPagoAplicaciones]([CreditoEstudiantilId]);
    CREATE INDEX [IX_CreditoPagoAplicaciones_CreditoCuotaId] ON [CreditoPagoAplicaciones]([CreditoCuotaId]);
END;
""");
        }
    }

    /// <summary>
    /// Widens the existing BecasDescuentos table column by column, then creates the assignment and
    /// application tables that reference it. Date columns get a year-2000 default, which
    /// RepairBenefitsStructureAsync replaces because it rewrites any year before 2001.
    /// </summary>
    private async Task EnsureBenefitsSchemaAsync()
    {
        var providerName = _context.Database.ProviderName ?? string.Empty;
        if (providerName.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            // SQLite rejects ADD COLUMN with NOT NULL unless the column has a non-null default, so
            // each NOT NULL column carries one, and existing rows receive that value.
            var additionalColumns = new[]
            {
                ("Codigo", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"Codigo\" TEXT NOT NULL DEFAULT '';"),
                ("Descripcion", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"Descripcion\" TEXT NOT NULL DEFAULT '';"),
                ("TipoBeneficio", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"TipoBeneficio\" TEXT NOT NULL DEFAULT 'Beca';"),
                ("Modalidad", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"Modalidad\" TEXT NOT NULL DEFAULT 'Porcentaje';"),
                ("MontoFijo", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"MontoFijo\" TEXT NOT NULL DEFAULT '0';"),
                ("MontoMaximo", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"MontoMaximo\" TEXT NULL;"),
                ("FechaInicio", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"FechaInicio\" TEXT NOT NULL DEFAULT '2000-01-01 00:00:00';"),
                ("FechaFin", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"FechaFin\" TEXT NULL;"),
                ("PeriodoAcademicoId", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"PeriodoAcademicoId\" INTEGER NULL;"),
                ("CarreraId", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"CarreraId\" INTEGER NULL;"),
                ("RequiereAprobacion", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"RequiereAprobacion\" INTEGER NOT NULL DEFAULT 1;"),
                ("LimiteBeneficiarios", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"LimiteBeneficiarios\" INTEGER NULL;"),
                ("LimiteUsosPorEstudiante", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"LimiteUsosPorEstudiante\" INTEGER NOT NULL DEFAULT 1;"),
                ("UsuarioCreadorId", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"UsuarioCreadorId\" INTEGER NULL;"),
                ("FechaCreacion", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"FechaCreacion\" TEXT NOT NULL DEFAULT '2000-01-01 00:00:00';"),
                ("FechaActualizacion", "ALTER TABLE \"BecasDescuentos\" ADD COLUMN \"FechaActualizacion\" TEXT NULL;")
            };

            foreach (var (column, sql) in additionalColumns)
            {
                if (!await SqliteColumnExistsAsync("BecasDescuentos", column))
                    await _context.Database.ExecuteSqlRawAsync(sql);
            }

            await _context.Database.ExecuteSqlRawAsync("""
CREATE TABLE IF NOT EXISTS "BecasAsignaciones" (
    "BecaAsignacionId" INTEGER NOT NULL CONSTRAINT "PK_BecasAsignaciones" PRIMARY KEY AUTOINCREMENT,
    "BecaDescuentoId" INTEGER NOT NULL,
    "EstudianteId" INTEGER NOT NULL,
    "FechaSolicitud" TEXT NOT NULL,
    "Estado" TEXT NOT NULL,
    "MotivoSolicitud" TEXT NOT NULL,
    "Observaciones" TEXT NOT NULL,
    "MotivoResolucion" TEXT NOT NULL,
    "UsuarioSolicitanteId" INTEGER NULL,
    "UsuarioAprobadorId" INTEGER NULL,
    "FechaResolucion" TEXT NULL,
    "FechaCancelacion" TEXT NULL,
    CONSTRAINT "FK_BecasAsignaciones_BecasDescuentos_BecaDescuentoId" FOREIGN KEY ("BecaDescuentoId") REFERENCES "BecasDescuentos" ("BecaDescuentoId") ON DELETE RESTRICT,
    CONSTRAINT "FK_BecasAsignaciones_Estudiantes_EstudianteId" FOREIGN KEY ("EstudianteId") REFERENCES "Estudiantes" ("EstudianteId") ON DELETE RESTRICT,
    CONSTRAINT "FK_BecasAsignaciones_Usuarios_UsuarioSolicitanteId" FOREIGN KEY ("UsuarioSolicitanteId") REFERENCES "Usuarios" ("UsuarioId"),
    CONSTRAINT "FK_BecasAsignaciones_Usuarios_UsuarioAprobadorId" FOREIGN KEY ("UsuarioAprobadorId") REFERENCES "Usuarios" ("UsuarioId")
);
CREATE INDEX IF NOT EXISTS "IX_BecasAsignaciones_BecaDescuentoId_EstudianteId_Estado" ON "BecasAsignaciones" ("BecaDescuentoId", "EstudianteId", "Estado");
CREATE INDEX IF NOT EXISTS "IX_BecasAsignaciones_EstudianteId" ON "BecasAsignaciones" ("EstudianteId");
CREATE INDEX IF NOT EXISTS "IX_BecasAsignaciones_UsuarioSolicitanteId" ON "BecasAsignaciones" ("UsuarioSolicitanteId");
CREATE INDEX IF NOT EXISTS "IX_BecasAsignaciones_UsuarioAprobadorId" ON "BecasAsignaciones" ("UsuarioAprobadorId");

CREATE TABLE IF NOT EXISTS "BecasAplicaciones" (
    "BecaAplicacionId" INTEGER NOT NULL CONSTRAINT "PK_BecasAplicaciones" PRIMARY KEY AUTOINCREMENT,
    "BecaAsignacionId" INTEGER NOT NULL,
    "FacturaId" INTEGER NOT NULL,
    "Fecha" TEXT NOT NULL,
    "MontoAplicado" TEXT NOT NULL,
    "Estado" TEXT NOT NULL,
    "UsuarioId" INTEGER NULL,
    "FechaReversion" TEXT NULL,
    "UsuarioReversionId" INTEGER NULL,
    "MotivoReversion" TEXT NOT NULL,
    CONSTRAINT "FK_BecasAplicaciones_BecasAsignaciones_BecaAsignacionId" FOREIGN KEY ("BecaAsignacionId") REFERENCES "BecasAsignaciones" ("BecaAsignacionId") ON DELETE RESTRICT,
    CONSTRAINT "FK_BecasAplicaciones_Facturas_FacturaId" FOREIGN KEY ("FacturaId") REFERENCES "Facturas" ("FacturaId") ON DELETE RESTRICT,
    CONSTRAINT "FK_BecasAplicaciones_Usuarios_UsuarioId" FOREIGN KEY ("UsuarioId") REFERENCES "Usuarios" ("UsuarioId") ON DELETE SET NULL,
    CONSTRAINT "FK_BecasAplicaciones_Usuarios_UsuarioReversionId" FOREIGN KEY ("UsuarioReversionId") REFERENCES "Usuarios" ("UsuarioId")
);
CREATE INDEX IF NOT EXISTS "IX_BecasAplicaciones_BecaAsignacionId_FacturaId_Estado" ON "BecasAplicaciones" ("BecaAsignacionId", "FacturaId", "Estado");
CREATE INDEX IF NOT EXISTS "IX_BecasAplicaciones_FacturaId" ON "BecasAplicaciones" ("FacturaId");
CREATE INDEX IF NOT EXISTS "IX_BecasAplicaciones_UsuarioId" ON "BecasAplicaciones" ("UsuarioId");
CREATE INDEX IF NOT EXISTS "IX_BecasAplicaciones_UsuarioReversionId" ON "BecasAplicaciones" ("UsuarioReversionId");
""");
        }
        else if (providerName.Contains("SqlServer", StringComparison.OrdinalIgnoreCase))
        {
            // On SQL Server, FechaCreacion defaults to GETDATE(), so existing rows get the
            // server's current time and the pre-2001 repair leaves them alone. FechaInicio still
            // defaults to the year-2000 value and is rewritten to today.
            await _context.Database.ExecuteSqlRawAsync("""
IF COL_LENGTH(N'BecasDescuentos', N'Codigo') IS NULL ALTER TABLE [BecasDescuentos] ADD [Codigo] nvarchar(30) NOT NULL CONSTRAINT [DF_BecasDescuentos_Codigo] DEFAULT N'';
IF COL_LENGTH(N'BecasDescuentos', N'Descripcion') IS NULL ALTER TABLE [BecasDescuentos] ADD [Descripcion] nvarchar(1000) NOT NULL CONSTRAINT [DF_BecasDescuentos_Descripcion] DEFAULT N'';
IF COL_LENGTH(N'BecasDescuentos', N'TipoBeneficio') IS NULL ALTER TABLE [BecasDescuentos] ADD [TipoBeneficio] nvarchar(30) NOT NULL CONSTRAINT [DF_BecasDescuentos_TipoBeneficio] DEFAULT N'Beca';
IF COL_LENGTH(N'BecasDescuentos', N'Modalidad') IS NULL ALTER TABLE [BecasDescuentos] ADD [Modalidad] nvarchar(30) NOT NULL CONSTRAINT [DF_BecasDescuentos_Modalidad] DEFAULT N'Porcentaje';
IF COL_LENGTH(N'BecasDescuentos', N'MontoFijo') IS NULL ALTER TABLE [BecasDescuentos] ADD [MontoFijo] decimal(18,2) NOT NULL CONSTRAINT [DF_BecasDescuentos_MontoFijo] DEFAULT 0;
IF COL_LENGTH(N'BecasDescuentos', N'MontoMaximo') IS NULL ALTER TABLE [BecasDescuentos] ADD [MontoMaximo] decimal(18,2) NULL;
IF COL_LENGTH(N'BecasDescuentos', N'FechaInicio') IS NULL ALTER TABLE [BecasDescuentos] ADD [FechaInicio] datetime2 NOT NULL CONSTRAINT [DF_BecasDescuentos_FechaInicio] DEFAULT '2000-01-01';
IF COL_LENGTH(N'BecasDescuentos', N'FechaFin') IS NULL ALTER TABLE [BecasDescuentos] ADD [FechaFin] datetime2 NULL;
IF COL_LENGTH(N'BecasDescuentos', N'PeriodoAcademicoId') IS NULL ALTER TABLE [BecasDescuentos] ADD [PeriodoAcademicoId] int NULL;
IF COL_LENGTH(N'BecasDescuentos', N'CarreraId') IS NULL ALTER TABLE [BecasDescuentos] ADD [CarreraId] int NULL;
IF COL_LENGTH(N'BecasDescuentos', N'RequiereAprobacion') IS NULL ALTER TABLE [BecasDescuentos] ADD [RequiereAprobacion] bit NOT NULL CONSTRAINT [DF_BecasDescuentos_RequiereAprobacion] DEFAULT 1;
IF COL_LENGTH(N'BecasDescuentos', N'LimiteBeneficiarios') IS NULL ALTER TABLE [BecasDescuentos] ADD [LimiteBeneficiarios] int NULL;
IF COL_LENGTH(N'BecasDescuentos', N'LimiteUsosPorEstudiante') IS NULL ALTER TABLE [BecasDescuentos] ADD [LimiteUsosPorEstudiante] int NOT NULL CONSTRAINT [DF_BecasDescuentos_LimiteUsosPorEstudiante] DEFAULT 1;
IF COL_LENGTH(N'BecasDescuentos', N'UsuarioCreadorId') IS NULL ALTER TABLE [BecasDescuentos] ADD [UsuarioCreadorId] int NULL;
IF COL_LENGTH(N'BecasDescuentos', N'FechaCreacion') IS NULL ALTER TABLE [BecasDescuentos] ADD [FechaCreacion] datetime2 NOT NULL CONSTRAINT [DF_BecasDescuentos_FechaCreacion] DEFAULT GETDATE();
IF COL_LENGTH(N'BecasDescuentos', N'FechaActualizacion') IS NULL ALTER TABLE [BecasDescuentos] ADD [FechaActualizacion] datetime2 NULL;

IF OBJECT_ID(N'[BecasAsignaciones]', N'U') IS NULL
BEGIN
    CREATE TABLE [BecasAsignaciones] (
        [BecaAsignacionId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_BecasAsignaciones] PRIMARY KEY,
        [BecaDescuentoId] int NOT NULL,
        [EstudianteId] int NOT NULL,
        [FechaSolicitud] datetime2 NOT NULL,
        [Estado] nvarchar(30) NOT NULL,
        [MotivoSolicitud] nvarchar(500) NOT NULL CONSTRAINT [DF_BecasAsignaciones_MotivoSolicitud] DEFAULT N'',
        [Observaciones] nvarchar(1000) NOT NULL CONSTRAINT [DF_BecasAsignaciones_Observaciones] DEFAULT N'',
        [MotivoResolucion] nvarchar(500) NOT NULL CONSTRAINT [DF_BecasAsignaciones_MotivoResolucion] DEFAULT N'',
        [UsuarioSolicitanteId] int NULL,
        [UsuarioAprobadorId] int NULL,
        [FechaResolucion] datetime2 NULL,
        [FechaCancelacion] datetime2 NULL,
        CONSTRAINT [FK_BecasAsignaciones_BecasDescuentos_BecaDescuentoId] FOREIGN KEY ([BecaDescuentoId]) REFERENCES [BecasDescuentos]([BecaDescuentoId]),
        CONSTRAINT [FK_BecasAsignaciones_Estudiantes_EstudianteId] FOREIGN KEY ([EstudianteId]) REFERENCES [Estudiantes]([EstudianteId]),
        CONSTRAINT [FK_BecasAsignaciones_Usuarios_UsuarioSolicitanteId] FOREIGN KEY ([UsuarioSolicitanteId]) REFERENCES [Usuarios]([UsuarioId]),
        CONSTRAINT [FK_BecasAsignaciones_Usuarios_UsuarioAprobadorId] FOREIGN KEY ([UsuarioAprobadorId]) REFERENCES [Usuarios]([UsuarioId])
    );
    CREATE INDEX [IX_BecasAsignaciones_BecaDescuentoId_EstudianteId_Estado] ON [BecasAsignaciones]([BecaDescuentoId], [EstudianteId], [Estado]);
    CREATE INDEX [IX_BecasAsignaciones_EstudianteId] ON [BecasAsignaciones]([EstudianteId]);
    CREATE INDEX [IX_BecasAsignaciones_UsuarioSolicitanteId] ON [BecasAsignaciones]([UsuarioSolicitanteId]);
    CREATE INDEX [IX_BecasAsignaciones_UsuarioAprobadorId] ON [BecasAsignaciones]([UsuarioAprobadorId]);
END;

IF OBJECT_ID(N'[BecasAplicaciones]', N'U') IS NULL
BEGIN
    CREATE TABLE [BecasAplicaciones] (
        [BecaAplicacionId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_BecasAplicaciones] PRIMARY KEY,
        [BecaAsignacionId] int NOT NULL,
        [FacturaId] int NOT NULL,
        [Fecha] datetime2 NOT NULL,
        [MontoAplicado] decimal(18,2) NOT NULL,
        [Estado] nvarchar(30) NOT NULL,
        [UsuarioId] int NULL,
        [FechaReversion] datetime2 NULL,
        [UsuarioReversionId] int NULL,
        [MotivoReversion] nvarchar(500) NOT NULL CONSTRAINT [DF_BecasAplicaciones_MotivoReversion] DEFAULT N'',
        CONSTRAINT [FK_BecasAplicaciones_BecasAsignaciones_BecaAsignacionId] FOREIGN KEY ([BecaAsignacionId]) REFERENCES [BecasAsignaciones]([BecaAsignacionId]),
        CONSTRAINT [FK_BecasAplicaciones_Facturas_FacturaId] FOREIGN KEY ([FacturaId]) REFERENCES [Facturas]([FacturaId]),
        CONSTRAINT [FK_BecasAplicaciones_Usuarios_UsuarioId] FOREIGN KEY ([UsuarioId]) REFERENCES [Usuarios]([UsuarioId]) ON DELETE SET NULL,
        CONSTRAINT [FK_BecasAplicaciones_Usuarios_UsuarioReversionId] FOREIGN KEY ([UsuarioReversionId]) REFERENCES [Usuarios]([UsuarioId])
    );
    CREATE INDEX [IX_BecasAplicaciones_BecaAsignacionId_FacturaId_Estado] ON [BecasAplicaciones]([BecaAsignacionId], [FacturaId], [Estado]);
    CREATE INDEX [IX_BecasAplicaciones_FacturaId] ON [BecasAplicaciones]([FacturaId]);
    CREATE INDEX [IX_BecasAplicaciones_UsuarioId] ON [BecasAplicaciones]([UsuarioId]);
    CREATE INDEX [IX_BecasAplicaciones_UsuarioReversionId] ON [BecasAplicaciones]([UsuarioReversionId]);
END;
""");
        }
    }

    /// <summary>
    /// Adds grading, attempt and audit columns to HistorialMaterias, plus two lookup indexes. The
    /// second branch is a plain else rather than a SqlServer check, so any provider other than
    /// SQLite receives the T-SQL batch.
    /// </summary>
    private async Task EnsureAcademicHistorySchemaAsync()
    {
        var providerName = _context.Database.ProviderName ?? string.Empty;
        if (providerName.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            // Intento defaults to 1 and Creditos to 0. RepairAcademicHistoryAsync then renumbers
            // attempts and fills non-positive credits from the subject.
            var columns = new[]
            {
                ("CalificacionLiteral", "ALTER TABLE \"HistorialMaterias\" ADD COLUMN \"CalificacionLiteral\" TEXT NOT NULL DEFAULT '';"),
                ("PuntosCalidad", "ALTER TABLE \"HistorialMaterias\" ADD COLUMN \"PuntosCalidad\" TEXT NOT NULL DEFAULT '0';"),
                ("Creditos", "ALTER TABLE \"HistorialMaterias\" ADD COLUMN \"Creditos\" INTEGER NOT NULL DEFAULT 0;"),
                ("Intento", "ALTER TABLE \"HistorialMaterias\" ADD COLUMN \"Intento\" INTEGER NOT NULL DEFAULT 1;"),
                ("Observaciones", "ALTER TABLE \"HistorialMaterias\" ADD COLUMN \"Observaciones\" TEXT NOT NULL DEFAULT '';"),
                ("RegistradoPor", "ALTER TABLE \"HistorialMaterias\" ADD COLUMN \"RegistradoPor\" TEXT NOT NULL DEFAULT '';"),
                ("FechaCreacion", "ALTER TABLE \"HistorialMaterias\" ADD COLUMN \"FechaCreacion\" TEXT NOT NULL DEFAULT '2000-01-01 00:00:00';"),
                ("FechaCalificacion", "ALTER TABLE \"HistorialMaterias\" ADD COLUMN \"FechaCalificacion\" TEXT NULL;"),
                ("FechaActualizacion", "ALTER TABLE \"HistorialMaterias\" ADD COLUMN \"FechaActualizacion\" TEXT NULL;")
            };
            foreach (var (column, sql) in columns)
            {
                if (!await SqliteColumnExistsAsync("HistorialMaterias", column))
                    await _context.Database.ExecuteSqlRawAsync(sql);
            }

            // Runs after the column loop, so Intento exists before the second index names it.
            await _context.Database.ExecuteSqlRawAsync("""
CREATE INDEX IF NOT EXISTS "IX_HistorialMaterias_EstudianteId_PeriodoAcademicoId"
    ON "HistorialMaterias" ("EstudianteId", "PeriodoAcademicoId");
CREATE INDEX IF NOT EXISTS "IX_HistorialMaterias_EstudianteId_MateriaId_Intento"
    ON "HistorialMaterias" ("EstudianteId", "MateriaId", "Intento");
""");
        }
        else
        {
            await _context.Database.ExecuteSqlRawAsync("""
IF COL_LENGTH(N'HistorialMaterias', N'CalificacionLiteral') IS NULL
    ALTER TABLE [HistorialMaterias] ADD [CalificacionLiteral] nvarchar(5) NOT NULL CONSTRAINT [DF_HistorialMaterias_CalificacionLiteral] DEFAULT N'';
IF COL_LENGTH(N'HistorialMaterias', N'PuntosCalidad') IS NULL
    ALTER TABLE [HistorialMaterias] ADD [PuntosCalidad] decimal(8,2) NOT NULL CONSTRAINT [DF_HistorialMaterias_PuntosCalidad] DEFAULT 0;
IF COL_LENGTH(N'HistorialMaterias', N'Creditos') IS NULL
    ALTER TABLE [HistorialMaterias] ADD [Creditos] int NOT NULL CONSTRAINT [DF_HistorialMaterias_Creditos] DEFAULT 0;
IF COL_LENGTH(N'HistorialMaterias', N'Intento') IS NULL
    ALTER TABLE [HistorialMaterias] ADD [Intento] int NOT NULL CONSTRAINT [DF_HistorialMaterias_Intento] DEFAULT 1;
IF COL_LENGTH(N'HistorialMaterias', N'Observaciones') IS NULL
    ALTER TABLE [HistorialMaterias] ADD [Observaciones] nvarchar(1000) NOT NULL CONSTRAINT [DF_HistorialMaterias_Observaciones] DEFAULT N'';
IF COL_LENGTH(N'HistorialMaterias', N'RegistradoPor') IS NULL
    ALTER TABLE [HistorialMaterias] ADD [RegistradoPor] nvarchar(150) NOT NULL CONSTRAINT [DF_HistorialMaterias_RegistradoPor] DEFAULT N'';
IF COL_LENGTH(N'HistorialMaterias', N'FechaCreacion') IS NULL
    ALTER TABLE [HistorialMaterias] ADD [FechaCreacion] datetime2 NOT NULL CONSTRAINT [DF_HistorialMaterias_FechaCreacion] DEFAULT '2000-01-01';
IF COL_LENGTH(N'HistorialMaterias', N'FechaCalificacion') IS NULL
    ALTER TABLE [HistorialMaterias] ADD [FechaCalificacion] datetime2 NULL;
IF COL_LENGTH(N'HistorialMaterias', N'FechaActualizacion') IS NULL
    ALTER TABLE [HistorialMaterias] ADD [FechaActualizacion] datetime2 NULL;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_HistorialMaterias_EstudianteId_PeriodoAcademicoId' AND object_id = OBJECT_ID(N'[HistorialMaterias]'))
    CREATE INDEX [IX_HistorialMaterias_EstudianteId_PeriodoAcademicoId] ON [HistorialMaterias]([EstudianteId], [PeriodoAcademicoId]);
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_HistorialMaterias_EstudianteId_MateriaId_Intento' AND object_id = OBJECT_ID(N'[HistorialMaterias]'))
    CREATE INDEX [IX_HistorialMaterias_EstudianteId_MateriaId_Intento] ON [HistorialMaterias]([EstudianteId], [MateriaId], [Intento]);
""");
        }
    }

    /// <summary>
    /// Adds the invoice due date and the collection-contact, payment-agreement and
    /// agreement-installment tables. Both step 1 and step 5 call it, so every statement is guarded
    /// and the second call only re-runs checks.
    /// </summary>
    private async Task EnsureCollectionSchemaAsync()
    {
        var providerName = _context.Database.ProviderName ?? string.Empty;
        if (providerName.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            // Existing invoices receive the year-2000 default. RepairCollectionStructureAsync
            // replaces any due date before 2001.
            if (!await SqliteColumnExistsAsync("Facturas", "FechaVencimiento"))
            {
                await _context.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE \"Facturas\" ADD COLUMN \"FechaVencimiento\" TEXT NOT NULL DEFAULT '2000-01-01 00:00:00';");
            }

            // GestionesCobranza.FacturaId is nullable with SET NULL, so deleting an invoice keeps
            // its contact history. Agreements instead restrict invoice deletion, and their
            // installments are deleted with them.
            await _context.Database.ExecuteSqlRawAsync("""
CREATE INDEX IF NOT EXISTS "IX_Facturas_FechaVencimiento_Estado" ON "Facturas" ("FechaVencimiento", "Estado");

CREATE TABLE IF NOT EXISTS "GestionesCobranza" (
    "GestionCobranzaId" INTEGER NOT NULL CONSTRAINT "PK_GestionesCobranza" PRIMARY KEY AUTOINCREMENT,
    "EstudianteId" INTEGER NOT NULL,
    "FacturaId" INTEGER NULL,
    "FechaGestion" TEXT NOT NULL,
    "TipoContacto" TEXT NOT NULL,
    "Resultado" TEXT NOT NULL,
    "FechaCompromisoPago" TEXT NULL,
    "MontoCompromisoPago" TEXT NULL,
    "ProximaGestionFecha" TEXT NULL,
    "Observaciones" TEXT NOT NULL,
    "UsuarioId" INTEGER NULL,
    CONSTRAINT "FK_GestionesCobranza_Estudiantes_EstudianteId" FOREIGN KEY ("EstudianteId") REFERENCES "Estudiantes" ("EstudianteId") ON DELETE RESTRICT,
    CONSTRAINT "FK_GestionesCobranza_Facturas_FacturaId" FOREIGN KEY ("FacturaId") REFERENCES "Facturas" ("FacturaId") ON DELETE SET NULL,
    CONSTRAINT "FK_GestionesCobranza_Usuarios_UsuarioId" FOREIGN KEY ("UsuarioId") REFERENCES "Usuarios" ("UsuarioId") ON DELETE SET NULL
);
CREATE INDEX IF NOT EXISTS "IX_GestionesCobranza_EstudianteId_FechaGestion" ON "GestionesCobranza" ("EstudianteId", "FechaGestion");
CREATE INDEX IF NOT EXISTS "IX_GestionesCobranza_FacturaId" ON "GestionesCobranza" ("FacturaId");
CREATE INDEX IF NOT EXISTS "IX_GestionesCobranza_ProximaGestionFecha" ON "GestionesCobranza" ("ProximaGestionFecha");
CREATE INDEX IF NOT EXISTS "IX_GestionesCobranza_UsuarioId" ON "GestionesCobranza" ("UsuarioId");

CREATE TABLE IF NOT EXISTS "AcuerdosPago" (
    "AcuerdoPagoId" INTEGER NOT NULL CONSTRAINT "PK_AcuerdosPago" PRIMARY KEY AUTOINCREMENT,
    "NumeroAcuerdo" TEXT NOT NULL,
    "EstudianteId" INTEGER NOT NULL,
    "FacturaId" INTEGER NOT NULL,
    "FechaCreacion" TEXT NOT NULL,
    "FechaPrimeraCuota" TEXT NOT NULL,
    "Frecuencia" TEXT NOT NULL,
    "CantidadCuotas" INTEGER NOT NULL,
    "MontoAcordado" TEXT NOT NULL,
    "BalanceFacturaAlCrear" TEXT NOT NULL,
    "SaldoPendiente" TEXT NOT NULL,
    "Estado" TEXT NOT NULL,
    "Observaciones" TEXT NOT NULL,
    "FechaCancelacion" TEXT NULL,
    "MotivoCancelacion" TEXT NOT NULL,
    "UsuarioCreadorId" INTEGER NULL,
    "UsuarioCanceladorId" INTEGER NULL,
    CONSTRAINT "FK_AcuerdosPago_Estudiantes_EstudianteId" FOREIGN KEY ("EstudianteId") REFERENCES "Estudiantes" ("EstudianteId") ON DELETE RESTRICT,
    CONSTRAINT "FK_AcuerdosPago_Facturas_FacturaId" FOREIGN KEY ("FacturaId") REFERENCES "Facturas" ("FacturaId") ON DELETE RESTRICT,
    CONSTRAINT "FK_AcuerdosPago_Usuarios_UsuarioCreadorId" FOREIGN KEY ("UsuarioCreadorId") REFERENCES "Usuarios" ("UsuarioId"),
    CONSTRAINT "FK_AcuerdosPago_Usuarios_UsuarioCanceladorId" FOREIGN KEY ("UsuarioCanceladorId") REFERENCES "Usuarios" ("UsuarioId")
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_AcuerdosPago_NumeroAcuerdo" ON "AcuerdosPago" ("NumeroAcuerdo");
CREATE INDEX IF NOT EXISTS "IX_AcuerdosPago_EstudianteId" ON "AcuerdosPago" ("EstudianteId");
CREATE INDEX IF NOT EXISTS "IX_AcuerdosPago_FacturaId_Estado" ON "AcuerdosPago" ("FacturaId", "Estado");
CREATE INDEX IF NOT EXISTS "IX_AcuerdosPago_UsuarioCreadorId" ON "AcuerdosPago" ("UsuarioCreadorId");
CREATE INDEX IF NOT EXISTS "IX_AcuerdosPago_UsuarioCanceladorId" ON "AcuerdosPago" ("UsuarioCanceladorId");

CREATE TABLE IF NOT EXISTS "AcuerdosPagoCuotas" (
    "AcuerdoPagoCuotaId" INTEGER NOT NULL CONSTRAINT "PK_AcuerdosPagoCuotas" PRIMARY KEY AUTOINCREMENT,
    "AcuerdoPagoId" INTEGER NOT NULL,
    "NumeroCuota" INTEGER NOT NULL,
    "FechaVencimiento" TEXT NOT NULL,
    "Monto" TEXT NOT NULL,
    "MontoPagado" TEXT NOT NULL,
    "Estado" TEXT NOT NULL,
    "FechaUltimaActualizacion" TEXT NULL,
    CONSTRAINT "FK_AcuerdosPagoCuotas_AcuerdosPago_AcuerdoPagoId" FOREIGN KEY ("AcuerdoPagoId") REFERENCES "AcuerdosPago" ("AcuerdoPagoId") ON DELETE CASCADE
);
CREATE UNIQUE INDEX IF NOT EXISTS "IX_AcuerdosPagoCuotas_AcuerdoPagoId_NumeroCuota" ON "AcuerdosPagoCuotas" ("AcuerdoPagoId", "NumeroCuota");
CREATE INDEX IF NOT EXISTS "IX_AcuerdosPagoCuotas_FechaVencimiento_Estado" ON "AcuerdosPagoCuotas" ("FechaVencimiento", "Estado");
""");
        }
        else if (providerName.Contains("SqlServer", StringComparison.OrdinalIgnoreCase))
        {
            // Unlike the indexes nested in table blocks, the invoice index has its own sys.indexes
            // check, so it is added to an existing Facturas table as well.
            await _context.Database.ExecuteSqlRawAsync("""
IF COL_LENGTH(N'Facturas', N'FechaVencimiento') IS NULL
    ALTER TABLE [Facturas] ADD [FechaVencimiento] datetime2 NOT NULL CONSTRAINT [DF_Facturas_FechaVencimiento] DEFAULT '2000-01-01';
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_Facturas_FechaVencimiento_Estado' AND object_id = OBJECT_ID(N'[Facturas]'))
    CREATE INDEX [IX_Facturas_FechaVencimiento_Estado] ON [Facturas]([FechaVencimiento], [Estado]);

IF OBJECT_ID(N'[GestionesCobranza]', N'U') IS NULL
BEGIN
    CREATE TABLE [GestionesCobranza] (
        [GestionCobranzaId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_GestionesCobranza] PRIMARY KEY,
        [EstudianteId] int NOT NULL,
        [FacturaId] int NULL,
        [FechaGestion] datetime2 NOT NULL,
        [TipoContacto] nvarchar(30) NOT NULL,
        [Resultado] nvarchar(50) NOT NULL,
        [FechaCompromisoPago] datetime2 NULL,
        [MontoCompromisoPago] decimal(18,2) NULL,
        [ProximaGestionFecha] datetime2 NULL,
        [Observaciones] nvarchar(1200) NOT NULL,
        [UsuarioId] int NULL,
        CONSTRAINT [FK_GestionesCobranza_Estudiantes_EstudianteId] FOREIGN KEY ([EstudianteId]) REFERENCES [Estudiantes]([EstudianteId]),
        CONSTRAINT [FK_GestionesCobranza_Facturas_FacturaId] FOREIGN KEY ([FacturaId]) REFERENCES [Facturas]([FacturaId]) ON DELETE SET NULL,
        CONSTRAINT [FK_GestionesCobranza_Usuarios_UsuarioId] FOREIGN KEY ([UsuarioId]) REFERENCES [Usuarios]([UsuarioId]) ON DELETE SET NULL
    );
    CREATE INDEX [IX_GestionesCobranza_EstudianteId_FechaGestion] ON [GestionesCobranza]([EstudianteId], [FechaGestion]);
    CREATE INDEX [IX_GestionesCobranza_FacturaId] ON [GestionesCobranza]([FacturaId]);
    CREATE INDEX [IX_GestionesCobranza_ProximaGestionFecha] ON [GestionesCobranza]([ProximaGestionFecha]);
    CREATE INDEX [IX_GestionesCobranza_UsuarioId] ON [GestionesCobranza]([UsuarioId]);
END;

IF OBJECT_ID(N'[AcuerdosPago]', N'U') IS NULL
BEGIN
    CREATE TABLE [AcuerdosPago] (
        [AcuerdoPagoId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_AcuerdosPago] PRIMARY KEY,
        [NumeroAcuerdo] nvarchar(50) NOT NULL,
        [EstudianteId] int NOT NULL,
        [FacturaId] int NOT NULL,
        [FechaCreacion] datetime2 NOT NULL,
        [FechaPrimeraCuota] datetime2 NOT NULL,
        [Frecuencia] nvarchar(20) NOT NULL,
        [CantidadCuotas] int NOT NULL,
        [MontoAcordado] decimal(18,2) NOT NULL,
        [BalanceFacturaAlCrear] decimal(18,2) NOT NULL,
        [SaldoPendiente] decimal(18,2) NOT NULL,
        [Estado] nvarchar(30) NOT NULL,
        [Observaciones] nvarchar(1000) NOT NULL,
        [FechaCancelacion] datetime2 NULL,
        [MotivoCancelacion] nvarchar(500) NOT NULL,
        [UsuarioCreadorId] int NULL,
        [UsuarioCanceladorId] int NULL,
        CONSTRAINT [FK_AcuerdosPago_Estudiantes_EstudianteId] FOREIGN KEY ([EstudianteId]) REFERENCES [Estudiantes]([EstudianteId]),
        CONSTRAINT [FK_AcuerdosPago_Facturas_FacturaId] FOREIGN KEY ([FacturaId]) REFERENCES [Facturas]([FacturaId]),
        CONSTRAINT [FK_AcuerdosPago_Usuarios_UsuarioCreadorId] FOREIGN KEY ([UsuarioCreadorId]) REFERENCES [Usuarios]([UsuarioId]),
        CONSTRAINT [FK_AcuerdosPago_Usuarios_UsuarioCanceladorId] FOREIGN KEY ([UsuarioCanceladorId]) REFERENCES [Usuarios]([UsuarioId])
    );
    CREATE UNIQUE INDEX [IX_AcuerdosPago_NumeroAcuerdo] ON [AcuerdosPago]([NumeroAcuerdo]);
    CREATE INDEX [IX_AcuerdosPago_EstudianteId] ON [AcuerdosPago]([EstudianteId]);
    CREATE INDEX [IX_AcuerdosPago_FacturaId_Estado] ON [AcuerdosPago]([FacturaId], [Estado]);
    CREATE INDEX [IX_AcuerdosPago_UsuarioCreadorId] ON [AcuerdosPago]([UsuarioCreadorId]);
    CREATE INDEX [IX_AcuerdosPago_UsuarioCanceladorId] ON [AcuerdosPago]([UsuarioCanceladorId]);
END;

IF OBJECT_ID(N'[AcuerdosPagoCuotas]', N'U') IS NULL
BEGIN
    CREATE TABLE [AcuerdosPagoCuotas] (
        [AcuerdoPagoCuotaId] int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_AcuerdosPagoCuotas] PRIMARY KEY,
        [AcuerdoPagoId] int NOT NULL,
        [NumeroCuota] int NOT NULL,
        [FechaVencimiento] datetime2 NOT NULL,
        [Monto] decimal(18,2) NOT NULL,
        [MontoPagado] decimal(18,2) NOT NULL,
        [Estado] nvarchar(30) NOT NULL,
        [FechaUltimaActualizacion] datetime2 NULL,
        CONSTRAINT [FK_AcuerdosPagoCuotas_AcuerdosPago_AcuerdoPagoId] FOREIGN KEY ([AcuerdoPagoId]) REFERENCES [AcuerdosPago]([AcuerdoPagoId]) ON DELETE CASCADE
    );
    CREATE UNIQUE INDEX [IX_AcuerdosPagoCuotas_AcuerdoPagoId_NumeroCuota] ON [AcuerdosPagoCuotas]([AcuerdoPagoId], [NumeroCuota]);
    CREATE INDEX [IX_AcuerdosPagoCuotas_FechaVencimiento_Estado] ON [AcuerdosPagoCuotas]([FechaVencimiento], [Estado]);
END;
""");
        }
    }

    /// <summary>
    /// Loads every invoice, contact record, and agreement with its installments into the context.
    /// It corrects them in memory and writes everything in one save inside step 5's transaction.
    /// </summary>
    private async Task RepairCollectionStructureAsync()
    {
        foreach (var factura in await _context.Facturas.ToListAsync())
        {
            // A due date before 2001, as the schema default is, or one earlier than the issue
            // date, becomes the issue date plus 30 days. An invoice issued on the 10th of a 31-day
            // month therefore falls due on the 9th of the next month. Any other due date is kept.
            if (factura.FechaVencimiento.Year < 2001 || factura.FechaVencimiento.Date < factura.Fecha.Date)
                factura.FechaVencimiento = factura.Fecha.Date.AddDays(30);
        }

        foreach (var gestion in await _context.GestionesCobranza.ToListAsync())
        {
            // Blank contact types and results fall back to fixed labels, and non-blank values are
            // only trimmed.
            gestion.TipoContacto = string.IsNullOrWhiteSpace(gestion.TipoContacto) ? "Llamada" : gestion.TipoContacto.Trim();
            gestion.Resultado = string.IsNullOrWhiteSpace(gestion.Resultado) ? "Contactado" : gestion.Resultado.Trim();
            gestion.Observaciones ??= string.Empty;
            // A zero or negative promised amount becomes null. The is > 0m pattern is also false
            // for null, so null stays null.
            gestion.MontoCompromisoPago = gestion.MontoCompromisoPago is > 0m ? gestion.MontoCompromisoPago : null;
        }

        foreach (var acuerdo in await _context.AcuerdosPago.Include(x => x.Cuotas).ToListAsync())
        {
            // String patterns compare case-sensitively, so a lowercase value is not matched and is
            // rewritten to the default label. Unknown frequencies and states are replaced rather
            // than rejected.
            acuerdo.Frecuencia = acuerdo.Frecuencia is "Semanal" or "Quincenal" or "Mensual" ? acuerdo.Frecuencia : "Mensual";
            acuerdo.Estado = acuerdo.Estado is "Activo" or "Mora" or "Pagado" or "Cancelado" ? acuerdo.Estado : "Activo";
            acuerdo.Observaciones ??= string.Empty;
            acuerdo.MotivoCancelacion ??= string.Empty;
            // MontoAcordado is raised to zero first because it is the upper bound of the clamp two
            // lines down, and Math.Clamp throws when the maximum is below the minimum. With 1000
            // agreed, a pending balance of 1200 becomes 1000 and one of -50 becomes 0.
            acuerdo.MontoAcordado = Math.Max(0m, acuerdo.MontoAcordado);
            // A non-positive opening invoice balance falls back to the agreed amount.
            acuerdo.BalanceFacturaAlCrear = acuerdo.BalanceFacturaAlCrear > 0m ? acuerdo.BalanceFacturaAlCrear : acuerdo.MontoAcordado;
            acuerdo.SaldoPendiente = Math.Clamp(acuerdo.SaldoPendiente, 0m, acuerdo.MontoAcordado);
            // The count is reset to the number of installment rows loaded, with 1 as the floor for
            // an agreement that has none.
            acuerdo.CantidadCuotas = Math.Max(1, acuerdo.Cuotas.Count);
            foreach (var cuota in acuerdo.Cuotas)
            {
                // Same order as above: Monto is floored at zero before it serves as the clamp's
                // upper bound, so 350 paid on a 300 installment is cut to 300. The state is only
                // restricted to known labels and is not derived from the amounts.
                cuota.Monto = Math.Max(0m, cuota.Monto);
                cuota.MontoPagado = Math.Clamp(cuota.MontoPagado, 0m, cuota.Monto);
                cuota.Estado = cuota.Estado is "Pendiente" or "Parcial" or "Pagada" or "Vencida" ? cuota.Estado : "Pendiente";
            }
        }

        await _context.SaveChangesAsync();
    }

    private async Task<bool> SqliteColumnExistsAsync(string tableName, string columnName)
    {
        var connection = _context.Database.GetDbConnection();
        // Same open/close rule as ReadAppliedMigrationIdsAsync. Inside a step the connection is
        // already open, so it is never closed under the active transaction.
        var mustClose = connection.State != System.Data.ConnectionState.Open;
        if (mustClose) await connection.OpenAsync();
        try
        {
            await using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite refuses to execute a command on a connection with a pending
            // transaction unless the command is given that transaction. Inside a step, the
            // context's transaction is therefore attached here.
            if (_context.Database.CurrentTransaction is not null)
                command.Transaction = _context.Database.CurrentTransaction.GetDbTransaction();

            // SQLite imposibilita parámetros en PRAGMA. El nombre de tabla es fijo de esta migración.
            var safeTableName = tableName.Replace("\"", "\"\"");
            command.CommandText = $"PRAGMA table_info(\"{safeTableName}\");";
            await using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Column 1 of each table_info row holds the column name, and column 0 holds its
                // position.
                if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        finally
        {
            if (mustClose) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Recomputes each career's credit total from its active subjects, one sum query per career,
    /// and leaves a single academic period active. Inactive subjects do not count toward the total.
    /// </summary>
    private async Task RepairAcademicStructureAsync()
    {
        var careers = await _context.Carreras.ToListAsync();
        foreach (var career in careers)
        {
            // The cast to int? makes the sum over an empty set come back as null instead of
            // failing, and ?? turns it into 0 for a career with no active subjects.
            career.TotalCreditos = (await _context.Materias
                .Where(x => x.CarreraId == career.CarreraId && x.Activa)
                .SumAsync(x => (int?)x.Creditos)) ?? 0;
        }

        // Keeps the active period with the latest start date, breaking ties by the higher ID, and
        // deactivates the rest. With three active periods, two are switched off. With none or one
        // active, Skip(1) leaves nothing to change.
        foreach (var old in (await _context.PeriodosAcademicos
                     .Where(x => x.Activo)
                     .OrderByDescending(x => x.FechaInicio)
                     .ThenByDescending(x => x.PeriodoAcademicoId)
                     .ToListAsync())
                 .Skip(1))
        {
            old.Activo = false;
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Closes all but the newest open cash session, then recomputes every non-annulled invoice's
    /// balance and state from its payments, and saves once inside step 1's transaction.
    /// </summary>
    private async Task RepairFinancialStructureAsync()
    {
        // Estado must equal Abierta exactly. The session with the newest opening time, then the
        // highest ID, stays open, and every other open session is closed.
        foreach (var session in (await _context.CajasSesiones
                     .Where(x => x.Estado == "Abierta")
                     .OrderByDescending(x => x.FechaApertura)
                     .ThenByDescending(x => x.CajaSesionId)
                     .ToListAsync())
                 .Skip(1))
        {
            session.Estado = "Cerrada";
            session.FechaCierre ??= session.FechaApertura;
            // Expected cash is reset to the opening amount, and a missing count defaults to it as
            // well. A session opened with 500 and never counted closes with a difference of 0; one
            // counted at 450 closes with -50.
            session.MontoEsperado = session.MontoInicial;
            session.MontoContado ??= session.MontoInicial;
            session.Diferencia = session.MontoContado.Value - session.MontoEsperado;
            session.ObservacionCierre = "Cierre automático por reparación de sesiones duplicadas.";
        }

        // Invoices load with their payments and each payment's annulment. Annulled invoices are
        // filtered out afterwards in memory, so they are loaded but never changed.
        foreach (var invoice in (await _context.Facturas
                     .Include(x => x.Pagos)
                     .ThenInclude(x => x.Anulacion)
                     .ToListAsync())
                 .Where(x => x.Estado != "Anulada"))
        {
            // Payments that have an annulment row do not count toward the amount paid.
            var effectivePaid = invoice.Pagos
                .Where(x => x.Anulacion is null)
                .Sum(x => x.Monto);
            // With a total of 1000 and payments of 300 and 200, the 200 one annulled, 300 counts
            // as paid, the balance is 700 and the state is Parcial. Overpayment floors the balance
            // at 0 and gives Pagada. A total of 0 is Pagada even with no payments.
            invoice.BalancePendiente = Math.Max(0m, invoice.Total - effectivePaid);
            invoice.Estado = invoice.BalancePendiente <= 0m ? "Pagada" : effectivePaid > 0m ? "Parcial" : "Pendiente";
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Installment states are set first because the credit's state is read from them afterwards.
    /// All changes are saved in one call inside step 2's transaction.
    /// </summary>
    private async Task RepairCreditStructureAsync()
    {
        var credits = await _context.CreditosEstudiantiles
            .Include(x => x.Cuotas)
            .ToListAsync();

        var today = DateTime.Today;
        // Only credits in Activo, Mora or Pagado are recomputed. Credits in any other state keep
        // their stored figures and installments.
        foreach (var credit in credits.Where(x => x.Estado is "Activo" or "Mora" or "Pagado"))
        {
            foreach (var installment in credit.Cuotas)
            {
                // Each paid part is clamped into zero through the amount due, so a recorded
                // interest overpayment is cut back to the interest due.
                installment.CapitalPagado = Math.Clamp(installment.CapitalPagado, 0m, installment.Capital);
                installment.InteresPagado = Math.Clamp(installment.InteresPagado, 0m, installment.Interes);
                installment.MoraPagada = Math.Clamp(installment.MoraPagada, 0m, installment.MoraGenerada);

                // principalOutstanding combines unpaid capital and interest, while late charges
                // are tracked separately. An installment is Pagada only when both are zero.
                var principalOutstanding = Math.Max(0m, installment.Capital + installment.Interes - installment.CapitalPagado - installment.InteresPagado);
                var moraOutstanding = Math.Max(0m, installment.MoraGenerada - installment.MoraPagada);
                // Being past due outranks a partial payment. Capital 800 and interest 200 with 800
                // and 100 paid, due yesterday, leaves 100 owed and gives Vencida, not Parcial.
                // Only dates are compared, so an installment due today is not yet Vencida.
                installment.Estado = principalOutstanding <= 0m && moraOutstanding <= 0m
                    ? "Pagada"
                    : installment.FechaVencimiento.Date < today
                        ? "Vencida"
                        : installment.CapitalPagado + installment.InteresPagado + installment.MoraPagada > 0m
                            ? "Parcial"
                            : "Pendiente";
            }

            // CapitalPendiente counts unpaid capital only, while SaldoPendiente adds unpaid
            // interest and late charges. For the installment above, pending capital is 0 and the
            // balance is 100.
            credit.CapitalPendiente = credit.Cuotas.Sum(x => Math.Max(0m, x.Capital - x.CapitalPagado));
            credit.SaldoPendiente = credit.Cuotas.Sum(x =>
                Math.Max(0m, x.Capital + x.Interes - x.CapitalPagado - x.InteresPagado) +
                Math.Max(0m, x.MoraGenerada - x.MoraPagada));
            // A credit with no installments sums to 0 and becomes Pagado. Otherwise, any Vencida
            // installment puts the credit in Mora.
            credit.Estado = credit.SaldoPendiente <= 0m
                ? "Pagado"
                : credit.Cuotas.Any(x => x.Estado == "Vencida")
                    ? "Mora"
                    : "Activo";
            // Stamped with local time even when nothing else about that credit changed.
            credit.FechaActualizacion = DateTime.Now;
        }

        await _context.SaveChangesAsync();
    }

    private async Task RepairBenefitsStructureAsync()
    {
        // Ordering by ID makes the lowest ID keep a contested code, so reruns produce the same
        // codes.
        var benefits = await _context.BecasDescuentos.OrderBy(x => x.BecaDescuentoId).ToListAsync();
        var usedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var benefit in benefits)
        {
            // Codes are trimmed and upper-cased, and the set of used codes also ignores case.
            var normalizedCode = benefit.Codigo?.Trim().ToUpperInvariant() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedCode) || !usedCodes.Add(normalizedCode))
            {
                // A blank or already-used code becomes BEN- plus the ID padded to four digits,
                // counting up until a free code is found. If IDs 3 and 7 both hold " promo", ID 3
                // keeps PROMO and ID 7 becomes BEN-0007. Generated codes enter the set too, so a
                // later row whose own code equals one of them is renamed. IDs of five or more
                // digits print unpadded.
                var sequence = Math.Max(1, benefit.BecaDescuentoId);
                do { normalizedCode = $"BEN-{sequence++:0000}"; } while (!usedCodes.Add(normalizedCode));
                benefit.Codigo = normalizedCode;
            }
            else
            {
                benefit.Codigo = normalizedCode;
            }

            // A blank name is built from the already-final code, for example Beneficio BEN-0007.
            benefit.Nombre = string.IsNullOrWhiteSpace(benefit.Nombre) ? "Beneficio " + benefit.Codigo : benefit.Nombre.Trim();
            benefit.Descripcion ??= string.Empty;
            benefit.TipoBeneficio = benefit.TipoBeneficio is "Beca" or "Descuento" or "Convenio" ? benefit.TipoBeneficio : "Beca";
            // An unknown modality is inferred from the percentage before the clamp below: a
            // positive percentage means Porcentaje, anything else means Monto fijo.
            benefit.Modalidad = benefit.Modalidad is "Porcentaje" or "Monto fijo" ? benefit.Modalidad : benefit.Porcentaje > 0m ? "Porcentaje" : "Monto fijo";
            // Percentages outside zero through 100 are pulled in, so 120 becomes 100 and -5
            // becomes 0.
            benefit.Porcentaje = Math.Clamp(benefit.Porcentaje, 0m, 100m);
            benefit.MontoFijo = Math.Max(0m, benefit.MontoFijo);
            // A zero or negative maximum becomes null.
            benefit.MontoMaximo = benefit.MontoMaximo is > 0m ? benefit.MontoMaximo : null;
            // A start date before 2001, such as the column's year-2000 default, becomes today; any
            // other start keeps its date and loses its time of day. An end date before the start
            // is moved up to the start.
            benefit.FechaInicio = benefit.FechaInicio.Year < 2001 ? DateTime.Today : benefit.FechaInicio.Date;
            if (benefit.FechaFin.HasValue && benefit.FechaFin.Value.Date < benefit.FechaInicio.Date)
                benefit.FechaFin = benefit.FechaInicio.Date;
            // Non-positive beneficiary limits become null, and per-student use limits are raised
            // to at least 1.
            benefit.LimiteBeneficiarios = benefit.LimiteBeneficiarios is > 0 ? benefit.LimiteBeneficiarios : null;
            benefit.LimiteUsosPorEstudiante = Math.Max(1, benefit.LimiteUsosPorEstudiante);
            if (benefit.FechaCreacion.Year < 2001) benefit.FechaCreacion = DateTime.Now;
        }

        foreach (var assignment in await _context.BecasAsignaciones.ToListAsync())
        {
            // Assignments only have their state restricted to the four known labels, with
            // Pendiente as the fallback, and their null text fields emptied.
            assignment.Estado = assignment.Estado is "Pendiente" or "Aprobada" or "Rechazada" or "Cancelada" ? assignment.Estado : "Pendiente";
            assignment.MotivoSolicitud ??= string.Empty;
            assignment.Observaciones ??= string.Empty;
            assignment.MotivoResolucion ??= string.Empty;
        }

        foreach (var application in await _context.BecasAplicaciones.ToListAsync())
        {
            // Application amounts are floored at zero, and any state other than Revertida,
            // including null, becomes Aplicada.
            application.MontoAplicado = Math.Max(0m, application.MontoAplicado);
            application.Estado = application.Estado == "Revertida" ? "Revertida" : "Aplicada";
            application.MotivoReversion ??= string.Empty;
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Renumbers attempts, fills in credits and dates, derives states and letter grades, then
    /// recomputes every student's cumulative index from the same in-memory list. The index
    /// therefore reflects the corrected rows, and everything is saved in one call.
    /// </summary>
    private async Task RepairAcademicHistoryAsync()
    {
        // This ordering sets the attempt numbers. Within each student and subject, rows sort by
        // their period's start date, with rows without a period first, then by ID.
        var histories = await _context.HistorialMaterias
            .Include(x => x.Materia)
            .Include(x => x.PeriodoAcademico)
            .OrderBy(x => x.EstudianteId)
            .ThenBy(x => x.MateriaId)
            .ThenBy(x => x.PeriodoAcademico != null ? x.PeriodoAcademico.FechaInicio : DateTime.MinValue)
            .ThenBy(x => x.HistorialMateriaId)
            .ToListAsync();

        // GroupBy in LINQ to Objects keeps the source order inside each group, so attempt 1 goes
        // to the earliest row.
        foreach (var group in histories.GroupBy(x => (x.EstudianteId, x.MateriaId)))
        {
            var attempt = 1;
            foreach (var history in group)
            {
                history.Intento = attempt++;
                // Only a non-positive credit count is replaced, by the subject's credits, or by 0
                // when the subject is not loaded.
                history.Creditos = history.Creditos > 0 ? history.Creditos : Math.Max(0, history.Materia?.Creditos ?? 0);
                history.Observaciones ??= string.Empty;
                history.RegistradoPor ??= string.Empty;
                // A creation date before 2001 becomes the period's start date, or the current time
                // when the row has no period.
                if (history.FechaCreacion.Year < 2001)
                    history.FechaCreacion = history.PeriodoAcademico?.FechaInicio ?? DateTime.Now;

                // An unknown state is derived from the grade: no grade gives Inscrita, 70 or more
                // gives Aprobada, and below 70 gives Reprobada. A derived Reprobada row scored 65
                // still gets D and 1.00 point per credit from the scale.
                if (history.Estado is not ("Inscrita" or "En curso" or "Aprobada" or "Retirada" or "Reprobada" or "Incompleta" or "Anulada"))
                    history.Estado = history.Calificacion is null ? "Inscrita" : history.Calificacion >= 70m ? "Aprobada" : "Reprobada";

                // Graded rows are clamped into zero through 100 and scored: 87 on 3 credits gives
                // B+ and 3.50 × 3 = 10.50 quality points. An Aprobada or Reprobada row with no
                // grade matches none of these branches and keeps its stored literal and points.
                if (history.Calificacion is not null && history.Estado is "Aprobada" or "Reprobada")
                {
                    var score = Math.Clamp(history.Calificacion.Value, 0m, 100m);
                    history.Calificacion = score;
                    var (literal, points) = ResolveAcademicScale(score);
                    history.CalificacionLiteral = literal;
                    history.PuntosCalidad = Math.Round(points * history.Creditos, 2);
                    // The grading date is set only when missing, using the creation date fixed
                    // above.
                    history.FechaCalificacion ??= history.FechaCreacion;
                }
                else if (history.Estado == "Retirada")
                {
                    history.Calificacion = null;
                    history.CalificacionLiteral = "R";
                    history.PuntosCalidad = 0m;
                }
                else if (history.Estado == "Incompleta")
                {
                    history.Calificacion = null;
                    history.CalificacionLiteral = "I";
                    history.PuntosCalidad = 0m;
                }
                else if (history.Estado is "Inscrita" or "En curso" or "Anulada")
                {
                    history.Calificacion = null;
                    history.CalificacionLiteral = string.Empty;
                    history.PuntosCalidad = 0m;
                }
            }
        }

        foreach (var student in await _context.Estudiantes.ToListAsync())
        {
            // Students with no graded rows get index 0. Rows in any state other than Aprobada or
            // Reprobada add neither credits nor points.
            var graded = histories
                .Where(x => x.EstudianteId == student.EstudianteId && x.Estado is "Aprobada" or "Reprobada")
                .ToList();
            var credits = graded.Sum(x => Math.Max(0, x.Creditos));
            var points = graded.Sum(x => Math.Max(0m, x.PuntosCalidad));
            // A on 3 credits (12.00) and C on 4 credits (8.00) give 20 / 7 = 2.857, stored as
            // 2.86. Math.Round defaults to rounding half to even, so 2.125 would be stored as
            // 2.12. The clamp keeps the index within zero through 4.
            student.IndiceAcademico = credits <= 0 ? 0m : Math.Clamp(Math.Round(points / credits, 2), 0m, 4m);
        }

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Maps a score to a letter and points per credit using inclusive lower bounds checked from the
    /// top: 90 is A, 89.99 is B+, 60 is D and 59.99 is F. The caller clamps the score into zero
    /// through 100 before calling.
    /// </summary>
    private static (string Literal, decimal Points) ResolveAcademicScale(decimal score)
    {
        return score switch
        {
            >= 90m => ("A", 4.00m),
            >= 85m => ("B+", 3.50m),
            >= 80m => ("B", 3.00m),
            >= 75m => ("C+", 2.50m),
            >= 70m => ("C", 2.00m),
            >= 60m => ("D", 1.00m),
            _ => ("F", 0.00m)
        };
    }
}
