/*
 * Builds a health report for the running application by running six checks one after another:
 * database connection and SQLite integrity, recorded schema migrations, the personal profile and
 * its curriculum, the academic route, backups, and write access to the local storage folder. Each
 * check adds area, status and detail items to the shared report through Add. The checks catch
 * exceptions inside their own try blocks, so a failure becomes a report item and the remaining
 * checks still run. Errors are usually flagged critical and warnings are not. The report's Items
 * list is the only state the checks share.
 */
using System.Data;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Runtime;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed class ProductionDiagnosticsService : IProductionDiagnosticsService
{
    private readonly AppDbContext _context;
    private readonly IPersonalBackupService _backup;
    private readonly IRutaAcademicaService _route;
    public ProductionDiagnosticsService(AppDbContext context, IPersonalBackupService backup, IRutaAcademicaService route)
    { _context = context; _backup = backup; _route = route; }

    public async Task<ProductionDiagnosticsReportDto> RunAsync()
    {
        var report = new ProductionDiagnosticsReportDto { GeneratedUtc = DateTime.UtcNow, Version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.16.0" };
        // The checks are awaited one at a time because they share one DbContext, and EF Core does
        // not allow concurrent operations on a context. This order is also the order of items in
        // the report.
        await CheckDatabaseAsync(report); await CheckSchemaMigrationsAsync(report); await CheckPersonalDataAsync(report);
        await CheckAcademicRouteAsync(report); await CheckBackupAsync(report); await CheckStorageAsync(report);
        return report;
    }

    private async Task CheckDatabaseAsync(ProductionDiagnosticsReportDto report)
    {
        try
        {
            // A failed connection records one critical error, and the early return skips the
            // provider and integrity checks.
            if (!await _context.Database.CanConnectAsync()) { Add(report, "Base de datos", "Error", "No fue posible abrir la base de datos configurada.", true); return; }
            var provider = _context.Database.ProviderName ?? "Proveedor desconocido";
            Add(report, "Base de datos", "Correcto", $"Conexión disponible mediante {provider}.");
            if (provider.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
            {
                // The connection is opened only if it is not already open, and the finally block
                // closes only a connection opened here. A connection EF already holds open stays
                // open.
                var connection = _context.Database.GetDbConnection(); var closeAfter = connection.State != ConnectionState.Open;
                if (closeAfter) await connection.OpenAsync();
                try
                {
                    await using var command = connection.CreateCommand(); command.CommandText = "PRAGMA quick_check;";
                    // quick_check returns the single row "ok" when it passes. Any other text,
                    // including an empty string from a null scalar, is reported as a critical
                    // error.
                    var result = Convert.ToString(await command.ExecuteScalarAsync()) ?? string.Empty;
                    if (string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase)) Add(report, "Integridad SQLite", "Correcto", "La comprobación rápida de integridad devolvió OK.");
                    else Add(report, "Integridad SQLite", "Error", $"SQLite informó: {result}", true);
                }
                finally { if (closeAfter) await connection.CloseAsync(); }
            }
        }
        catch (Exception ex) { Add(report, "Base de datos", "Error", Clean(ex.Message), true); }
    }

    private async Task CheckSchemaMigrationsAsync(ProductionDiagnosticsReportDto report)
    {
        try
        {
            // The expected IDs are fixed in code. Only expected-minus-applied is checked, so extra
            // IDs in the history table are ignored. If the table holds only the first five IDs,
            // missing is ["0006-personal-profile-owner"].
            var expected = new[] { "0001-financial-schema", "0002-credit-schema", "0003-benefits-schema", "0004-academic-history-schema", "0005-collections-schema", "0006-personal-profile-owner" };
            var applied = await _context.SchemaMigrationHistories.AsNoTracking().Select(x => x.MigrationId).ToListAsync();
            var missing = expected.Except(applied, StringComparer.OrdinalIgnoreCase).ToArray();
            if (missing.Length == 0) Add(report, "Migraciones", "Correcto", $"Las {expected.Length} migraciones versionadas están certificadas.");
            else Add(report, "Migraciones", "Error", "Faltan migraciones: " + string.Join(", ", missing), true);
        }
        catch (Exception ex) { Add(report, "Migraciones", "Error", Clean(ex.Message), true); }
    }

    private async Task CheckPersonalDataAsync(ProductionDiagnosticsReportDto report)
    {
        try
        {
            // Zero profiles gives a warning, one is correct, and two or more give a warning. None
            // of these is critical.
            var profileCount = await _context.Estudiantes.AsNoTracking().CountAsync();
            if (profileCount == 0) Add(report, "Perfil personal", "Advertencia", "Todavía no existe un perfil universitario.");
            else if (profileCount == 1) Add(report, "Perfil personal", "Correcto", "Existe un único perfil universitario personal.");
            else Add(report, "Perfil personal", "Advertencia", $"Existen {profileCount} perfiles. GARVERIA está diseñado para uso unipersonal.");

            // If no ID resolves or the student row is not found, the return below ends the check
            // without adding further items.
            var personalId = await PersonalProfileResolver.ResolveIdAsync(_context, false);
            var student = personalId is null ? null : await _context.Estudiantes.AsNoTracking().Where(x => x.EstudianteId == personalId.Value).Select(x => new { x.EstudianteId, x.CarreraId }).FirstOrDefaultAsync();
            if (student is null) return;
            // This reads the owner ID from the configuration row with the lowest key. With no
            // rows, FirstOrDefault yields the default value, which fails the comparison and
            // produces a warning.
            var configured = await _context.ConfiguracionesSistema.AsNoTracking().OrderBy(x => x.ConfiguracionSistemaId).Select(x => x.PerfilPersonalEstudianteId).FirstOrDefaultAsync();
            if (configured == student.EstudianteId) Add(report, "Propietario personal", "Correcto", "El perfil principal está identificado de forma explícita.");
            else Add(report, "Propietario personal", "Advertencia", "El perfil principal todavía no está fijado en la configuración.");

            var subjectCount = await _context.Materias.AsNoTracking().CountAsync(x => x.CarreraId == student.CarreraId && x.Activa);
            // The cast to int? lets SUM over zero rows come back as null instead of throwing, and
            // GetValueOrDefault turns that into 0 credits.
            var credits = (await _context.Materias.AsNoTracking().Where(x => x.CarreraId == student.CarreraId && x.Activa).SumAsync(x => (int?)x.Creditos)).GetValueOrDefault();
            if (subjectCount == 0) Add(report, "Pensum", "Advertencia", "La carrera personal todavía no tiene materias activas registradas.");
            else Add(report, "Pensum", "Correcto", $"Pensum cargado con {subjectCount} materias y {credits} créditos.");

            // This self-reference test runs over every prerequisite row, not only those for the
            // student's career.
            if (await _context.MateriaPrerrequisitos.AsNoTracking().AnyAsync(x => x.MateriaId == x.PrerrequisitoMateriaId)) Add(report, "Prerrequisitos", "Error", "Se detectó una materia configurada como prerrequisito de sí misma.", true);
            else Add(report, "Prerrequisitos", "Correcto", "No existen autorreferencias de prerrequisitos.");

            // Unlike the pensum count, this list includes inactive subjects. Prerequisites that
            // belong to another career still become graph edges.
            var subjects = await _context.Materias.AsNoTracking().Where(x => x.CarreraId == student.CarreraId).Select(x => x.MateriaId).ToListAsync();
            var relations = await _context.MateriaPrerrequisitos.AsNoTracking().Where(x => subjects.Contains(x.MateriaId)).Select(x => new { SubjectId = x.MateriaId, PrerequisiteId = x.PrerrequisitoMateriaId }).ToListAsync();
            if (HasCycle(relations.Select(x => (x.SubjectId, x.PrerequisiteId)).ToList())) Add(report, "Prerrequisitos", "Error", "Se detectó un ciclo en la cadena de prerrequisitos.", true);
            else Add(report, "Mapa académico", "Correcto", "La cadena de prerrequisitos no contiene ciclos.");
        }
        catch (Exception ex) { Add(report, "Datos personales", "Error", Clean(ex.Message), true); }
    }

    private async Task CheckAcademicRouteAsync(ProductionDiagnosticsReportDto report)
    {
        try
        {
            // An error is recorded if either TotalMaterias or Materias.Count differs from the
            // active count. Example: 40 active subjects and a route listing 38 gives a critical
            // error.
            var route = await _route.ObtenerRutaAsync(15, 5);
            if (!route.TienePerfil) Add(report, "Ruta académica", "Advertencia", "Crea el perfil personal para activar las recomendaciones.");
            else
            {
                var personalId = await PersonalProfileResolver.ResolveIdAsync(_context, false);
                // Projecting to int? makes a missing student row come back as null rather than 0,
                // so the warning below fires.
                var careerId = personalId.HasValue ? await _context.Estudiantes.AsNoTracking().Where(x => x.EstudianteId == personalId.Value).Select(x => (int?)x.CarreraId).FirstOrDefaultAsync() : null;
                if (careerId is null) Add(report, "Ruta académica", "Advertencia", "No existe una carrera asociada al perfil personal.");
                else
                {
                    var activeSubjects = await _context.Materias.AsNoTracking().CountAsync(x => x.CarreraId == careerId.Value && x.Activa);
                    if (route.TotalMaterias != activeSubjects || route.Materias.Count != activeSubjects) Add(report, "Ruta académica", "Error", $"El pensum tiene {activeSubjects} materias activas, pero la ruta muestra {route.Materias.Count}.", true);
                    else Add(report, "Ruta académica", "Correcto", $"La ruta muestra las {route.TotalMaterias} materias del pensum y genera recomendaciones explicables.");
                }
            }
        }
        catch (Exception ex) { Add(report, "Ruta académica", "Error", Clean(ex.Message), true); }
    }

    /// <summary>
    /// Every outcome here, including an exception, is at most a warning. A backup problem is never
    /// flagged critical.
    /// </summary>
    private async Task CheckBackupAsync(ProductionDiagnosticsReportDto report)
    {
        try
        {
            var status = await _backup.GetStatusAsync();
            if (!status.BackupAvailable) Add(report, "Respaldo", "Advertencia", "El respaldo automático solo está disponible con la base local SQLite.");
            else Add(report, "Respaldo", status.BackupCount == 0 ? "Advertencia" : "Correcto", status.BackupCount == 0 ? "El sistema de respaldo está disponible, pero todavía no existe una copia." : $"Sistema disponible con {status.BackupCount} copia(s) conservada(s).");
        }
        catch (Exception ex) { Add(report, "Respaldo", "Advertencia", Clean(ex.Message)); }
    }

    private static async Task CheckStorageAsync(ProductionDiagnosticsReportDto report)
    {
        // A GUID-based name keeps the probe from colliding with existing files or other runs. The
        // finally block deletes the probe again if the first delete failed and ignores any error
        // from that attempt.
        var root = BackupStoragePaths.RootDirectory; var probe = Path.Combine(root, $".write-test-{Guid.NewGuid():N}.tmp");
        try
        {
            // Creating, writing and deleting a file in the root directory is the actual permission
            // test. Any IO or access exception turns into a critical error.
            Directory.CreateDirectory(root); await File.WriteAllTextAsync(probe, "GARVERIA"); File.Delete(probe);
            Add(report, "Almacenamiento local", "Correcto", "La carpeta de datos personales tiene permisos de lectura y escritura.");
        }
        catch (Exception ex) { Add(report, "Almacenamiento local", "Error", Clean(ex.Message), true); }
        finally { try { if (File.Exists(probe)) File.Delete(probe); } catch { } }
    }

    /// <summary>
    /// Depth-first search. visiting holds the nodes on the current recursion path, and visited
    /// holds nodes already fully explored. Reaching a node that is still on the path means a cycle.
    /// Example: with A→B and B→A, Visit(A) marks A, recurses into B, B points back to A, which is
    /// in visiting, so the result is true. Distinct removes repeated edges. Prerequisites with no
    /// entry of their own end the recursion. Stack depth grows with the longest chain.
    /// </summary>
    private static bool HasCycle(IEnumerable<(int SubjectId, int PrerequisiteId)> relations)
    {
        var graph = relations.GroupBy(x => x.SubjectId).ToDictionary(x => x.Key, x => x.Select(y => y.PrerequisiteId).Distinct().ToList());
        var visiting = new HashSet<int>(); var visited = new HashSet<int>();
        bool Visit(int node)
        {
            if (visiting.Contains(node)) return true;
            if (visited.Contains(node)) return false;
            visiting.Add(node);
            if (graph.TryGetValue(node, out var next)) foreach (var item in next) if (Visit(item)) return true;
            visiting.Remove(node); visited.Add(node);
            return false;
        }
        // Because visited is shared across starting nodes, each node is explored at most once. Any
        // stops at the first cycle found.
        return graph.Keys.Any(Visit);
    }

    private static void Add(ProductionDiagnosticsReportDto report, string area, string status, string detail, bool critical = false)
        => report.Items.Add(new ProductionDiagnosticItemDto { Area = area, Status = status, Detail = detail, IsCritical = critical });
    /// <summary>
    /// Keeps only the first non-empty line of an exception message and caps it at 300 characters
    /// plus an ellipsis. A 350-character line becomes 301 characters. Blank messages become the
    /// generic text.
    /// </summary>
    private static string Clean(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return "No se pudo completar la comprobación.";
        var line = message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "No se pudo completar la comprobación.";
        return line.Length > 300 ? line.Substring(0, 300) + "…" : line;
    }
}
