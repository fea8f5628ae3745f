/*
 * Serves academic-record screens: it searches students, summarizes grades, and records grades and
 * special states on one subject-enrollment row, then recomputes the student's cumulative index
 * from the stored rows. Reads use no-tracking queries and count approved credits per subject, so a
 * subject approved more than once adds its credits only once. Each write runs in a serializable
 * transaction. It saves the row, recalculates the index on the tracked student, then adds a log
 * entry and saves again, which also persists the index. Letter grades and quality points come from
 * a fixed 0–100 scale. The 70.00 threshold decides pass or fail.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Data.Runtime;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

/// <summary>Consulta y administra notas, estados académicos e índices sin concentrar toda la lógica en la interfaz.</summary>
public sealed class HistorialAcademicoService : IHistorialAcademicoService
{
    /// <summary>
    /// Only these two states count toward credits attempted, period indexes and the cumulative
    /// index. Pending states such as "En curso" or "Incompleta" are left out.
    /// </summary>
    private static readonly string[] EstadosFinales = ["Aprobada", "Reprobada"];
    /// <summary>
    /// Inclusive threshold: a rounded score of exactly 70.00 is stored as "Aprobada", and 69.99 as
    /// "Reprobada".
    /// </summary>
    private const decimal CalificacionMinimaAprobacion = 70.00m;

    private readonly AppDbContext _context;
    /// <summary>
    /// Supplies the authentication check and the name stamped into RegistradoPor on every write.
    /// </summary>
    private readonly UserSessionContext _session;

    public HistorialAcademicoService(AppDbContext context, UserSessionContext session)
    {
        _context = context;
        _session = session;
    }

    /// <summary>
    /// Builds one query from the optional filters, caps it at 500 students ordered by surname, then
    /// loads their history rows and the active subject credits. Progress is computed in memory.
    /// </summary>
    public async Task<List<HistorialEstudianteListaDto>> BuscarEstudiantesAsync(
        string? filtro = null,
        int? carreraId = null,
        string? estado = null)
    {
        var query = _context.Estudiantes.AsNoTracking().Include(x => x.Carrera).AsQueryable();
        // A null or blank filter becomes empty, and then no text condition is added.
        var search = filtro?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(x =>
                x.Matricula.Contains(search) ||
                x.Nombres.Contains(search) ||
                x.Apellidos.Contains(search) ||
                x.Documento.Contains(search));
        }

        if (carreraId.HasValue)
        {
            query = query.Where(x => x.CarreraId == carreraId.Value);
        }

        if (!string.IsNullOrWhiteSpace(estado) && !estado.Equals("Todos", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(x => x.EstadoAcademico == estado);
        }

        // The 500-row cap applies after sorting, so a broad search returns only the first 500 by
        // surname and then given names.
        var students = await query.OrderBy(x => x.Apellidos).ThenBy(x => x.Nombres).Take(500).ToListAsync();
        if (students.Count == 0)
        {
            // Returning early avoids the history and subject queries when nothing matched.
            return [];
        }

        var studentIds = students.Select(x => x.EstudianteId).ToList();
        var histories = await _context.HistorialMaterias.AsNoTracking()
            .Where(x => studentIds.Contains(x.EstudianteId))
            .ToListAsync();

        // Credits of all active subjects, summed per career, give the denominator of each
        // student's progress.
        var activeSubjectCredits = await _context.Materias.AsNoTracking()
            .Where(x => x.Activa)
            .Select(x => new { x.CarreraId, x.Creditos })
            .ToListAsync();
        var careerCreditTotals = activeSubjectCredits
            .GroupBy(x => x.CarreraId)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.Creditos));

        return students.Select(student =>
        {
            // For each subject the student passed, only the most recently graded approved row
            // counts, and negative credits become 0. Two approvals of one 4-credit subject add 4,
            // not 8.
            var approved = histories
                .Where(x => x.EstudianteId == student.EstudianteId && x.Estado == "Aprobada")
                .GroupBy(x => x.MateriaId)
                .Sum(x => Math.Max(0, x.OrderByDescending(y => y.FechaCalificacion).First().Creditos));
            // A career with no active subjects yields 0 here, and progress then becomes 0 instead
            // of dividing by zero.
            var careerTotal = careerCreditTotals.GetValueOrDefault(student.CarreraId);
            // Worked example: 45 approved out of 180 total gives 25.00. The result is capped at
            // 100 when approved credits exceed the active total.
            var progress = careerTotal <= 0 ? 0m : Math.Min(100m, Math.Round(approved * 100m / careerTotal, 2));
            return new HistorialEstudianteListaDto
            {
                EstudianteId = student.EstudianteId,
                Matricula = student.Matricula,
                Estudiante = $"{student.Nombres} {student.Apellidos}".Trim(),
                Carrera = student.Carrera?.Nombre ?? string.Empty,
                EstadoAcademico = student.EstadoAcademico,
                IndiceAcumulado = student.IndiceAcademico,
                CreditosAprobados = approved,
                TotalCreditosCarrera = careerTotal,
                ProgresoPorcentaje = progress
            };
        }).ToList();
    }

    /// <summary>
    /// Calcula los indicadores generales del historial académico.
    /// </summary>
    public async Task<HistorialResumenGeneralDto> ObtenerResumenGeneralAsync(int? periodoAcademicoId = null)
    {
        // With no period filter, every history row in the database is loaded into memory.
        var historyQuery = _context.HistorialMaterias
            .AsNoTracking()
            .AsQueryable();

        if (periodoAcademicoId.HasValue)
        {
            historyQuery = historyQuery
                .Where(x => x.PeriodoAcademicoId == periodoAcademicoId.Value);
        }

        var histories = await historyQuery.ToListAsync();

        // Counts only students who have at least one row in the chosen scope.
        var studentIds = histories
            .Select(x => x.EstudianteId)
            .Distinct()
            .ToList();

        // Skips the query when there are no students. The average uses each student's stored
        // cumulative index, not an index limited to the period.
        var indexes = studentIds.Count == 0
            ? new List<decimal>()
            : await _context.Estudiantes
                .AsNoTracking()
                .Where(x => studentIds.Contains(x.EstudianteId))
                .Select(x => x.IndiceAcademico)
                .ToListAsync();

        return new HistorialResumenGeneralDto
        {
            EstudiantesConHistorial = studentIds.Count,

            CalificacionesPendientes = histories.Count(x =>
                x.Estado is "Inscrita" or "En curso" or "Incompleta"),

            MateriasAprobadas = histories.Count(x =>
                x.Estado == "Aprobada"),

            MateriasReprobadas = histories.Count(x =>
                x.Estado == "Reprobada"),

            IndicePromedio = indexes.Count == 0
                ? 0m
                : Math.Round(indexes.Average(), 2)
        };
    }

    /// <summary>
    /// Returns null for an unknown student. Otherwise the period filter narrows only the subject
    /// list, credits attempted and the per-period summaries, while approved and total credits
    /// always cover the whole record.
    /// </summary>
    public async Task<HistorialEstudianteDetalleDto?> ObtenerDetalleEstudianteAsync(int estudianteId, int? periodoAcademicoId = null)
    {
        var student = await _context.Estudiantes.AsNoTracking().Include(x => x.Carrera)
            .FirstOrDefaultAsync(x => x.EstudianteId == estudianteId);
        if (student is null)
        {
            return null;
        }

        var historyQuery = _context.HistorialMaterias.AsNoTracking()
            .Include(x => x.Materia).Include(x => x.PeriodoAcademico)
            .Where(x => x.EstudianteId == estudianteId);
        if (periodoAcademicoId.HasValue)
        {
            historyQuery = historyQuery.Where(x => x.PeriodoAcademicoId == periodoAcademicoId.Value);
        }

        // Newest period start first. Rows with no loaded period sort last through
        // DateTime.MinValue, and ties sort by subject code.
        var histories = await historyQuery
            .OrderByDescending(x => x.PeriodoAcademico != null ? x.PeriodoAcademico.FechaInicio : DateTime.MinValue)
            .ThenBy(x => x.Materia != null ? x.Materia.Codigo : string.Empty)
            .ToListAsync();

        // The nullable cast makes SumAsync return null on an empty set, which the coalesce turns
        // into 0.
        var totalCredits = await _context.Materias.AsNoTracking()
            .Where(x => x.CarreraId == student.CarreraId && x.Activa)
            .SumAsync(x => (int?)x.Creditos) ?? 0;
        var approvedMateriaCredits = await _context.HistorialMaterias.AsNoTracking()
            .Where(x => x.EstudianteId == estudianteId && x.Estado == "Aprobada")
            .Select(x => new { x.MateriaId, x.Creditos })
            .ToListAsync();
        // Approved credits are grouped by subject so repeated approvals count once. This reads the
        // row's stored credits, not the ResolveCredits fallback.
        var approvedCredits = approvedMateriaCredits
            .GroupBy(x => x.MateriaId)
            .Sum(x => Math.Max(0, x.First().Creditos));

        return new HistorialEstudianteDetalleDto
        {
            EstudianteId = student.EstudianteId,
            Matricula = student.Matricula,
            Estudiante = $"{student.Nombres} {student.Apellidos}".Trim(),
            Carrera = student.Carrera?.Nombre ?? string.Empty,
            EstadoAcademico = student.EstadoAcademico,
            IndiceAcumulado = student.IndiceAcademico,
            CreditosCursados = histories.Where(x => EstadosFinales.Contains(x.Estado)).Sum(x => Math.Max(0, ResolveCredits(x))),
            CreditosAprobados = approvedCredits,
            TotalCreditosCarrera = totalCredits,
            Materias = histories.Select(ToMateriaDto).ToList(),
            Periodos = histories.Where(x => EstadosFinales.Contains(x.Estado))
                .GroupBy(x => new { x.PeriodoAcademicoId, Periodo = x.PeriodoAcademico?.Nombre ?? "Sin período" })
                .Select(group =>
                {
                    // Period credits include failed subjects, matching how the cumulative index
                    // weights them.
                    var credits = group.Sum(x => Math.Max(0, ResolveCredits(x)));
                    // Worked example: A at 4 credits gives 16 points and C at 3 credits gives 6,
                    // so 22 over 7 rounds to 3.14.
                    var quality = group.Sum(x => Math.Max(0, x.PuntosCalidad));
                    return new HistorialPeriodoResumenDto
                    {
                        PeriodoAcademicoId = group.Key.PeriodoAcademicoId,
                        Periodo = group.Key.Periodo,
                        CreditosCursados = credits,
                        CreditosAprobados = group.Where(x => x.Estado == "Aprobada").Sum(x => Math.Max(0, ResolveCredits(x))),
                        IndicePeriodo = credits <= 0 ? 0m : Math.Round(quality / credits, 2),
                        MateriasAprobadas = group.Count(x => x.Estado == "Aprobada"),
                        MateriasReprobadas = group.Count(x => x.Estado == "Reprobada")
                    };
                })
                .OrderByDescending(x => x.PeriodoAcademicoId)
                .ToList()
        };
    }

    /// <summary>
    /// Rejects a missing or out-of-range score before opening the transaction. Re-grading an
    /// already final row counts as a correction and needs a reason.
    /// </summary>
    public async Task<CalificacionResultadoDto> GuardarCalificacionAsync(CalificacionGuardarDto calificacion)
    {
        ArgumentNullException.ThrowIfNull(calificacion);
        EnsureAuthenticated();

        if (calificacion.Calificacion is null || calificacion.Calificacion < 0 || calificacion.Calificacion > 100)
        {
            throw new InvalidOperationException("La calificación debe estar entre 0.00 y 100.00.");
        }

        // The serializable transaction covers both saves, so the grade change, the new index and
        // the log commit together or not at all.
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        var history = await _context.HistorialMaterias
            .Include(x => x.Estudiante)
            .Include(x => x.Materia)
            .Include(x => x.PeriodoAcademico)
            .FirstOrDefaultAsync(x => x.HistorialMateriaId == calificacion.HistorialMateriaId)
            ?? throw new InvalidOperationException("El registro académico seleccionado ya no existe.");
        // Cancelled and withdrawn enrollments are blocked. "Incompleta", "Inscrita" and "En curso"
        // can be graded directly.
        if (history.Estado == "Anulada")
        {
            throw new InvalidOperationException("No se puede calificar una materia cuya inscripción fue anulada.");
        }
        if (history.Estado == "Retirada")
        {
            throw new InvalidOperationException("La materia está retirada. Debe restaurarse mediante un proceso académico autorizado antes de calificarla.");
        }

        // The score is rounded to two decimals before the scale lookup, so 69.996 becomes 70.00
        // and passes.
        var score = Math.Round(calificacion.Calificacion.Value, 2);
        var isCorrection = history.Estado is "Aprobada" or "Reprobada";
        if (isCorrection && (string.IsNullOrWhiteSpace(calificacion.MotivoCorreccion) || calificacion.MotivoCorreccion.Trim().Length < 5))
        {
            throw new InvalidOperationException("Las correcciones de una nota final requieren un motivo de al menos cinco caracteres.");
        }
        // The old state, grade and letter are captured before the row is overwritten, for the
        // log's before-and-after detail.
        var previous = $"{history.Estado} / {(history.Calificacion?.ToString("N2") ?? "sin nota")} / {history.CalificacionLiteral}";
        var (literal, pointScale) = ResolveScale(score);
        // Falls back to the subject's credits when the row has none stored, so the row keeps a
        // positive weight once graded.
        var credits = ResolveCredits(history);

        history.Calificacion = score;
        history.CalificacionLiteral = literal;
        history.Estado = score >= CalificacionMinimaAprobacion ? "Aprobada" : "Reprobada";
        history.Creditos = credits;
        // Worked example: 87.46 gives B+ at 3.50, and with 4 credits that is 14.00 quality points.
        history.PuntosCalidad = Math.Round(pointScale * credits, 2);
        history.Observaciones = calificacion.Observaciones?.Trim() ?? string.Empty;
        history.RegistradoPor = CurrentUserName();
        // Keeps the first grading date on corrections. Only FechaActualizacion moves forward.
        history.FechaCalificacion ??= DateTime.Now;
        history.FechaActualizacion = DateTime.Now;

        // The row must be in the database before recalculation, because that query filters on
        // Estado in SQL.
        await _context.SaveChangesAsync();
        // Recalculation changes the tracked student without saving. The save below persists it
        // along with the log entry.
        var newIndex = await RecalculateStudentIndexInternalAsync(history.EstudianteId);
        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = DateTime.Now,
            Modulo = "Historial académico",
            Accion = isCorrection ? "Corregir calificación" : "Registrar calificación",
            Detalle = $"{history.Estudiante?.Matricula} · {history.Materia?.Codigo} · {history.PeriodoAcademico?.Nombre}. " +
                      $"Anterior: {previous}. Nuevo: {history.Estado} / {score:N2} / {literal}. " +
                      (isCorrection ? $"Motivo: {calificacion.MotivoCorreccion!.Trim()}" : string.Empty)
        });
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();

        // Read after commit, so the count includes the grade just saved.
        var approvedCredits = await GetApprovedCreditsAsync(history.EstudianteId);
        return new CalificacionResultadoDto
        {
            HistorialMateriaId = history.HistorialMateriaId,
            Estado = history.Estado,
            Calificacion = history.Calificacion,
            Literal = history.CalificacionLiteral,
            IndiceAcumulado = newIndex,
            CreditosAprobados = approvedCredits
        };
    }

    /// <summary>
    /// Withdrawal clears the grade and points, which removes the subject from the cumulative index.
    /// </summary>
    public Task MarcarRetiradaAsync(int historialMateriaId, string motivo) =>
        ChangeSpecialStateAsync(historialMateriaId, "Retirada", "R", motivo);

    public Task MarcarIncompletaAsync(int historialMateriaId, string motivo) =>
        ChangeSpecialStateAsync(historialMateriaId, "Incompleta", "I", motivo);

    /// <summary>
    /// Returns the row to a pending state with no letter and a null grading date.
    /// </summary>
    public Task RestaurarEnCursoAsync(int historialMateriaId, string motivo) =>
        ChangeSpecialStateAsync(historialMateriaId, "En curso", string.Empty, motivo);

    /// <summary>
    /// With no id, this recomputes every student. All index changes and one log entry are saved in
    /// a single SaveChanges at the end, without an explicit transaction.
    /// </summary>
    public async Task RecalcularIndicesAsync(int? estudianteId = null)
    {
        EnsureAuthenticated();
        // The log detail below uses the count of this list.
        var ids = estudianteId.HasValue
            ? [estudianteId.Value]
            : await _context.Estudiantes.Select(x => x.EstudianteId).ToListAsync();
        foreach (var id in ids)
        {
            await RecalculateStudentIndexInternalAsync(id);
        }

        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = DateTime.Now,
            Modulo = "Historial académico",
            Accion = "Recalcular índices",
            Detalle = estudianteId.HasValue
                ? $"Índice recalculado para el estudiante #{estudianteId.Value}."
                : $"Índices recalculados para {ids.Count} estudiantes."
        });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Shared by withdrawal, incomplete and restore. The reason is checked first, and only
    /// "Anulada" rows are refused, so a final grade can be replaced by any of these states.
    /// </summary>
    private async Task ChangeSpecialStateAsync(int historialMateriaId, string state, string literal, string motivo)
    {
        EnsureAuthenticated();
        var reason = motivo?.Trim() ?? string.Empty;
        if (reason.Length < 5)
        {
            throw new InvalidOperationException("Debe indicar un motivo de al menos cinco caracteres.");
        }

        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        var history = await _context.HistorialMaterias
            .Include(x => x.Estudiante).Include(x => x.Materia).Include(x => x.PeriodoAcademico)
            .FirstOrDefaultAsync(x => x.HistorialMateriaId == historialMateriaId)
            ?? throw new InvalidOperationException("El registro académico seleccionado ya no existe.");
        if (history.Estado == "Anulada")
        {
            throw new InvalidOperationException("La inscripción de esta materia está anulada.");
        }

        var previous = history.Estado;
        history.Estado = state;
        // Clearing the grade and zeroing the points means the recalculated index no longer counts
        // this subject.
        history.Calificacion = null;
        history.CalificacionLiteral = literal;
        history.PuntosCalidad = 0m;
        // Keeps a credit value on the row even though it carries no quality points.
        history.Creditos = ResolveCredits(history);
        history.Observaciones = reason;
        history.RegistradoPor = CurrentUserName();
        // Only "En curso" clears the date. Withdrawal and incomplete stamp the time of the change.
        history.FechaCalificacion = state == "En curso" ? null : DateTime.Now;
        history.FechaActualizacion = DateTime.Now;
        await _context.SaveChangesAsync();
        await RecalculateStudentIndexInternalAsync(history.EstudianteId);
        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = DateTime.Now,
            Modulo = "Historial académico",
            Accion = state,
            Detalle = $"{history.Estudiante?.Matricula} · {history.Materia?.Codigo} · {history.PeriodoAcademico?.Nombre}. " +
                      $"Estado anterior: {previous}. Motivo: {reason}"
        });
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Cumulative index is total quality points over total credits across final rows, clamped to
    /// 0–4.00. The caller must call SaveChangesAsync for the update to persist.
    /// </summary>
    private async Task<decimal> RecalculateStudentIndexInternalAsync(int studentId)
    {
        var student = await _context.Estudiantes.FirstOrDefaultAsync(x => x.EstudianteId == studentId)
            ?? throw new InvalidOperationException("El estudiante asociado ya no existe.");
        // Tracked query, so the student and the rows belong to the caller's context and
        // transaction.
        var histories = await _context.HistorialMaterias
            .Where(x => x.EstudianteId == studentId && (x.Estado == "Aprobada" || x.Estado == "Reprobada"))
            .ToListAsync();
        var denominator = histories.Sum(x => Math.Max(0, x.Creditos));
        var numerator = histories.Sum(x => Math.Max(0, x.PuntosCalidad));
        // Worked example: 14 points over 4 credits plus 6 over 3 gives 20 over 7, which rounds to
        // 2.86. With no final credits the index is 0.
        var index = denominator <= 0 ? 0m : Math.Round(numerator / denominator, 2);
        student.IndiceAcademico = Math.Clamp(index, 0m, 4.00m);
        student.FechaActualizacion = DateTime.Now;
        return student.IndiceAcademico;
    }

    /// <summary>
    /// Counts each approved subject once, using its first row's stored credits.
    /// </summary>
    private async Task<int> GetApprovedCreditsAsync(int studentId)
    {
        var approved = await _context.HistorialMaterias.AsNoTracking()
            .Where(x => x.EstudianteId == studentId && x.Estado == "Aprobada")
            .ToListAsync();
        return approved.GroupBy(x => x.MateriaId)
            .Sum(x => Math.Max(0, x.First().Creditos));
    }

    private void EnsureAuthenticated()
    {
        if (!_session.IsAuthenticated)
        {
            throw new InvalidOperationException("La operación requiere una sesión de usuario autenticada.");
        }
    }

    /// <summary>
    /// Falls back to the login name when the full name is blank.
    /// </summary>
    private string CurrentUserName() =>
        string.IsNullOrWhiteSpace(_session.NombreCompleto) ? _session.UsuarioLogin : _session.NombreCompleto;

    /// <summary>
    /// The row's own credits win when positive. Otherwise the subject's credits are used, and the
    /// result is never negative, with 0 when the subject is not loaded.
    /// </summary>
    private static int ResolveCredits(HistorialMateria history) =>
        history.Creditos > 0 ? history.Creditos : Math.Max(0, history.Materia?.Creditos ?? 0);

    /// <summary>
    /// Arms are checked top-down, so each is a lower bound: 84.99 is B and 59.99 is F. D passes no
    /// minimum, since Estado depends only on the 70.00 threshold.
    /// </summary>
    private static (string Literal, decimal PointScale) ResolveScale(decimal score) => score switch
    {
        >= 90 => ("A", 4.00m),
        >= 85 => ("B+", 3.50m),
        >= 80 => ("B", 3.00m),
        >= 75 => ("C+", 2.50m),
        >= 70 => ("C", 2.00m),
        >= 60 => ("D", 1.00m),
        _ => ("F", 0.00m)
    };

    /// <summary>
    /// Maps a row for display using the same credit fallback as the calculations, and shows
    /// attempts below 1 as 1.
    /// </summary>
    private static HistorialMateriaDto ToMateriaDto(HistorialMateria history) => new()
    {
        HistorialMateriaId = history.HistorialMateriaId,
        MateriaId = history.MateriaId,
        Codigo = history.Materia?.Codigo ?? string.Empty,
        Materia = history.Materia?.Nombre ?? string.Empty,
        Creditos = ResolveCredits(history),
        Intento = Math.Max(1, history.Intento),
        PeriodoAcademicoId = history.PeriodoAcademicoId,
        Periodo = history.PeriodoAcademico?.Nombre ?? string.Empty,
        Estado = history.Estado,
        Calificacion = history.Calificacion,
        Literal = history.CalificacionLiteral,
        PuntosCalidad = history.PuntosCalidad,
        FechaCalificacion = history.FechaCalificacion,
        RegistradoPor = history.RegistradoPor,
        Observaciones = history.Observaciones
    };
}
