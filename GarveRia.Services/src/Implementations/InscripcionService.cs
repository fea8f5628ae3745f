/*
 * Runs enrolment of students into the active academic period through the EF Core context. It
 * searches eligible students, prepares the subject list with availability for one student, creates
 * an enrolment with its history rows and invoice, and lists, details and summarises enrolments.
 * Preparation and creation apply the same rules so that a subject shown as enabled is normally
 * accepted: active student, active subject of the student's career, passed prerequisites, free
 * quota, and no subject already passed or in progress. Most flows first resolve the active period
 * with GetActivePeriodAsync, which throws when none exists. They read the credit limit and the
 * cost per credit through GetConfigurationAsync. Creation validates everything before writing,
 * then saves twice because the invoice needs the enrolment key generated by the first save.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed partial class InscripcionService : IInscripcionService
{
    /// <summary>
    /// One context is shared by every method. Reads mostly use AsNoTracking, while
    /// GetConfigurationAsync and CrearInscripcionAsync add entities and call SaveChangesAsync on
    /// this same instance.
    /// </summary>
    private readonly AppDbContext _context;

    public InscripcionService(AppDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Returns active students matching the optional filter, each flagged with whether they hold a
    /// non-voided enrolment in the active period. A null, empty or whitespace filter returns every
    /// active student. The call still throws when no period is active, even though it only reads.
    /// </summary>
    public async Task<List<InscripcionEstudianteDto>> BuscarEstudiantesElegiblesAsync(string? filtro = null)
    {
        var activePeriod = await GetActivePeriodAsync();
        var normalizedFilter = string.IsNullOrWhiteSpace(filtro) ? null : filtro.Trim();

        var query = _context.Estudiantes
            .AsNoTracking()
            .Where(x => x.EstadoAcademico == "Activo");

        if (normalizedFilter != null)
        {
            // The filter is checked against matrícula, documento, first names and last names; whether
            // the match ignores letter case depends on the database collation.
            query = query.Where(x =>
                x.Matricula.Contains(normalizedFilter) ||
                x.Documento.Contains(normalizedFilter) ||
                x.Nombres.Contains(normalizedFilter) ||
                x.Apellidos.Contains(normalizedFilter));
        }

        // Sorting happens in the database. The full name is last names, a space, then first names.
        // Trim removes the space when one part is empty, so an empty last name leaves just the
        // first names.
        var students = await query
            .OrderBy(x => x.Apellidos)
            .ThenBy(x => x.Nombres)
            .Select(x => new
            {
                x.EstudianteId,
                x.Matricula,
                NombreCompleto = (x.Apellidos + " " + x.Nombres).Trim(),
                x.CarreraId,
                Carrera = x.Carrera.Nombre,
                x.EstadoAcademico,
                x.IndiceAcademico
            })
            .ToListAsync();

        // The set covers every student with a non-voided enrolment in the active period, not only
        // the listed ones, so each lookup below is a set check. A student with several enrolments
        // appears once.
        var enrolledStudentIds = await _context.Inscripciones
            .AsNoTracking()
            .Where(x => x.PeriodoAcademicoId == activePeriod.PeriodoAcademicoId && x.Estado != "Anulada")
            .Select(x => x.EstudianteId)
            .ToHashSetAsync();

        return students.Select(x => new InscripcionEstudianteDto
        {
            EstudianteId = x.EstudianteId,
            Matricula = x.Matricula,
            NombreCompleto = x.NombreCompleto,
            CarreraId = x.CarreraId,
            Carrera = x.Carrera,
            EstadoAcademico = x.EstadoAcademico,
            IndiceAcademico = x.IndiceAcademico,
            TieneInscripcionPeriodoActivo = enrolledStudentIds.Contains(x.EstudianteId)
        }).ToList();
    }

    /// <summary>
    /// Builds the enrolment screen for one student: each candidate subject with seats taken,
    /// prerequisite codes and, when it cannot be taken, the reasons. It throws when the student
    /// does not exist or is not Activo.
    /// </summary>
    public async Task<InscripcionPreparacionDto> PrepararInscripcionAsync(int estudianteId)
    {
        var period = await GetActivePeriodAsync();
        var student = await _context.Estudiantes
            .AsNoTracking()
            .Include(x => x.Carrera)
            .FirstOrDefaultAsync(x => x.EstudianteId == estudianteId)
            ?? throw new InvalidOperationException("El estudiante seleccionado no existe.");

        if (student.EstadoAcademico != "Activo")
        {
            throw new InvalidOperationException("Solo se pueden inscribir estudiantes con estado académico Activo.");
        }

        // Candidates are active subjects of the student's career not already Aprobada or Cursando
        // in the student's history. The Inscripciones condition does not refer to the subject, so
        // a student who already has a non-voided enrolment in the active period gets no subjects
        // at all. Results are ordered by recommended semester, then code.
        var subjects = await _context.Materias
            .AsNoTracking()
            .Where(x =>
                x.Activa &&
                x.CarreraId == student.CarreraId &&
                !_context.Inscripciones.Any(e =>
                    e.PeriodoAcademicoId == period.PeriodoAcademicoId &&
                    e.EstudianteId == estudianteId &&
                    e.Estado != "Anulada") &&
                !_context.HistorialMaterias.Any(h =>
                    h.EstudianteId == estudianteId &&
                    h.MateriaId == x.MateriaId &&
                    (h.Estado == "Aprobada" || h.Estado == "Cursando")))
            .OrderBy(x => x.SemestreRecomendado)
            .ThenBy(x => x.Codigo)
            .ToListAsync();

        var subjectIds = subjects.Select(x => x.MateriaId).ToList();
        // The integer ids are joined with commas into the IN list. With no candidates, "0" keeps
        // the list non-empty so the SQL stays valid and returns no rows. Only active links whose
        // prerequisite subject is active are read, so an inactive prerequisite subject never
        // blocks. The aliases must match the PrerequisiteRow property names for the mapping.
        var prerequisites = await _context.Database
            .SqlQueryRaw<PrerequisiteRow>($@"
SELECT p.materia_id AS MateriaId, p.prerrequisito_materia_id AS PrerrequisitoMateriaId, m.codigo AS Codigo, m.nombre AS Nombre
FROM prerrequisitos p
INNER JOIN materias m ON m.materia_id = p.prerrequisito_materia_id
WHERE p.activo = 1
  AND m.activa = 1
  AND p.materia_id IN ({(subjectIds.Count == 0 ? "0" : string.Join(",", subjectIds))})")
            .ToListAsync();

        // Only Aprobada counts as passed, as in CrearInscripcionAsync, so a subject shown as
        // enabled here is not rejected on creation for its prerequisites.
        var passedSubjects = await _context.HistorialMaterias
            .AsNoTracking()
            .Where(x => x.EstudianteId == estudianteId && x.Estado == "Aprobada")
            .Select(x => x.MateriaId)
            .ToHashSetAsync();

        // Counts detail rows of non-voided enrolments in the active period, grouped by candidate
        // subject. A subject with no seats taken has no key, and GetValueOrDefault yields 0 for it
        // below.
        var occupancy = await _context.Inscripciones
            .AsNoTracking()
            .Where(x => x.PeriodoAcademicoId == period.PeriodoAcademicoId && x.Estado != "Anulada")
            .SelectMany(x => x.Detalles)
            .Where(x => subjectIds.Contains(x.MateriaId))
            .GroupBy(x => x.MateriaId)
            .Select(x => new OccupancyRow { MateriaId = x.Key, Total = x.Count() })
            .ToDictionaryAsync(x => x.MateriaId, x => x.Total);

        // Active-period history rows of subjects the student has passed. A subject found here gets
        // its own reason in the loop below.
        var passedHistory = await _context.HistorialMaterias
            .AsNoTracking()
            .Where(x => x.EstudianteId == estudianteId &&
                        x.PeriodoAcademicoId == period.PeriodoAcademicoId &&
                        passedSubjects.Contains(x.MateriaId))
            .ToListAsync();

        var availableSubjects = subjects.Select(subject =>
        {
            // Prerequisite codes are split into missing and passed, each sorted by code. For
            // example, with MAT101 passed and FIS101 not, Prerrequisitos reads "MAT101, FIS101"
            // and PrerrequisitosCumplidos is false.
            var missingPrerequisites = prerequisites
                .Where(x => x.MateriaId == subject.MateriaId && !passedSubjects.Contains(x.PrerrequisitoMateriaId))
                .OrderBy(x => x.Codigo)
                .Select(x => x.Codigo)
                .ToList();

            var passedPrerequisites = prerequisites
                .Where(x => x.MateriaId == subject.MateriaId && passedSubjects.Contains(x.PrerrequisitoMateriaId))
                .OrderBy(x => x.Codigo)
                .Select(x => x.Codigo)
                .ToList();

            // The quota is full once seats taken reach the maximum. With CupoMaximo 30, taking 30
            // seats adds the no-seats reason, while 29 still allows the subject.
            var occupied = occupancy.GetValueOrDefault(subject.MateriaId);
            var availableQuota = Math.Max(0, subject.CupoMaximo - occupied);
            // Every failed rule adds one sentence here. No reasons means PuedeInscribir is true
            // and EstadoDisponibilidad reads "Habilitada"; otherwise EstadoDisponibilidad is all
            // reasons joined by spaces.
            var reasons = new List<string>();

            if (!subject.Activa || subject.CarreraId != student.CarreraId)
            {
                reasons.Add("La materia no pertenece a la oferta activa de la carrera del estudiante.");
            }

            if (passedSubjects.Contains(subject.MateriaId))
            {
                reasons.Add("La materia ya está aprobada.");
            }

            if (missingPrerequisites.Count > 0)
            {
                reasons.Add($"Prerrequisitos faltantes: {string.Join(", ", missingPrerequisites)}.");
            }

            if (occupied >= subject.CupoMaximo)
            {
                reasons.Add("No quedan cupos disponibles en el período.");
            }

            if (passedHistory.Any(x => x.MateriaId == subject.MateriaId))
            {
                reasons.Add("La materia ya existe en el historial del período activo.");
            }

            return new InscripcionMateriaDisponibleDto
            {
                MateriaId = subject.MateriaId,
                Codigo = subject.Codigo,
                Nombre = subject.Nombre,
                Creditos = subject.Creditos,
                Semestre = subject.SemestreRecomendado,
                CupoMaximo = subject.CupoMaximo,
                Ocupados = occupied,
                PuedeInscribir = reasons.Count == 0,
                PrerrequisitosCumplidos = missingPrerequisites.Count == 0,
                Prerrequisitos = passedPrerequisites.Count + missingPrerequisites.Count == 0 ? "Sin prerrequisitos" : string.Join(", ", passedPrerequisites.Concat(missingPrerequisites)),
                YaAprobada = passedSubjects.Contains(subject.MateriaId),
                EstadoDisponibilidad = reasons.Count == 0 ? "Habilitada" : string.Join(" ", reasons)
            };
        }).ToList();

        // MensajeBloqueo ends up with one message. It is either the no-subjects text for an empty
        // list, or the count of enabled subjects, which can be zero when every listed subject has
        // a reason.
        var warnings = new List<string>();
        if (availableSubjects.Count == 0)
        {
            warnings.Add("No hay materias disponibles con quedas y prerrequisitos satisfechos para este estudiante en el período activo.");
        }
        else
        {
            warnings.Add($"Se encontraron {availableSubjects.Count(x => x.PuedeInscribir)} materias elegibles para inscripción.");
        }

        // This may insert a default configuration row. CreditosMaximos lets the screen show the
        // same cap that CrearInscripcionAsync enforces.
        var configuration = await GetConfigurationAsync();

        // The name here is first names then last names, the reverse of the search list. A student
        // whose career is not loaded shows "Sin carrera".
        return new InscripcionPreparacionDto
        {
            EstudianteId = student.EstudianteId,
            Matricula = student.Matricula,
            Estudiante = student.Nombres + " " + student.Apellidos,
            CarreraId = student.CarreraId,
            Carrera = student.Carrera?.Nombre ?? "Sin carrera",
            PeriodoAcademicoId = period.PeriodoAcademicoId,
            Periodo = period.Nombre,
            Materias = availableSubjects,
            MensajeBloqueo = string.Join(" ", warnings),
            CreditosMaximos = configuration.CreditosMaximosPorSemestre
        };
    }

    /// <summary>
    /// Validates a request and, if it passes, writes the enrolment, one history row per subject and
    /// an invoice. Non-positive and repeated ids are dropped first, so [5, 5, 0, 7] becomes [5, 7].
    /// An empty result throws before any query runs.
    /// </summary>
    public async Task<InscripcionResultadoDto> CrearInscripcionAsync(InscripcionCrearDto solicitud)
    {
        var requestedSubjectIds = solicitud.MateriaIds.Where(x => x > 0).Distinct().ToList();
        if (requestedSubjectIds.Count == 0)
        {
            throw new InvalidOperationException("Debe seleccionar al menos una materia para inscribir.");
        }

        var period = await GetActivePeriodAsync();
        var student = await _context.Estudiantes
            .FirstOrDefaultAsync(x => x.EstudianteId == solicitud.EstudianteId)
            ?? throw new InvalidOperationException("El estudiante seleccionado no existe.");

        if (student.EstadoAcademico != "Activo")
        {
            throw new InvalidOperationException("Solo se pueden inscribir estudiantes con estado académico Activo.");
        }

        var subjects = await _context.Materias
            .AsNoTracking()
            .Where(x => requestedSubjectIds.Contains(x.MateriaId) && x.Activa && x.CarreraId == student.CarreraId)
            .ToListAsync();

        // The ids are distinct, so a count mismatch means at least one id is unknown, inactive or
        // belongs to another career. The whole request is then rejected rather than enrolling the
        // remaining subjects.
        if (subjects.Count != requestedSubjectIds.Count)
        {
            throw new InvalidOperationException("Algunas materias seleccionadas no están disponibles para la carrera del estudiante.");
        }

        // The IN list cannot be empty here, because the method has already thrown on an empty id
        // list.
        var prerequisites = await _context.Database
            .SqlQueryRaw<PrerequisiteRow>($@"
SELECT p.materia_id AS MateriaId, p.prerrequisito_materia_id AS PrerrequisitoMateriaId, m.codigo AS Codigo, m.nombre AS Nombre
FROM prerrequisitos p
INNER JOIN materias m ON m.materia_id = p.prerrequisito_materia_id
WHERE p.activo = 1
  AND m.activa = 1
  AND p.materia_id IN ({string.Join(",", requestedSubjectIds)})")
            .ToListAsync();

        // This loads every history row of the student for the requested subjects across all
        // periods, so the row count per subject gives the attempt number used for Intento.
        var currentHistory = await _context.HistorialMaterias
            .Where(x => x.EstudianteId == solicitud.EstudianteId && requestedSubjectIds.Contains(x.MateriaId))
            .ToListAsync();

        // A prerequisite counts as met only with an Aprobada row, from any period.
        var passedPrerequisiteIds = await _context.HistorialMaterias
            .AsNoTracking()
            .Where(x => x.EstudianteId == student.EstudianteId && x.Estado == "Aprobada")
            .Select(x => x.MateriaId)
            .ToHashSetAsync();

        // Subjects already Aprobada or Cursando in any period conflict. Other states, such as a
        // failed attempt, do not block a new one.
        var conflicts = currentHistory
            .Where(x => x.Estado == "Aprobada" || x.Estado == "Cursando")
            .Select(x => x.MateriaId)
            .ToHashSet();

        // Each earlier history row is one attempt; a subject with two earlier rows gets
        // Intento 3 below.
        var attemptsBySubject = currentHistory
            .GroupBy(x => x.MateriaId)
            .ToDictionary(x => x.Key, x => x.Count());

        // This is the same seat count as in preparation, read before saving, so it does not
        // include this request. A subject at 29 of 30 seats accepts it.
        var occupancy = await _context.Inscripciones
            .Where(x => x.PeriodoAcademicoId == period.PeriodoAcademicoId && x.Estado != "Anulada")
            .SelectMany(x => x.Detalles)
            .Where(x => requestedSubjectIds.Contains(x.MateriaId))
            .GroupBy(x => x.MateriaId)
            .Select(x => new { MateriaId = x.Key, Total = x.Count() })
            .ToDictionaryAsync(x => x.MateriaId, x => x.Total);

        // Every subject is checked and every failure is kept, so the exception lists all problems
        // at once instead of only the first.
        var detailErrors = new List<string>();
        foreach (var subjectId in requestedSubjectIds)
        {
            var subject = subjects.First(x => x.MateriaId == subjectId);
            var missingPrerequisites = prerequisites
                .Where(x => x.MateriaId == subjectId && !passedPrerequisiteIds.Contains(x.PrerrequisitoMateriaId))
                .OrderBy(x => x.Codigo)
                .Select(x => x.Codigo)
                .ToList();
            if (missingPrerequisites.Count > 0)
            {
                detailErrors.Add($"La materia {subject.Codigo} - {subject.Nombre} tiene prerrequisitos pendientes: {string.Join(", ", missingPrerequisites)}.");
            }

            if (conflicts.Contains(subjectId))
            {
                var existing = currentHistory.First(x => x.MateriaId == subjectId);
                detailErrors.Add($"La materia {subject.Codigo} - {subject.Nombre} ya existe en el record académico del estudiante con estado {existing.Estado}.");
            }

            var occupied = occupancy.GetValueOrDefault(subjectId);
            if (occupied >= subject.CupoMaximo)
            {
                detailErrors.Add($"La materia {subject.Codigo} - {subject.Nombre} ya no tiene cupos disponibles.");
            }
        }

        var totalMateriasNuevas = requestedSubjectIds.Count;
        // Credits come from the subject records. For example, subjects of 4, 4 and 3 credits total
        // 11, which passes a limit of 20.
        var totalCreditos = subjects.Sum(x => x.Creditos);

        // Load institutional credit limits
        var creditConfiguration = await GetConfigurationAsync();
        // Only a maximum is configured; a value equal to the limit passes.
        if (totalCreditos > creditConfiguration.CreditosMaximosPorSemestre)
        {
            detailErrors.Add($"El total de créditos de la inscripción ({totalCreditos}) excede el límite máximo institucional permitido ({creditConfiguration.CreditosMaximosPorSemestre}). Reduzca las materias seleccionadas.");
        }
        // Before this point nothing has been written except possibly a default configuration row.
        // A rejected request therefore leaves no enrolment, history or invoice.
        if (detailErrors.Count > 0)
        {
            throw new InvalidOperationException(string.Join(" ", detailErrors));
        }

        // Details are attached through the navigation, so EF inserts them together with the
        // enrolment in the first save. Each starts with Horario "Por asignar".
        var enrollment = new Inscripcion
        {
            EstudianteId = student.EstudianteId,
            PeriodoAcademicoId = period.PeriodoAcademicoId,
            Fecha = DateTime.UtcNow,
            Estado = "Procesada",
            TotalCreditos = totalCreditos,
            Detalles = subjects.Select(subject => new InscripcionDetalle
            {
                MateriaId = subject.MateriaId,
                Horario = "Por asignar"
            }).ToList()
        };

        _context.Inscripciones.Add(enrollment);
        // This first save generates InscripcionId, which the invoice below needs as a plain key
        // value.
        await _context.SaveChangesAsync();

        // Each subject gets a Cursando row whose Intento is the earlier row count plus one, so a
        // first attempt is 1. These rows make the same subjects conflicts for any later request.
        foreach (var subject in subjects)
        {
            _context.HistorialMaterias.Add(new HistorialMateria
            {
                EstudianteId = student.EstudianteId,
                MateriaId = subject.MateriaId,
                PeriodoAcademicoId = period.PeriodoAcademicoId,
                Intento = attemptsBySubject.GetValueOrDefault(subject.MateriaId) + 1,
                Estado = "Cursando",
                FechaCreacion = DateTime.UtcNow
            });
        }

        // Subtotal is credits times the configured cost per credit; 11 credits at 1500 give 16500.
        // With no discount, Total and BalancePendiente start at that amount, and the invoice is
        // due 30 days after creation.
        var invoice = new Factura
        {
            NumeroFactura = await GenerateInvoiceNumberAsync(DateTime.UtcNow),
            EstudianteId = student.EstudianteId,
            InscripcionId = enrollment.InscripcionId,
            Fecha = DateTime.UtcNow,
            FechaVencimiento = DateTime.UtcNow.AddDays(30),
            Subtotal = enrollment.TotalCreditos * creditConfiguration.CostoPorCredito,
            Descuento = 0,
            Estado = "Pendiente"
        };

        invoice.Total = invoice.Subtotal;
        invoice.BalancePendiente = invoice.Total;
        _context.Facturas.Add(invoice);

        // The second save writes the history rows and the invoice together, and fills FacturaId
        // for the result.
        await _context.SaveChangesAsync();

        // The career name is read again from Carreras. FirstAsync throws if the student's career
        // row does not exist.
        return new InscripcionResultadoDto
        {
            InscripcionId = enrollment.InscripcionId,
            FacturaId = invoice.FacturaId,
            NumeroFactura = invoice.NumeroFactura,
            Fecha = enrollment.Fecha,
            Matricula = student.Matricula,
            Estudiante = student.Nombres + " " + student.Apellidos,
            Carrera = (await _context.Carreras.AsNoTracking().FirstAsync(x => x.CarreraId == student.CarreraId)).Nombre,
            Periodo = period.Nombre,
            TotalCreditos = enrollment.TotalCreditos,
            CostoPorCredito = creditConfiguration.CostoPorCredito,
            Total = invoice.Total,
            Materias = subjects.Select(subject => new InscripcionMateriaComprobanteDto
            {
                MateriaId = subject.MateriaId,
                Codigo = subject.Codigo,
                Nombre = subject.Nombre,
                Creditos = subject.Creditos,
                Semestre = subject.SemestreRecomendado,
                Horario = "Por asignar"
            }).ToList()
        };
    }

    /// <summary>
    /// Lists enrolments newest first, each with its latest invoice. Filters are optional: period,
    /// exact status and free text. A null or non-positive period id, and a blank status or filter,
    /// add no condition.
    /// </summary>
    public async Task<List<InscripcionListaDto>> BuscarInscripcionesAsync(
    string? filtro = null,
    string? estado = null,
    int? periodoAcademicoId = null)
    {
        var normalizedFilter = string.IsNullOrWhiteSpace(filtro) ? null : filtro.Trim();
        var normalizedStatus = string.IsNullOrWhiteSpace(estado) ? null : estado.Trim();

        // Projecting first lets the filters below work on the flattened name, career and period
        // text while still being translated to SQL.
        var query = _context.Inscripciones
            .AsNoTracking()
            .Select(x => new
            {
                x.InscripcionId,
                x.Fecha,
                Matricula = x.Estudiante.Matricula,
                Estudiante = x.Estudiante.Nombres + " " + x.Estudiante.Apellidos,
                Carrera = x.Estudiante.Carrera.Nombre,
                Periodo = x.PeriodoAcademico.Nombre,
                TotalMaterias = x.Detalles.Count,
                x.TotalCreditos,
                x.Estado,
                x.PeriodoAcademicoId
            });

        if (periodoAcademicoId is > 0)
        {
            query = query.Where(x => x.PeriodoAcademicoId == periodoAcademicoId.Value);
        }

        if (normalizedStatus != null)
        {
            query = query.Where(x => x.Estado == normalizedStatus);
        }

        if (normalizedFilter != null)
        {
            // Text is matched against matrícula, full name, career or period name; letter-case
            // handling follows the database collation.
            query = query.Where(x =>
                x.Matricula.Contains(normalizedFilter) ||
                x.Estudiante.Contains(normalizedFilter) ||
                x.Carrera.Contains(normalizedFilter) ||
                x.Periodo.Contains(normalizedFilter));
        }

        var enrollments = await query
            .OrderByDescending(x => x.Fecha)
            .ThenByDescending(x => x.InscripcionId)
            .ToListAsync();

        var enrollmentIds = enrollments.Select(x => x.InscripcionId).ToList();
        // A single query reads only the invoices linked to the listed enrolments.
        var invoiceRows = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.InscripcionId.HasValue && enrollmentIds.Contains(x.InscripcionId.Value))
            .Select(x => new InvoiceRow
            {
                InscripcionId = x.InscripcionId!.Value,
                NumeroFactura = x.NumeroFactura,
                Total = x.Total,
                Balance = x.BalancePendiente
            })
            .ToListAsync();

        // When an enrolment has several invoices, the greatest number compared as text is kept.
        // Enrolments without an invoice show "Sin factura" and zero amounts.
        var invoiceByEnrollment = invoiceRows
            .GroupBy(x => x.InscripcionId)
            .ToDictionary(x => x.Key, x => x.OrderByDescending(y => y.NumeroFactura).First());

        return enrollments.Select(x =>
        {
            invoiceByEnrollment.TryGetValue(x.InscripcionId, out var invoice);

            return new InscripcionListaDto
            {
                InscripcionId = x.InscripcionId,
                Fecha = x.Fecha,
                Matricula = x.Matricula,
                Estudiante = x.Estudiante,
                Carrera = x.Carrera,
                Periodo = x.Periodo,
                TotalMaterias = x.TotalMaterias,
                TotalCreditos = x.TotalCreditos,
                Estado = x.Estado,
                NumeroFactura = invoice?.NumeroFactura ?? "Sin factura",
                TotalFacturado = invoice?.Total ?? 0,
                BalancePendiente = invoice?.Balance ?? 0
            };
        }).ToList();
    }

    /// <summary>
    /// Loads one enrolment for its receipt: header, subjects, all linked invoices in ascending
    /// order, and the amounts of the newest invoice. It throws when the id does not exist.
    /// </summary>
    public async Task<InscripcionDetalleProfesionalDto> ObtenerDetalleAsync(int inscripcionId)
    {
        var inscripcion = await _context.Inscripciones
            .AsNoTracking()
            .Where(x => x.InscripcionId == inscripcionId)
            .Select(x => new
            {
                x.InscripcionId,
                x.Fecha,
                x.Estado,
                TotalMaterias = x.Detalles.Count,
                x.TotalCreditos,
                Matricula = x.Estudiante.Matricula,
                Estudiante = x.Estudiante.Nombres + " " + x.Estudiante.Apellidos,
                x.Estudiante.Documento,
                Carrera = x.Estudiante.Carrera.Nombre,
                Periodo = x.PeriodoAcademico.Nombre,
                PeriodoInicio = x.PeriodoAcademico.FechaInicio,
                PeriodoFin = x.PeriodoAcademico.FechaFin,
                x.PeriodoAcademicoId
            })
            .FirstOrDefaultAsync()
            ?? throw new InvalidOperationException($"La inscripción con identificador {inscripcionId} no existe.");

        var facturas = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.InscripcionId == inscripcionId)
            .OrderBy(x => x.NumeroFactura)
            .Select(x => new InscripcionComprobanteFacturaDto
            {
                FacturaId = x.FacturaId,
                NumeroFactura = x.NumeroFactura,
                Fecha = x.Fecha,
                Estado = x.Estado,
                Total = x.Total,
                Balance = x.BalancePendiente
            })
            .ToListAsync();

        // The receipt and the page show the enrolment's newest invoice, as the list does; only
        // payments that are not voided block voiding the enrolment.
        var factura = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.InscripcionId == inscripcionId)
            .OrderByDescending(x => x.NumeroFactura)
            .Select(x => new { x.FacturaId, x.NumeroFactura, x.Subtotal, x.Descuento, x.Total, x.BalancePendiente, TienePagos = x.Pagos.Any(p => p.Anulacion == null) })
            .FirstOrDefaultAsync();

        // Details whose subject is missing are skipped, and blank schedules show "Por asignar".
        // Rows are ordered by semester, then code.
        var detalles = await _context.InscripcionDetalles
            .AsNoTracking()
            .Where(x => x.InscripcionId == inscripcionId && x.Materia != null)
            .OrderBy(x => x.Materia!.SemestreRecomendado)
            .ThenBy(x => x.Materia!.Codigo)
            .Select(x => new InscripcionMateriaComprobanteDto
            {
                MateriaId = x.MateriaId,
                Codigo = x.Materia!.Codigo,
                Nombre = x.Materia.Nombre,
                Creditos = x.Materia.Creditos,
                Semestre = x.Materia.SemestreRecomendado,
                Horario = string.IsNullOrWhiteSpace(x.Horario) ? "Por asignar" : x.Horario
            })
            .ToListAsync();

        // Without an invoice, FacturaId, all amounts and TienePagos fall back to 0 and false.
        return new InscripcionDetalleProfesionalDto
        {
            InscripcionId = inscripcion.InscripcionId,
            Fecha = inscripcion.Fecha,
            Estado = inscripcion.Estado,
            Matricula = inscripcion.Matricula,
            Estudiante = inscripcion.Estudiante,
            Documento = inscripcion.Documento,
            Carrera = inscripcion.Carrera,
            Periodo = inscripcion.Periodo,
            PeriodoInicio = inscripcion.PeriodoInicio,
            PeriodoFin = inscripcion.PeriodoFin,
            TotalMaterias = inscripcion.TotalMaterias,
            TotalCreditos = inscripcion.TotalCreditos,
            FacturaId = factura?.FacturaId ?? 0,
            NumeroFactura = factura?.NumeroFactura ?? "Sin factura",
            Subtotal = factura?.Subtotal ?? 0,
            Descuento = factura?.Descuento ?? 0,
            Total = factura?.Total ?? 0,
            BalancePendiente = factura?.BalancePendiente ?? 0,
            TienePagos = factura?.TienePagos ?? false,
            Materias = detalles,
            Facturas = facturas
        };
    }

    /// <summary>
    /// Counts enrolments of all periods by status, sums enrolled credits, and sums non-voided
    /// payments made on enrolment invoices.
    /// </summary>
    public async Task<InscripcionResumenProfesionalDto> ObtenerResumenAsync()
    {
        var inscripciones = await _context.Inscripciones
            .AsNoTracking()
            .Include(x => x.PeriodoAcademico)
            .Select(x => new
            {
                x.InscripcionId,
                x.Estado,
                x.PeriodoAcademicoId,
                x.Fecha
            })
            .ToListAsync();

        // Load enrollment details to get real subject credits
        var allEnrollmentIds = inscripciones.Select(x => x.InscripcionId).ToList();
        // Credits come from each subject's current Creditos through the details, not from the
        // stored TotalCreditos. For example, an active enrolment with subjects of 4 and 3 credits
        // plus a voided one of 5 give 7.
        var enrollmentDetailsWithCredits = await _context.InscripcionDetalles
            .AsNoTracking()
            .Where(x => allEnrollmentIds.Contains(x.InscripcionId) && x.Materia != null)
            .Select(x => new
            {
                x.InscripcionId,
                x.MateriaId,
                Creditos = x.Materia!.Creditos
            })
            .ToListAsync();

        // Calculate active credits (excluding Anulada)
        var totalCreditosInscritos = inscripciones
            .Where(x => x.Estado != "Anulada")
            .Join(enrollmentDetailsWithCredits, i => i.InscripcionId, d => d.InscripcionId, (i, d) => d.Creditos)
            .Sum();

        // Calculate payments applied to invoices that belong to an enrollment
        var pagosConInscripcionId = await _context.Pagos
            .AsNoTracking()
            .Include(x => x.Anulacion)
            .Where(x => x.Anulacion == null)
            .Join(_context.Facturas.AsNoTracking(), p => p.FacturaId, f => f.FacturaId, (p, f) => new { p.Monto, f.InscripcionId })
            .Where(x => x.InscripcionId != null)
            .Select(x => new { x.Monto })
            .ToListAsync();

        // Each remaining row is one non-voided payment on an invoice tied to an enrolment.
        // Payments on invoices without an enrolment are left out.
        var totalPagadoAplicado = pagosConInscripcionId.Sum(x => x.Monto);

        // PeriodoActivo is the period name of the first loaded enrolment whose period is active.
        // It is evaluated in memory, running a query for each enrolment checked. Without such an
        // enrolment the text "Período activo" is used.
        return new InscripcionResumenProfesionalDto
        {
            TotalesInscripciones = inscripciones.Count,
            InscripcionesActivas = inscripciones.Count(x => x.Estado != "Anulada"),
            Anuladas = inscripciones.Count(x => x.Estado == "Anulada"),
            Procesadas = inscripciones.Count(x => x.Estado == "Procesada"),
            Pendientes = inscripciones.Count(x => x.Estado == "Pendiente"),
            CreditosInscritos = totalCreditosInscritos,
            TotalPagadoAplicado = totalPagadoAplicado,
            PeriodoActivo = inscripciones
                .Where(x => x.PeriodoAcademicoId != null && _context.PeriodosAcademicos.Any(p => p.PeriodoAcademicoId == x.PeriodoAcademicoId && p.Activo))
                .Select(x => _context.PeriodosAcademicos.First(p => p.PeriodoAcademicoId == x.PeriodoAcademicoId).Nombre)
                .FirstOrDefault() ?? "Período activo"
        };
    }

    /// <summary>
    /// Summarises only the active period: non-voided enrolments, distinct students, stored credits
    /// and invoiced totals. When no period is active it returns a DTO with default values instead
    /// of throwing.
    /// </summary>
    public async Task<InscripcionResumenProfesionalDto> ObtenerResumenProfesionalAsync() {
        var period = await _context.PeriodosAcademicos
            .AsNoTracking()
            .Where(x => x.Activo)
            .OrderByDescending(x => x.FechaInicio)
            .FirstOrDefaultAsync();

        if (period is null)
            return new InscripcionResumenProfesionalDto();

        var inscripciones = await _context.Inscripciones
            .AsNoTracking()
            .Where(x => x.PeriodoAcademicoId == period.PeriodoAcademicoId && x.Estado != "Anulada")
            .Select(x => new {
                x.InscripcionId,
                x.EstudianteId,
                x.TotalCreditos
            })
            .ToListAsync();

        var enrollmentIds = inscripciones.Select(x => x.InscripcionId).ToList();

        // The invoice query is skipped for an empty id list. Invoices with Estado Anulada are
        // excluded from TotalFacturado.
        var totalesFacturas = enrollmentIds.Count == 0
            ? new List<decimal>()
            : await _context.Facturas
                .AsNoTracking()
                .Where(x => x.InscripcionId.HasValue
                         && enrollmentIds.Contains(x.InscripcionId.Value)
                         && x.Estado != "Anulada")
                .Select(x => x.Total)
                .ToListAsync();

        // A student with two enrolments counts twice in InscripcionesActivas but once in
        // EstudiantesInscritos.
        return new InscripcionResumenProfesionalDto {
            PeriodoActivo = period.Nombre,
            FechaFinPeriodo = period.FechaFin,
            InscripcionesActivas = inscripciones.Count,
            EstudiantesInscritos = inscripciones.Select(x => x.EstudianteId).Distinct().Count(),
            CreditosInscritos = inscripciones.Sum(x => x.TotalCreditos),
            TotalFacturado = totalesFacturas.Sum()
        };
    }

    /// <summary>
    /// When several periods are active, the one with the latest FechaInicio is used. No active
    /// period throws, which stops search, preparation and creation.
    /// </summary>
    private async Task<PeriodoAcademico> GetActivePeriodAsync()
    {
        return await _context.PeriodosAcademicos
            .AsNoTracking()
            .Where(x => x.Activo)
            .OrderByDescending(x => x.FechaInicio)
            .FirstOrDefaultAsync()
            ?? throw new InvalidOperationException("No existe un período académico activo. Active uno en el módulo Períodos antes de inscribir.");
    }

    /// <summary>
    /// Returns the first configuration row, or creates and saves one holding the entity's default
    /// values. That save also commits any other pending tracked changes in the shared context.
    /// </summary>
    private async Task<ConfiguracionSistema> GetConfigurationAsync()
    {
        var configuration = await _context.ConfiguracionesSistema.FirstOrDefaultAsync();
        if (configuration != null)
        {
            return configuration;
        }

        configuration = new ConfiguracionSistema();
        _context.ConfiguracionesSistema.Add(configuration);
        await _context.SaveChangesAsync();
        return configuration;
    }

    /// <summary>
    /// Builds numbers as F-, year and month of the date, a dash and a four-digit sequence. If
    /// sequence 0001 of that month is free it is returned. Otherwise the greatest number with the
    /// month prefix, compared as text, is read and its last four characters incremented, so 0012
    /// gives 0013. If those characters do not parse, the sequence stays 1.
    /// </summary>
    private async Task<string> GenerateInvoiceNumberAsync(DateTime date)
    {
        var prefix = date.ToString("yyyyMM");
        var candidate = $"F-{prefix}-0001";
        var existsCandidate = await _context.Facturas
            .AnyAsync(x => x.NumeroFactura == candidate);

        if (existsCandidate)
        {
            var latest = await _context.Facturas
                .AsNoTracking()
                .Where(x => x.NumeroFactura.StartsWith("F-" + prefix + "-"))
                .OrderByDescending(x => x.NumeroFactura)
                .Select(x => x.NumeroFactura)
                .FirstOrDefaultAsync();

            var nextSequence = 1;
            if (!string.IsNullOrWhiteSpace(latest) && latest.Length >= 4)
            {
                var suffix = latest[^4..];
                if (int.TryParse(suffix, out var currentSequence))
                {
                    nextSequence = currentSequence + 1;
                }
            }

            candidate = $"F-{prefix}-{nextSequence:0000}";
        }

        return candidate;
    }

    /// <summary>
    /// Receives the rows of the raw prerequisite SQL, mapped by matching the column aliases to
    /// these property names.
    /// </summary>
    private sealed class PrerequisiteRow
    {
        public int MateriaId { get; init; }
        public int PrerrequisitoMateriaId { get; init; }
        public string Codigo { get; init; } = string.Empty;
        public string Nombre { get; init; } = string.Empty;
    }

    /// <summary>
    /// Holds the number of non-voided seats taken per subject, used as the dictionary source in
    /// preparation.
    /// </summary>
    private sealed class OccupancyRow
    {
        public int MateriaId { get; init; }
        public int Total { get; init; }
    }

    /// <summary>
    /// Carries one invoice's number and amounts per enrolment, so the list can keep the newest
    /// invoice for each.
    /// </summary>
    private sealed class InvoiceRow
    {
        public int InscripcionId { get; init; }
        public string NumeroFactura { get; init; } = string.Empty;
        public decimal Total { get; init; }
        public decimal Balance { get; init; }
    }
}
