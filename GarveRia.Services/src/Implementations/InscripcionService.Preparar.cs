/*
 * Builds the enrollment preparation view for one student. It validates the student and career,
 * loads the active period and configuration, and then, for each active subject in the student's
 * career, works out prerequisites, prior approval and remaining seats. It returns which subjects
 * can be enrolled and whether a new enrollment may be created. Every query uses AsNoTracking, and
 * all data is fetched before the per-subject loop, so the loop runs in memory without further
 * database calls.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed partial class InscripcionService : IInscripcionService
{
    /// <summary>
    /// Throws InvalidOperationException only for a missing student, a non-active student, or a
    /// missing or inactive career. Other blocking conditions are reported through the returned DTO
    /// instead.
    /// </summary>
    public async Task<InscripcionPreparacionDto> PrepararAsync(int estudianteId)
    {
        var student = await _context.Estudiantes.AsNoTracking().Include(x => x.Carrera).FirstOrDefaultAsync(x => x.EstudianteId == estudianteId)
            ?? throw new InvalidOperationException("El estudiante seleccionado ya no existe.");
        // The comparison ignores case, so a stored "activo" also passes.
        if (!student.EstadoAcademico.Equals("Activo", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Solo los estudiantes activos pueden realizar una inscripción.");
        if (student.Carrera == null || !student.Carrera.Activa)
            throw new InvalidOperationException("La carrera del estudiante no está activa.");

        var period = await GetActivePeriodAsync();
        var config = await GetConfigurationAsync();
        // Any enrollment in the active period that is not "Anulada" counts as active, whatever its
        // other state.
        var hasActiveRegistration = await _context.Inscripciones.AsNoTracking().AnyAsync(x =>
            x.EstudianteId == estudianteId && x.PeriodoAcademicoId == period.PeriodoAcademicoId && x.Estado != "Anulada");
        var subjects = await _context.Materias.AsNoTracking().Where(x => x.CarreraId == student.CarreraId && x.Activa)
            .OrderBy(x => x.SemestreRecomendado).ThenBy(x => x.Codigo).ToListAsync();
        var subjectIds = subjects.Select(x => x.MateriaId).ToList();
        // Approved subjects come from the student's whole history, not only this career's
        // subjects. The set serves both the prerequisite check and the already-approved check.
        var passedIds = (await _context.HistorialMaterias.AsNoTracking()
            .Where(x => x.EstudianteId == estudianteId && x.Estado == "Aprobada")
            .Select(x => x.MateriaId).Distinct().ToListAsync()).ToHashSet();
        // When the career has no active subjects, the query is skipped and an empty collection is
        // used. A prerequisite row without a loaded subject gets empty code and name.
        var prerequisites = subjectIds.Count == 0 ? [] : await _context.MateriaPrerrequisitos.AsNoTracking()
            .Where(x => subjectIds.Contains(x.MateriaId))
            .Select(x => new PrerequisiteRow
            {
                MateriaId = x.MateriaId,
                PrerrequisitoMateriaId = x.PrerrequisitoMateriaId,
                Codigo = x.PrerrequisitoMateria == null ? string.Empty : x.PrerrequisitoMateria.Codigo,
                Nombre = x.PrerrequisitoMateria == null ? string.Empty : x.PrerrequisitoMateria.Nombre
            }).ToListAsync();
        // Counts detail rows per subject across non-annulled enrollments of the active period.
        // Subjects with no rows are absent from the result, so GetValueOrDefault later yields 0
        // for them.
        var occupancy = subjectIds.Count == 0 ? [] : await _context.InscripcionDetalles.AsNoTracking()
            .Where(x => subjectIds.Contains(x.MateriaId) && x.Inscripcion != null &&
                        x.Inscripcion.PeriodoAcademicoId == period.PeriodoAcademicoId &&
                        x.Inscripcion.Estado != "Anulada")
            .GroupBy(x => x.MateriaId)
            .Select(x => new OccupancyRow { MateriaId = x.Key, Total = x.Count() })
            .ToListAsync();
        var occupied = occupancy.ToDictionary(x => x.MateriaId, x => x.Total);
        // Only dates are compared, so the period stays open through the whole of its final day.
        var periodEnded = period.FechaFin.Date < DateTime.Today;
        // An existing enrollment takes precedence over an ended period when choosing the blocking
        // message.
        var blockedMessage = hasActiveRegistration
            ? "El estudiante ya posee una inscripción activa para el período actual."
            : periodEnded
                ? "El período activo ya finalizó. Active un período vigente antes de inscribir."
                : string.Empty;
        var available = new List<InscripcionMateriaDisponibleDto>();
        foreach (var subject in subjects)
        {
            var requirements = prerequisites.Where(x => x.MateriaId == subject.MateriaId).OrderBy(x => x.Codigo).ToList();
            // All returns true on an empty list, so a subject with no prerequisites always counts
            // as meeting them.
            var prerequisitesMet = requirements.All(x => passedIds.Contains(x.PrerrequisitoMateriaId));
            var alreadyPassed = passedIds.Contains(subject.MateriaId);
            var current = occupied.GetValueOrDefault(subject.MateriaId);
            // Clamped at zero: with CupoMaximo 30 and 32 occupied, quota is 0 rather than -2.
            var quota = Math.Max(0, subject.CupoMaximo - current);
            // Precedence is prior approval, then the blocking message, then unmet prerequisites
            // (listing only the missing codes), then lack of seats.
            var state = alreadyPassed ? "Aprobada anteriormente" :
                !string.IsNullOrWhiteSpace(blockedMessage) ? blockedMessage :
                !prerequisitesMet ? $"Faltan prerrequisitos: {string.Join(", ", requirements.Where(x => !passedIds.Contains(x.PrerrequisitoMateriaId)).Select(x => x.Codigo))}" :
                quota <= 0 ? "Sin cupos disponibles" : "Disponible";
            available.Add(new InscripcionMateriaDisponibleDto
            {
                MateriaId = subject.MateriaId,
                Codigo = subject.Codigo,
                Nombre = subject.Nombre,
                Creditos = subject.Creditos,
                Semestre = subject.SemestreRecomendado,
                CupoMaximo = subject.CupoMaximo,
                Ocupados = current,
                Prerrequisitos = requirements.Count == 0 ? "Sin prerrequisitos" : string.Join(", ", requirements.Select(x => x.Codigo)),
                PrerrequisitosCumplidos = prerequisitesMet,
                YaAprobada = alreadyPassed,
                PuedeInscribir = !alreadyPassed && prerequisitesMet && quota > 0 && string.IsNullOrWhiteSpace(blockedMessage),
                EstadoDisponibilidad = state
            });
        }
        var hasEligibleSubjects = available.Any(x => x.PuedeInscribir);
        // A blocking message overrides everything. Otherwise the message stays empty only if at
        // least one subject is eligible.
        var message = !string.IsNullOrWhiteSpace(blockedMessage) ? blockedMessage :
            hasEligibleSubjects ? string.Empty :
            "No existen materias elegibles para este estudiante en el período activo. Revise su historial, prerrequisitos, cupos y pensum.";
        // The name is trimmed so a missing first or last name leaves no stray space. PuedeCrear
        // needs both no block and at least one eligible subject.
        return new InscripcionPreparacionDto
        {
            EstudianteId = student.EstudianteId, Matricula = student.Matricula, Estudiante = $"{student.Nombres} {student.Apellidos}".Trim(),
            CarreraId = student.CarreraId, Carrera = student.Carrera.Nombre, IndiceAcademico = student.IndiceAcademico,
            PeriodoAcademicoId = period.PeriodoAcademicoId, Periodo = period.Nombre, PeriodoInicio = period.FechaInicio, PeriodoFin = period.FechaFin,
            CreditosMaximos = config.CreditosMaximosPorSemestre, CostoPorCredito = config.CostoPorCredito,
            PuedeCrear = string.IsNullOrWhiteSpace(blockedMessage) && hasEligibleSubjects, MensajeBloqueo = message, Materias = available
        };
    }
}
