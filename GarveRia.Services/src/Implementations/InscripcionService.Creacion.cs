/*
 * Enrolls a student in an academic period, all inside one serializable transaction. It validates
 * the request, the student and their career, the period, the chosen subjects, the credit limit,
 * already passed subjects, prerequisites and seat capacity, throwing InvalidOperationException at
 * the first failed check. It then writes the enrollment with its detail rows, adds or resets one
 * history row per subject, and adds an invoice and a log entry. The enrollment is saved first so
 * its generated id can be referenced, and a second save persists the rest before commit. If
 * anything throws, the transaction is disposed uncommitted and rolled back.
 */
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations
{
    public sealed partial class InscripcionService : IInscripcionService
    {
        public async Task<InscripcionResultadoDto> CrearAsync(InscripcionCrearDto solicitud)
        {
            // Drops non-positive ids and duplicates, so [3, 3, 0, 7] becomes [3, 7]. The distinct
            // count is relied on later to detect subjects that no longer exist.
            var subjectIds = solicitud.MateriaIds
                .Where(x => x > 0)
                .Distinct()
                .ToList();

            if (solicitud.EstudianteId <= 0)
                throw new InvalidOperationException("Debe seleccionar un estudiante.");

            if (solicitud.PeriodoAcademicoId <= 0)
                throw new InvalidOperationException("No existe un período académico activo para procesar la inscripción.");

            if (subjectIds.Count == 0)
                throw new InvalidOperationException("Debe seleccionar al menos una materia.");

            // The reads below (existing enrollment, seat counts, history) run at serializable
            // isolation. Concurrent enrollments that would change those results are blocked or
            // fail instead of both committing.
            await using var transaction = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

            var student = await _context.Estudiantes
                .Include(x => x.Carrera)
                .FirstOrDefaultAsync(x => x.EstudianteId == solicitud.EstudianteId)
                ?? throw new InvalidOperationException("El estudiante seleccionado ya no existe.");

            // The status match ignores case, so "activo" and "ACTIVO" both pass.
            if (!student.EstadoAcademico.Equals("Activo", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("El estudiante no está activo.");

            if (student.Carrera is null || !student.Carrera.Activa)
                throw new InvalidOperationException("La carrera del estudiante no está activa.");

            var period = await _context.PeriodosAcademicos
                .FirstOrDefaultAsync(x =>
                    x.PeriodoAcademicoId == solicitud.PeriodoAcademicoId &&
                    x.Activo)
                ?? throw new InvalidOperationException("El período seleccionado ya no está activo.");

            // Only the dates are compared, so a period whose end date is today still accepts
            // enrollments.
            if (period.FechaFin.Date < DateTime.Today)
                throw new InvalidOperationException("El período académico activo ya finalizó.");

            // Any non-annulled enrollment in the period blocks a new one, while an annulled
            // enrollment does not.
            var alreadyEnrolled = await _context.Inscripciones.AnyAsync(x =>
                x.EstudianteId == solicitud.EstudianteId &&
                x.PeriodoAcademicoId == solicitud.PeriodoAcademicoId &&
                x.Estado != "Anulada");

            if (alreadyEnrolled)
                throw new InvalidOperationException("El estudiante ya tiene una inscripción activa para este período.");

            var subjects = await _context.Materias
                .Where(x => subjectIds.Contains(x.MateriaId))
                .OrderBy(x => x.SemestreRecomendado)
                .ThenBy(x => x.Codigo)
                .ToListAsync();

            // Because the requested ids are distinct, fewer loaded rows than ids means at least
            // one id matched no subject.
            if (subjects.Count != subjectIds.Count)
                throw new InvalidOperationException("Una o más materias seleccionadas ya no existen.");

            if (subjects.Any(x =>
                    !x.Activa ||
                    x.CarreraId != student.CarreraId))
            {
                throw new InvalidOperationException(
                    "Todas las materias deben estar activas y pertenecer a la carrera del estudiante.");
            }

            var config = await GetConfigurationAsync();

            var totalCredits = subjects.Sum(x => x.Creditos);

            // A selection whose credits sum to zero or less is rejected even though every subject
            // exists.
            if (totalCredits <= 0)
                throw new InvalidOperationException("La selección no contiene créditos válidos.");

            // Reaching the limit exactly is allowed: with a maximum of 20, a total of 20 passes
            // and 21 fails.
            if (totalCredits > config.CreditosMaximosPorSemestre)
            {
                throw new InvalidOperationException(
                    $"La selección supera el máximo de {config.CreditosMaximosPorSemestre} créditos permitido para el período.");
            }

            // These passed subject ids are used twice, first to reject repeated subjects and then
            // to check prerequisites.
            var passedIds = await _context.HistorialMaterias
                .Where(x => x.EstudianteId == student.EstudianteId && x.Estado == "Aprobada")
                .Select(x => x.MateriaId)
                .Distinct()
                .ToListAsync();

            var passedSet = passedIds.ToHashSet();

            var repeated = subjects
                .Where(x => passedSet.Contains(x.MateriaId))
                .ToList();

            if (repeated.Count > 0)
                throw new InvalidOperationException($"No puede reinscribir materias ya aprobadas: {string.Join(", ", repeated.Select(x => x.Codigo))}.");

            // Each row is one subject/prerequisite pair for a selected subject. A code falls back
            // to an empty string when its navigation is null.
            var prerequisiteMatches = await _context.MateriaPrerrequisitos
                .AsNoTracking()
                .Where(x => subjectIds.Contains(x.MateriaId))
                .Select(x => new
                {
                    x.MateriaId,
                    x.PrerrequisitoMateriaId,
                    MateriaCodigo = x.Materia != null ? x.Materia.Codigo : string.Empty,
                    RequisitoCodigo = x.PrerrequisitoMateria != null ? x.PrerrequisitoMateria.Codigo : string.Empty
                })
                .ToListAsync();

            // A prerequisite counts only if already passed, so a prerequisite chosen in this same
            // selection does not satisfy it.
            var missingPrerequisites = prerequisiteMatches
                .Where(x => !passedSet.Contains(x.PrerrequisitoMateriaId))
                .ToList();

            if (missingPrerequisites.Count > 0)
            {
                // The message groups missing prerequisites by subject code and joins the groups
                // with "; ". For example, MAT201 missing MAT101 and FIS101 gives "MAT201: MAT101,
                // FIS101".
                var detalle = string.Join("; ",
                    missingPrerequisites
                        .GroupBy(x => x.MateriaCodigo)
                        .Select(x => $"{x.Key}: {string.Join(", ", x.Select(y => y.RequisitoCodigo).Distinct())}"));

                throw new InvalidOperationException(
                    $"El estudiante no cumple los prerrequisitos requeridos. {detalle}");
            }

            // Counts detail rows per selected subject across this period's non-annulled
            // enrollments, which is the number of seats already taken.
            var occupancy = await _context.InscripcionDetalles
                .AsNoTracking()
                .Where(x =>
                    subjectIds.Contains(x.MateriaId) &&
                    x.Inscripcion != null &&
                    x.Inscripcion.PeriodoAcademicoId == period.PeriodoAcademicoId &&
                    x.Inscripcion.Estado != "Anulada")
                .GroupBy(x => x.MateriaId)
                .Select(x => new
                {
                    MateriaId = x.Key,
                    Total = x.Count()
                })
                .ToListAsync();

            var occupancyByMateria = occupancy.ToDictionary(x => x.MateriaId, x => x.Total);

            // A subject with no entry has no seats taken and passes. A subject is full once the
            // count reaches CupoMaximo: with a cap of 30 and 30 taken, it is rejected.
            var exhausted = subjects
                .Where(x => occupancyByMateria.TryGetValue(x.MateriaId, out var ocupadas) && ocupadas >= x.CupoMaximo)
                .ToList();

            if (exhausted.Count > 0)
                throw new InvalidOperationException($"No quedan cupos disponibles en: {string.Join(", ", exhausted.Select(x => x.Codigo))}.");

            // A single timestamp is shared by the enrollment, history rows, invoice and log entry.
            var now = DateTime.Now;

            // Detail rows follow the order of subjects, by recommended semester and then code.
            var inscription = new Inscripcion
            {
                EstudianteId = student.EstudianteId,
                PeriodoAcademicoId = period.PeriodoAcademicoId,
                Fecha = now,
                TotalCreditos = totalCredits,
                Estado = "Confirmada",
                Detalles = subjects.Select(x => new InscripcionDetalle
                {
                    MateriaId = x.MateriaId,
                    Horario = "Por asignar"
                }).ToList()
            };

            _context.Inscripciones.Add(inscription);
            // This first save assigns InscripcionId, which the invoice and the log text below
            // need.
            await _context.SaveChangesAsync();

            // Loads the student's history rows for the selected subjects across all periods.
            // Passed subjects were rejected earlier, so these rows hold other states.
            var historyRows = await _context.HistorialMaterias
                .Where(x => x.EstudianteId == student.EstudianteId && subjectIds.Contains(x.MateriaId))
                .ToListAsync();

            var currentPeriodRows = historyRows
                .Where(x => x.PeriodoAcademicoId == period.PeriodoAcademicoId)
                .ToList();

            // Counts every earlier row per subject. A subject with two prior rows gets Intento 3
            // when a new row is created.
            var previousAttempts = historyRows
                .GroupBy(x => x.MateriaId)
                .ToDictionary(x => x.Key, x => x.Count());

            foreach (var subject in subjects)
            {
                // A row already in this period is reused rather than duplicated.
                var historyRow = currentPeriodRows.FirstOrDefault(x => x.MateriaId == subject.MateriaId);

                if (historyRow is null)
                {
                    _context.HistorialMaterias.Add(new HistorialMateria
                    {
                        EstudianteId = student.EstudianteId,
                        MateriaId = subject.MateriaId,
                        PeriodoAcademicoId = period.PeriodoAcademicoId,
                        Estado = "Inscrita",
                        Creditos = subject.Creditos,
                        Intento = previousAttempts.GetValueOrDefault(subject.MateriaId) + 1,
                        FechaCreacion = now
                    });

                    continue;
                }

                // The reused row is reset to a fresh enrolled state: grade, literal grade, quality
                // points, notes and grading data are cleared. Its attempt number is kept but never
                // below 1.
                historyRow.Estado = "Inscrita";
                historyRow.Calificacion = null;
                historyRow.CalificacionLiteral = string.Empty;
                historyRow.PuntosCalidad = 0;
                historyRow.Creditos = subject.Creditos;
                historyRow.Intento = Math.Max(1, historyRow.Intento);
                historyRow.Observaciones = string.Empty;
                historyRow.RegistradoPor = string.Empty;
                historyRow.FechaCalificacion = null;
                historyRow.FechaActualizacion = now;
            }

            // Cost is credits times price per credit: 18 credits at 1500 gives 27000.
            var total = totalCredits * config.CostoPorCredito;

            // The due date is 30 days after the date at midnight. A zero total, possible when the
            // price per credit is 0, is marked paid immediately.
            var invoice = new Factura
            {
                NumeroFactura = await GenerateInvoiceNumberAsync(now),
                EstudianteId = student.EstudianteId,
                InscripcionId = inscription.InscripcionId,
                Fecha = now,
                FechaVencimiento = now.Date.AddDays(30),
                Subtotal = total,
                Descuento = 0,
                Mora = 0,
                Total = total,
                BalancePendiente = total,
                Estado = total > 0 ? "Pendiente" : "Pagada"
            };

            _context.Facturas.Add(invoice);

            _context.LogsSistema.Add(new LogSistema
            {
                Fecha = now,
                Modulo = "Inscripciones",
                Accion = "Crear",
                Detalle = $"Inscripción #{inscription.InscripcionId} · {student.Matricula} · {period.Nombre} · {totalCredits} créditos · Factura {invoice.NumeroFactura}"
            });

            // The second save writes the history rows, invoice and log. Committing only after it
            // ensures a failure here also discards the enrollment saved earlier.
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();

            // FacturaId is set by the save above. The Carrera null-forgiving access holds because
            // a missing career was rejected earlier.
            return new InscripcionResultadoDto
            {
                InscripcionId = inscription.InscripcionId,
                FacturaId = invoice.FacturaId,
                NumeroFactura = invoice.NumeroFactura,
                Fecha = inscription.Fecha,
                Matricula = student.Matricula,
                Estudiante = $"{student.Nombres} {student.Apellidos}".Trim(),
                Carrera = student.Carrera!.Nombre,
                Periodo = period.Nombre,
                TotalCreditos = totalCredits,
                CostoPorCredito = config.CostoPorCredito,
                Total = invoice.Total,
                Materias = subjects
                    .Select(x => new InscripcionMateriaComprobanteDto
                    {
                        MateriaId = x.MateriaId,
                        Codigo = x.Codigo,
                        Nombre = x.Nombre,
                        Creditos = x.Creditos,
                        Semestre = x.SemestreRecomendado,
                        Horario = "Por asignar"
                    })
                    .ToList()
            };
        }
    }
}
