/*
 * Builds one student's academic route. It resolves the current profile and loads the active
 * subjects of that student's career with their prerequisites, plus the student's grade history.
 * Each subject is classified as approved, in progress, blocked, to repeat or available, then
 * scored by semester, by how many subjects it unlocks and by retake status. A greedy pass picks a
 * recommended set within the credit and subject limits. Aggregate progress figures and a
 * next-subject suggestion, or a fallback text, are assembled into one summary.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed class RutaAcademicaService : IRutaAcademicaService
{
    private readonly AppDbContext _context;

    public RutaAcademicaService(AppDbContext context)
    {
        _context = context;
    }

    public async Task<RutaAcademicaResumenDto> ObtenerRutaAsync(
        int limiteCreditos = 15,
        int limiteMaterias = 5)
    {
        // Limits are forced into range before use, e.g. 40 credits becomes 30 and 0 subjects
        // becomes 1; the summary reports these clamped values.
        limiteCreditos = Math.Clamp(limiteCreditos, 3, 30);
        limiteMaterias = Math.Clamp(limiteMaterias, 1, 10);

        var personalId = await GarveRia.Data.Runtime.PersonalProfileResolver.ResolveIdAsync(_context, true);
        var student = personalId is null
            ? null
            : await _context.Estudiantes
                .AsNoTracking()
                .Include(x => x.Carrera)
                .FirstOrDefaultAsync(x => x.EstudianteId == personalId.Value);
        // With no resolved profile or no matching student, only the effective limits are filled
        // in.
        if (student is null)
        {
            return new RutaAcademicaResumenDto { LimiteCreditos = limiteCreditos, LimiteMaterias = limiteMaterias };
        }

        var studentId = student.EstudianteId;
        var careerId = student.CarreraId;

        // Row order in the result comes from this ordering by recommended semester, then code; the
        // prerequisite subject is loaded so its code can be listed.
        var subjects = await _context.Materias
            .AsNoTracking()
            .Where(x => x.CarreraId == careerId && x.Activa)
            .Include(x => x.Prerrequisitos)
            .ThenInclude(x => x.PrerrequisitoMateria)
            .OrderBy(x => x.SemestreRecomendado)
            .ThenBy(x => x.Codigo)
            .ToListAsync();

        var historyRows = await _context.HistorialMaterias
            .AsNoTracking()
            .Where(x => x.EstudianteId == studentId)
            .ToListAsync();

        // Sorting happens in memory, newest first by the first non-null of update, grade or
        // creation date, ties broken by highest attempt; latestHistory depends on this order.
        historyRows = historyRows
            .OrderByDescending(x => x.FechaActualizacion ?? x.FechaCalificacion ?? x.FechaCreacion)
            .ThenByDescending(x => x.Intento)
            .ToList();

        // A subject counts as approved if any attempt was approved, even when a later row has
        // another state.
        var approvedIds = historyRows
            .Where(x => x.Estado == "Aprobada")
            .Select(x => x.MateriaId)
            .ToHashSet();

        var activeIds = historyRows
            .Where(x => x.Estado == "Inscrita" || x.Estado == "En curso")
            .Select(x => x.MateriaId)
            .ToHashSet();

        // GroupBy keeps source order inside each group, so First is the most recent row per
        // subject.
        var latestHistory = historyRows
            .GroupBy(x => x.MateriaId)
            .ToDictionary(x => x.Key, x => x.First());

        // Inverse prerequisite map: each required subject id maps to the sorted,
        // case-insensitively distinct codes of loaded subjects that require it.
        var unlocks = subjects
            .SelectMany(subject => subject.Prerrequisitos.Select(relation => new
            {
                RequiredId = relation.PrerrequisitoMateriaId,
                UnlockedCode = subject.Codigo
            }))
            .GroupBy(x => x.RequiredId)
            .ToDictionary(
                x => x.Key,
                x => x.Select(item => item.UnlockedCode)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(item => item)
                    .ToList());

        var unlockCounts = unlocks.ToDictionary(x => x.Key, x => x.Value.Count);

        var rows = new List<RutaAcademicaMateriaDto>();
        foreach (var subject in subjects)
        {
            // Relations whose prerequisite subject did not load are dropped, so they neither show
            // nor block.
            var prerequisiteSubjects = subject.Prerrequisitos
                .Where(x => x.PrerrequisitoMateria is not null)
                .Select(x => x.PrerrequisitoMateria!)
                .OrderBy(x => x.Codigo)
                .ToList();

            // Only approval satisfies a prerequisite; one still in progress stays missing.
            var missing = prerequisiteSubjects
                .Where(x => !approvedIds.Contains(x.MateriaId))
                .ToList();

            string state;
            bool available = false;
            // State precedence is approved, in progress, blocked, repeat, available; a failed
            // subject with unmet prerequisites is therefore Bloqueada, not Repetir. Only Repetir
            // and Disponible are eligible for the plan.
            if (approvedIds.Contains(subject.MateriaId))
            {
                state = "Aprobada";
            }
            else if (activeIds.Contains(subject.MateriaId))
            {
                state = "En curso";
            }
            else if (missing.Count > 0)
            {
                state = "Bloqueada";
            }
            else if (latestHistory.TryGetValue(subject.MateriaId, out var latest) && latest.Estado == "Reprobada")
            {
                state = "Repetir";
                available = true;
            }
            else
            {
                state = "Disponible";
                available = true;
            }

            // Subjects that unlock nothing get 0.
            var unlockCount = unlockCounts.GetValueOrDefault(subject.MateriaId);
            var priority = CalculatePriority(subject, state, unlockCount);

            rows.Add(new RutaAcademicaMateriaDto
            {
                MateriaId = subject.MateriaId,
                Semestre = Math.Max(1, subject.SemestreRecomendado),
                Codigo = subject.Codigo,
                Materia = subject.Nombre,
                Creditos = subject.Creditos,
                Estado = state,
                Prerrequisitos = prerequisiteSubjects.Count == 0 ? "Sin prerrequisitos" : string.Join(", ", prerequisiteSubjects.Select(x => x.Codigo)),
                PrerrequisitosPendientes = missing.Count == 0 ? string.Empty : string.Join(", ", missing.Select(x => x.Codigo)),
                MateriasQueDesbloquea = unlockCount,
                MateriasDesbloqueadas = unlocks.TryGetValue(subject.MateriaId, out var desbloqueadas) ? string.Join(", ", desbloqueadas) : string.Empty,
                EsDisponible = available,
                Prioridad = priority,
                MotivoRecomendacion = BuildReason(subject, state, unlockCount, missing)
            });
        }

        // The selected rows are the same objects held in rows, so the flag also appears in
        // Materias.
        var recommended = BuildPlan(rows, limiteCreditos, limiteMaterias);
        foreach (var item in recommended)
        {
            item.EsRecomendada = true;
        }

        // The first selected row is the highest-ranked one, since BuildPlan adds rows in priority
        // order.
        var next = recommended.FirstOrDefault();
        var totalCredits = rows.Sum(x => x.Creditos);
        var creditsApproved = rows.Where(x => x.Estado == "Aprobada").Sum(x => x.Creditos);

        return new RutaAcademicaResumenDto
        {
            TienePerfil = true,
            Carrera = student.Carrera?.Nombre ?? "Sin carrera",
            CodigoCarrera = student.Carrera?.Codigo ?? string.Empty,
            TotalMaterias = rows.Count,
            MateriasAprobadas = rows.Count(x => x.Estado == "Aprobada"),
            MateriasEnCurso = rows.Count(x => x.Estado == "En curso"),
            MateriasDisponibles = rows.Count(x => x.EsDisponible),
            MateriasBloqueadas = rows.Count(x => x.Estado == "Bloqueada"),
            CreditosTotales = totalCredits,
            CreditosAprobados = creditsApproved,
            ProgresoPorcentaje = totalCredits <= 0
                ? 0
                : Math.Round(creditsApproved * 100m / totalCredits, 1),
            LimiteCreditos = limiteCreditos,
            LimiteMaterias = limiteMaterias,
            CreditosRecomendados = recommended.Sum(x => x.Creditos),
            ProximaMateria = next?.Materia ?? ResolveEmptyRecommendation(rows),
            ProximaMateriaCodigo = next?.Codigo ?? string.Empty,
            ProximaMateriaCreditos = next?.Creditos ?? 0,
            ProximaMateriaMotivo = next?.MotivoRecomendacion ?? ResolveEmptyReason(rows),
            Materias = rows,
            Recomendadas = recommended
        };
    }

    /// <summary>
    /// Greedy fill over available rows by priority, semester and code. A row that would overflow
    /// the credit budget is skipped and later, smaller rows may still fit. With a limit of 15 and
    /// rows of 6, 6, 4 and 3 credits, it takes 6 and 6, skips 4 (16 &gt; 15) and takes 3 to reach
    /// 15. It stops once the subject count limit is reached.
    /// </summary>
    private static List<RutaAcademicaMateriaDto> BuildPlan(
        IReadOnlyCollection<RutaAcademicaMateriaDto> rows,
        int limitCredits,
        int limitSubjects)
    {
        var selected = new List<RutaAcademicaMateriaDto>();
        var credits = 0;

        foreach (var row in rows.Where(x => x.EsDisponible)
            .OrderByDescending(x => x.Prioridad)
            .ThenBy(x => x.Semestre)
            .ThenBy(x => x.Codigo))
        {
            if (selected.Count >= limitSubjects)
            {
                break;
            }

            // A subject larger than the entire credit limit can never be chosen.
            if (row.Creditos > limitCredits)
            {
                continue;
            }

            var nextCredits = credits + row.Creditos;
            if (nextCredits > limitCredits)
            {
                continue;
            }

            selected.Add(row);
            credits = nextCredits;
        }

        return selected;
    }

    /// <summary>
    /// Base score drops 300 per recommended semester, floored at semester 1, and rises 125 per
    /// unlocked subject. So about 2.4 unlocks offset one semester: semester 2 with 3 unlocks scores
    /// 10000 - 600 + 375 = 9775. A retake adds 20000, e.g. semester 4 with no unlocks scores 28800.
    /// </summary>
    private static int CalculatePriority(
        Materia subject,
        string state,
        int unlockCount)
    {
        var priority = 10000 - (Math.Max(1, subject.SemestreRecomendado) * 300);
        priority += unlockCount * 125;

        if (state == "Repetir")
        {
            priority += 20000;
        }

        return priority;
    }

    /// <summary>
    /// The explanation text is chosen by state; blocked subjects list the missing prerequisite
    /// codes.
    /// </summary>
    private static string BuildReason(
        Materia subject,
        string state,
        int unlockCount,
        IReadOnlyCollection<Materia> missing)
    {
        if (state == "Aprobada") return "Ya completaste esta materia.";
        if (state == "En curso") return "La estás cursando actualmente.";
        if (state == "Bloqueada") return "Primero debes aprobar: " + string.Join(", ", missing.Select(x => x.Codigo)) + ".";
        if (state == "Repetir")
        {
            return unlockCount > 0
                ? $"Debes repetirla y al aprobarla desbloquearás {unlockCount} materia(s)."
                : "Debes repetirla para completar tu ruta académica.";
        }

        return unlockCount > 0
            ? $"Cumples los prerrequisitos y desbloquea {unlockCount} materia(s) posteriores."
            : $"Cumples los prerrequisitos y corresponde al semestre {Math.Max(1, subject.SemestreRecomendado)}.";
    }

    /// <summary>
    /// Checks run in the same order as ResolveEmptyReason so the title and reason describe the same
    /// case.
    /// </summary>
    private static string ResolveEmptyRecommendation(IReadOnlyCollection<RutaAcademicaMateriaDto> rows)
    {
        if (rows.Count == 0) return "Carga tu pensum completo";
        if (rows.All(x => x.Estado == "Aprobada")) return "¡Pensum completado!";
        if (rows.Any(x => x.Estado == "En curso")) return "Concentra tu esfuerzo en las materias actuales";
        // Reached whenever nothing was recommended and neither earlier case applies.
        return "Revisa los prerrequisitos pendientes";
    }

    private static string ResolveEmptyReason(IReadOnlyCollection<RutaAcademicaMateriaDto> rows)
    {
        if (rows.Count == 0) return "Importa el pensum desde Excel, CSV o PDF para que GARVERIA construya tu ruta.";
        if (rows.All(x => x.Estado == "Aprobada")) return "No quedan materias pendientes en el plan registrado.";
        if (rows.Any(x => x.Estado == "En curso")) return "No se agregó otra materia porque la carga actual debe completarse primero o el límite elegido está lleno.";
        return "Las materias restantes están bloqueadas. Abre el pensum para revisar sus relaciones.";
    }
}
