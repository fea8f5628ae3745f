/*
 * Serves the single personal student profile and builds dashboard, curriculum, semester and
 * finance summaries for it. The profile and summary methods first resolve the student's id through
 * PersonalProfileResolver. When no id or no matching row is found, they return an empty DTO
 * instead of throwing. GuardarPerfilAsync normalizes, validates and de-duplicates the input. It
 * then saves the student and records its id in the first system configuration row, both inside one
 * transaction. The summaries read with no-tracking queries, aggregate in memory and share helpers
 * for the next amount due, progress percentages and state labels.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Data.Runtime;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

/// <summary>
/// Every query and save goes through the one injected AppDbContext, so the entities that
/// GuardarPerfilAsync tracks belong to that context. The route service is reached only through
/// GetRouteSafelyAsync.
/// </summary>
public sealed class PersonalWorkspaceService : IPersonalWorkspaceService
{
    private readonly AppDbContext _context;
    private readonly IRutaAcademicaService _route;

    public PersonalWorkspaceService(AppDbContext context, IRutaAcademicaService route)
    {
        _context = context;
        _route = route;
    }

    /// <summary>
    /// Passes the resolver's result through unchanged, including null when it finds no id.
    /// </summary>
    public async Task<int?> ObtenerEstudiantePersonalIdAsync()
        => await PersonalProfileResolver.ResolveIdAsync(_context);

    public async Task<PersonalProfileDto> ObtenerPerfilAsync()
    {
        var personalId = await PersonalProfileResolver.ResolveIdAsync(_context);
        // No personal profile configured yields an empty DTO rather than an error.
        if (personalId is null) return new PersonalProfileDto();

        // Carrera is included so MapProfile can show the career name rather than "Sin carrera". No
        // tracking is needed because nothing is written here.
        var student = await _context.Estudiantes
            .AsNoTracking()
            .Include(x => x.Carrera)
            .FirstOrDefaultAsync(x => x.EstudianteId == personalId.Value);

        // A resolved id whose student row no longer exists is treated the same as having no
        // profile.
        return student is null ? new PersonalProfileDto() : MapProfile(student);
    }

    /// <summary>
    /// Lists only active careers, sorted by name. GuardarPerfilAsync checks Activa again, so a
    /// career deactivated after this list was shown is still rejected.
    /// </summary>
    public async Task<List<PersonalOptionDto>> ObtenerCarrerasAsync()
        => await _context.Carreras
            .AsNoTracking()
            .Where(x => x.Activa)
            .OrderBy(x => x.Nombre)
            .Select(x => new PersonalOptionDto { Id = x.CarreraId, Nombre = x.Nombre, Codigo = x.Codigo })
            .ToListAsync();

    /// <summary>
    /// Normalization runs before validation, so the length limits apply to trimmed values. Example:
    /// " ab-12 " becomes "AB-12", with 5 characters, and passes. Both steps finish before any
    /// database query.
    /// </summary>
    public async Task<PersonalProfileDto> GuardarPerfilAsync(PersonalProfileSaveDto perfil)
    {
        NormalizeProfile(perfil);
        ValidateProfile(perfil);

        // The career is loaded here and reused after the commit to fill the navigation property
        // for the returned DTO.
        var career = await _context.Carreras.FirstOrDefaultAsync(
            x => x.CarreraId == perfil.CarreraId && x.Activa)
            ?? throw new InvalidOperationException("Selecciona una carrera activa para tu perfil.");

        var personalId = await PersonalProfileResolver.ResolveIdAsync(_context);
        // The student is loaded with tracking, so the field assignments below become an UPDATE on
        // SaveChangesAsync instead of an insert.
        var student = personalId is null
            ? null
            : await _context.Estudiantes.Include(x => x.Carrera)
                .FirstOrDefaultAsync(x => x.EstudianteId == personalId.Value);

        // A new profile uses 0 so the duplicate checks compare against every existing student; an
        // existing one excludes itself so it can keep its own matrícula, document and email.
        int currentId = student?.EstudianteId ?? 0;
        // All duplicate checks run before a new student is added to the context, so a rejected
        // save leaves nothing attached. The matrícula is compared in its upper-cased form.
        if (await _context.Estudiantes.AnyAsync(x => x.EstudianteId != currentId && x.Matricula == perfil.Matricula))
            throw new InvalidOperationException("La matrícula ya está registrada.");
        // Empty document and email are allowed to repeat across students; only non-blank values
        // must be unique.
        if (!string.IsNullOrWhiteSpace(perfil.Documento) &&
            await _context.Estudiantes.AnyAsync(x => x.EstudianteId != currentId && x.Documento == perfil.Documento))
            throw new InvalidOperationException("El documento ya está registrado.");
        // The email is compared in the lower-cased form produced by NormalizeProfile.
        if (!string.IsNullOrWhiteSpace(perfil.Email) &&
            await _context.Estudiantes.AnyAsync(x => x.EstudianteId != currentId && x.Email == perfil.Email))
            throw new InvalidOperationException("El correo ya está registrado.");

        // Captured before student is replaced by a new entity, so the log records "Crear" only
        // when no row existed.
        bool isNew = student is null;
        if (student is null)
        {
            // These defaults apply only to new students. An existing student keeps its academic
            // state, creation date and index.
            student = new Estudiante
            {
                EstadoAcademico = "Activo",
                FechaCreacion = DateTime.Now,
                IndiceAcademico = 0m
            };
            // Add only marks the entity for insertion. The INSERT happens at the first
            // SaveChangesAsync inside the transaction.
            _context.Estudiantes.Add(student);
        }

        // Every editable field is overwritten from the normalized DTO, so a blank optional field
        // is stored as an empty string.
        student.Matricula = perfil.Matricula;
        student.Nombres = perfil.Nombres;
        student.Apellidos = perfil.Apellidos;
        student.Documento = perfil.Documento;
        student.Telefono = perfil.Telefono;
        student.Email = perfil.Email;
        student.CarreraId = career.CarreraId;
        student.FechaIngreso = perfil.FechaIngreso.Date;
        student.FechaActualizacion = DateTime.Now;

        // await using disposes the transaction when the method leaves this scope, after either a
        // commit or a rollback.
        await using var transaction = await _context.Database.BeginTransactionAsync();
        try
        {
            // The first save assigns the generated EstudianteId to a new student, which the system
            // configuration needs before the second save; both saves share one transaction so a
            // failure leaves neither the student nor the pointer behind.
            await _context.SaveChangesAsync();
            // FirstAsync throws if no configuration row exists, which rolls back the student just
            // saved.
            var sistema = await _context.ConfiguracionesSistema.OrderBy(x => x.ConfiguracionSistemaId).FirstAsync();
            // Stores the (possibly just generated) id in the configuration row that was read first
            // by ConfiguracionSistemaId.
            sistema.PerfilPersonalEstudianteId = student.EstudianteId;
            sistema.FechaActualizacion = DateTime.Now;
            // The log entry goes out with the second save, so it exists only if the pointer update
            // commits as well.
            _context.LogsSistema.Add(new LogSistema
            {
                Fecha = DateTime.Now,
                Modulo = "Mi perfil",
                Accion = isNew ? "Crear" : "Actualizar",
                Detalle = $"Perfil personal {student.Matricula} · {student.Nombres} {student.Apellidos}"
            });
            await _context.SaveChangesAsync();
            await transaction.CommitAsync();
        }
        catch
        {
            // After rolling back, the original exception is rethrown unchanged, so callers see the
            // validation or database error itself.
            await transaction.RollbackAsync();
            throw;
        }

        // The student was loaded or created without its career in the tracked graph for a new
        // record, so it is set here so MapProfile returns the career name instead of "Sin
        // carrera".
        student.Carrera = career;
        // The entity is mapped after the commit, so EstudianteId holds the database-generated
        // value for a new student.
        return MapProfile(student);
    }

    /// <summary>
    /// The queries below are awaited one after another, as a single DbContext does not allow
    /// overlapping operations.
    /// </summary>
    public async Task<PersonalDashboardDto> ObtenerDashboardAsync()
    {
        var student = await GetPersonalStudentAsync();
        if (student is null) return new PersonalDashboardDto();

        int studentId = student.EstudianteId;
        int careerId = student.CarreraId;

        // If several periods are flagged active, the one with the latest FechaInicio is used.
        var activePeriod = await _context.PeriodosAcademicos
            .AsNoTracking()
            .Where(x => x.Activo)
            .OrderByDescending(x => x.FechaInicio)
            .FirstOrDefaultAsync();

        // The whole history is loaded once with subject and period, then split in memory into
        // current and approved records.
        var history = await _context.HistorialMaterias
            .AsNoTracking()
            .Include(x => x.Materia)
            .Include(x => x.PeriodoAcademico)
            .Where(x => x.EstudianteId == studentId)
            .ToListAsync();

        int? activePeriodId = activePeriod?.PeriodoAcademicoId;
        // When no period is active, every enrolled or in-progress record counts as current,
        // whatever its period.
        var current = history
            .Where(x => (x.Estado == "Inscrita" || x.Estado == "En curso") &&
                (activePeriodId is null || x.PeriodoAcademicoId == activePeriodId.Value))
            .OrderBy(x => x.Materia?.Codigo)
            .ToList();

        // Only records whose state is exactly "Aprobada" count toward approved credits.
        var completed = history.Where(x => x.Estado == "Aprobada").ToList();
        // A subject retaken and approved more than once is counted once, at its largest credit
        // value, so repeats do not inflate progress.
        int approvedCredits = completed.GroupBy(x => x.MateriaId).Sum(x => x.Max(y => y.Creditos));

        // The cast to int? lets SumAsync return null on a career with no active subjects, which
        // becomes 0 instead of failing.
        int totalCredits = await _context.Materias
            .AsNoTracking()
            .Where(x => x.CarreraId == careerId && x.Activa)
            .SumAsync(x => (int?)x.Creditos) ?? 0;

        // Voided invoices are excluded. The same list is handed to GetNextDueAsync, so invoices
        // are not queried twice.
        var invoices = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.EstudianteId == studentId && x.Estado != "Anulada")
            .ToListAsync();
        // Negative balances (overpayments) are floored at zero so they cannot offset what is owed
        // on other invoices.
        decimal balance = invoices.Sum(x => Math.Max(0m, x.BalancePendiente));

        var nextDue = await GetNextDueAsync(studentId, invoices);
        // A failure building the academic route must not break the dashboard; a placeholder route
        // is shown instead.
        var route = await GetRouteSafelyAsync();

        // CreditosAprobados here counts every approved subject, unlike ObtenerCarreraAsync, which
        // counts only the career's active subjects, so the two progress figures can differ.
        // PeriodoActual falls back from the active period to the first current record's period,
        // then to fixed text.
        return new PersonalDashboardDto
        {
            TienePerfil = true,
            EstudianteId = studentId,
            Nombre = string.IsNullOrWhiteSpace(student.Nombres) ? "Estudiante" : student.Nombres,
            Carrera = student.Carrera?.Nombre ?? "Sin carrera",
            PeriodoActual = activePeriod?.Nombre ?? current.FirstOrDefault()?.PeriodoAcademico?.Nombre ?? "Sin semestre activo",
            IndiceAcumulado = student.IndiceAcademico,
            MateriasActuales = current.Count,
            CreditosActuales = current.Sum(x => x.Creditos),
            CreditosAprobados = approvedCredits,
            CreditosTotales = totalCredits,
            ProgresoPorcentaje = CalculateProgress(approvedCredits, totalCredits),
            BalancePendiente = balance,
            ProximoVencimiento = nextDue?.Date,
            ProximoMonto = nextDue?.Amount ?? 0m,
            ProximoConcepto = nextDue?.Description ?? "Sin compromisos próximos",
            ProximaMateriaCodigo = route.ProximaMateriaCodigo,
            ProximaMateria = route.ProximaMateria,
            ProximaMateriaCreditos = route.ProximaMateriaCreditos,
            ProximaMateriaMotivo = route.ProximaMateriaMotivo,
            MateriasDisponibles = route.MateriasDisponibles,
            MateriasBloqueadas = route.MateriasBloqueadas,
            Materias = current.Select(x => new PersonalMateriaActualDto
            {
                Codigo = x.Materia?.Codigo ?? string.Empty,
                Materia = x.Materia?.Nombre ?? "Materia",
                Creditos = x.Creditos,
                Estado = x.Estado,
                Periodo = x.PeriodoAcademico?.Nombre ?? string.Empty
            }).ToList()
        };
    }

    /// <summary>
    /// Builds the curriculum view: every active subject of the student's career with its state, and
    /// credit and subject progress.
    /// </summary>
    public async Task<PersonalCareerOverviewDto> ObtenerCarreraAsync()
    {
        var student = await GetPersonalStudentAsync();
        if (student is null) return new PersonalCareerOverviewDto();

        // This order (recommended semester, then code) is the order of the pensum list returned to
        // the caller.
        var subjects = await _context.Materias
            .AsNoTracking()
            .Where(x => x.CarreraId == student.CarreraId && x.Activa)
            .OrderBy(x => x.SemestreRecomendado)
            .ThenBy(x => x.Codigo)
            .ToListAsync();

        // Attempts are sorted newest first, and each per-subject list in bySubject keeps that
        // order.
        var history = await _context.HistorialMaterias
            .AsNoTracking()
            .Where(x => x.EstudianteId == student.EstudianteId)
            .OrderByDescending(x => x.Intento)
            .ToListAsync();
        // Subjects never attempted have no key, so GetValueOrDefault yields null and
        // ResolveSubjectState returns "Pendiente".
        var bySubject = history.GroupBy(x => x.MateriaId)
            .ToDictionary(x => x.Key, x => x.ToList());

        // Only subjects still active in the career count, so approvals of subjects outside the
        // curriculum add no progress.
        int approvedCredits = subjects.Where(x => bySubject.TryGetValue(x.MateriaId, out var h)
            && h.Any(y => y.Estado == "Aprobada")).Sum(x => x.Creditos);
        // Uses the same approval test as approvedCredits, so the subject count and the credit
        // total always agree on which subjects are approved.
        int approvedCount = subjects.Count(x => bySubject.TryGetValue(x.MateriaId, out var h)
            && h.Any(y => y.Estado == "Aprobada"));
        // The total includes every active subject of the career. Example: subjects of 4, 3 and 3
        // credits with only the 4-credit one approved give 4 of 10, which is 40.0 percent.
        int totalCredits = subjects.Sum(x => x.Creditos);

        // Semestre is raised to at least 1, so a zero or negative recommended semester is shown in
        // the first semester.
        return new PersonalCareerOverviewDto
        {
            TienePerfil = true,
            Carrera = student.Carrera?.Nombre ?? "Sin carrera",
            CodigoCarrera = student.Carrera?.Codigo ?? string.Empty,
            CreditosTotales = totalCredits,
            CreditosAprobados = approvedCredits,
            ProgresoPorcentaje = CalculateProgress(approvedCredits, totalCredits),
            MateriasTotales = subjects.Count,
            MateriasAprobadas = approvedCount,
            Materias = subjects.Select(x => new PersonalPensumItemDto
            {
                Semestre = Math.Max(1, x.SemestreRecomendado),
                Codigo = x.Codigo,
                Materia = x.Nombre,
                Creditos = x.Creditos,
                Estado = ResolveSubjectState(bySubject.GetValueOrDefault(x.MateriaId))
            }).ToList()
        };
    }

    /// <summary>
    /// Builds the per-period history with a credit-weighted index per period, plus the list of
    /// subjects currently being taken.
    /// </summary>
    public async Task<PersonalSemesterOverviewDto> ObtenerSemestresAsync()
    {
        var student = await GetPersonalStudentAsync();
        if (student is null) return new PersonalSemesterOverviewDto();

        var history = await _context.HistorialMaterias
            .AsNoTracking()
            .Include(x => x.Materia)
            .Include(x => x.PeriodoAcademico)
            .Where(x => x.EstudianteId == student.EstudianteId)
            .ToListAsync();

        var active = await _context.PeriodosAcademicos.AsNoTracking()
            .Where(x => x.Activo).OrderByDescending(x => x.FechaInicio).FirstOrDefaultAsync();
        // Uses the same rule for current records as ObtenerDashboardAsync: enrolled or in
        // progress, limited to the active period when there is one.
        var current = history
            .Where(x => (x.Estado == "Inscrita" || x.Estado == "En curso") &&
                (active is null || x.PeriodoAcademicoId == active.PeriodoAcademicoId))
            .OrderBy(x => x.Materia?.Codigo).ToList();

        // Records whose period did not load are left out of the period list, though they can still
        // appear among current records.
        var semesters = history
            .Where(x => x.PeriodoAcademico is not null)
            .GroupBy(x => x.PeriodoAcademicoId)
            .Select(group =>
            {
                // Each group is non-empty and every record in it has a loaded period, so First()
                // and the null-forgiving operator do not fail.
                var period = group.First().PeriodoAcademico!;
                // The term index uses only graded records with credits; in-progress, withdrawn and
                // zero-credit records are left out to avoid skewing it or dividing by zero.
                var scored = group.Where(x => x.Estado is "Aprobada" or "Reprobada" && x.Creditos > 0).ToList();
                // Only graded credits form the divisor, while the Creditos field below sums every
                // record in the period.
                int credits = scored.Sum(x => x.Creditos);
                // Negative quality points are treated as zero. Example: 30 quality points over 10
                // graded credits gives an index of 3.00.
                decimal quality = scored.Sum(x => Math.Max(0m, x.PuntosCalidad));
                // An active period is always labelled "Actual", whatever its records hold.
                // Materias counts distinct subjects, so two attempts at one subject in the same
                // period count once.
                return new PersonalSemesterItemDto
                {
                    PeriodoAcademicoId = period.PeriodoAcademicoId,
                    Periodo = period.Nombre,
                    FechaInicio = period.FechaInicio,
                    FechaFin = period.FechaFin,
                    Estado = period.Activo ? "Actual" : ResolvePeriodState(group),
                    Materias = group.Select(x => x.MateriaId).Distinct().Count(),
                    Creditos = group.Sum(x => x.Creditos),
                    Indice = credits == 0 ? 0m : Math.Round(quality / credits, 2)
                };
            })
            .OrderByDescending(x => x.FechaInicio)
            .ToList();

        return new PersonalSemesterOverviewDto
        {
            TienePerfil = true,
            PeriodoActual = active?.Nombre ?? current.FirstOrDefault()?.PeriodoAcademico?.Nombre ?? "Sin semestre activo",
            MateriasActuales = current.Count,
            CreditosActuales = current.Sum(x => x.Creditos),
            Semestres = semesters,
            MateriasActualesDetalle = current.Select(x => new PersonalMateriaActualDto
            {
                Codigo = x.Materia?.Codigo ?? string.Empty,
                Materia = x.Materia?.Nombre ?? "Materia",
                Creditos = x.Creditos,
                Estado = x.Estado,
                Periodo = x.PeriodoAcademico?.Nombre ?? string.Empty
            }).ToList()
        };
    }

    /// <summary>
    /// Combines invoices, non-annulled payments, applied benefits and active loans into totals and
    /// a short list of recent movements.
    /// </summary>
    public async Task<PersonalFinanceOverviewDto> ObtenerFinanzasAsync()
    {
        var student = await GetPersonalStudentAsync();
        if (student is null) return new PersonalFinanceOverviewDto();

        int studentId = student.EstudianteId;
        // Invoices are sorted newest first. The list feeds the totals, the movements and
        // GetNextDueAsync.
        var invoices = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.EstudianteId == studentId && x.Estado != "Anulada")
            .OrderByDescending(x => x.Fecha)
            .ToListAsync();
        // These ids limit the payment and benefit queries to this student's non-voided invoices.
        var invoiceIds = invoices.Select(x => x.FacturaId).ToList();

        // With no invoices, the query is skipped and an empty list is used, since no payment can
        // match.
        var payments = invoiceIds.Count == 0
            ? []
            : await _context.Pagos
                .AsNoTracking()
                .Include(x => x.Anulacion)
                .Where(x => invoiceIds.Contains(x.FacturaId))
                .OrderByDescending(x => x.Fecha)
                .ToListAsync();

        // Only benefits in state "Aplicada" are counted. ThenInclude loads the discount, which
        // supplies the movement's code and name.
        var benefits = invoiceIds.Count == 0
            ? []
            : await _context.BecasAplicaciones
                .AsNoTracking()
                .Include(x => x.BecaAsignacion).ThenInclude(x => x!.BecaDescuento)
                .Where(x => invoiceIds.Contains(x.FacturaId) && x.Estado == "Aplicada")
                .OrderByDescending(x => x.Fecha)
                .ToListAsync();

        // Uses the same loan filter (Activo or Mora) as GetNextDueAsync. Negative balances are
        // floored at zero when summed below.
        var credits = await _context.CreditosEstudiantiles
            .AsNoTracking()
            .Where(x => x.EstudianteId == studentId && (x.Estado == "Activo" || x.Estado == "Mora"))
            .ToListAsync();

        var nextDue = await GetNextDueAsync(studentId, invoices);
        // Payments that have an annulment record are excluded from both the paid total and the
        // movement list.
        decimal paid = payments.Where(x => x.Anulacion is null).Sum(x => x.Monto);
        // Merges charges, payments and benefits into one list. Charges carry Cargo, and payments
        // and benefits carry Abono.
        var movements = new List<PersonalFinanceMovementDto>();
        movements.AddRange(invoices.Select(x => new PersonalFinanceMovementDto
        {
            Fecha = x.Fecha,
            Tipo = "Cargo",
            Documento = x.NumeroFactura,
            Descripcion = "Cargo universitario",
            Cargo = x.Total,
            Abono = 0
        }));
        movements.AddRange(payments.Where(x => x.Anulacion is null).Select(x => new PersonalFinanceMovementDto
        {
            Fecha = x.Fecha,
            Tipo = "Pago",
            Documento = x.NumeroRecibo,
            Descripcion = x.TipoPago,
            Cargo = 0,
            Abono = x.Monto
        }));
        movements.AddRange(benefits.Select(x => new PersonalFinanceMovementDto
        {
            Fecha = x.Fecha,
            Tipo = "Beneficio",
            Documento = x.BecaAsignacion?.BecaDescuento?.Codigo ?? "BEN",
            Descripcion = x.BecaAsignacion?.BecaDescuento?.Nombre ?? "Beca o descuento",
            Cargo = 0,
            Abono = x.MontoAplicado
        }));

        // TotalPagado does not include benefits, which are reported apart. FacturasPendientes
        // counts invoices with a positive balance, and only the 12 most recent movements are
        // returned.
        return new PersonalFinanceOverviewDto
        {
            TienePerfil = true,
            TotalFacturado = invoices.Sum(x => x.Total),
            TotalPagado = paid,
            BeneficiosAplicados = benefits.Sum(x => x.MontoAplicado),
            BalancePendiente = invoices.Sum(x => Math.Max(0m, x.BalancePendiente)),
            FinanciamientoPendiente = credits.Sum(x => Math.Max(0m, x.SaldoPendiente)),
            FacturasPendientes = invoices.Count(x => x.BalancePendiente > 0),
            ProximoVencimiento = nextDue?.Date,
            ProximoMonto = nextDue?.Amount ?? 0m,
            ProximoConcepto = nextDue?.Description ?? "Sin compromisos próximos",
            MovimientosRecientes = movements.OrderByDescending(x => x.Fecha).Take(12).ToList()
        };
    }

    /// <summary>
    /// Shared loader for the summaries. It reads without tracking and includes Carrera, and returns
    /// null when no id is resolved or no row matches.
    /// </summary>
    private async Task<Estudiante?> GetPersonalStudentAsync()
    {
        var personalId = await PersonalProfileResolver.ResolveIdAsync(_context);
        if (personalId is null) return null;
        return await _context.Estudiantes.AsNoTracking().Include(x => x.Carrera)
            .FirstOrDefaultAsync(x => x.EstudianteId == personalId.Value);
    }

    /// <summary>
    /// Picks the earliest unpaid commitment across open invoices, active or overdue loan
    /// instalments and active or overdue payment-agreement instalments; ties on date go to the
    /// smaller amount.
    /// Returns null when nothing is owed.
    /// </summary>
    private async Task<PersonalDueItem?> GetNextDueAsync(int studentId, IReadOnlyCollection<Factura> invoices)
    {
        // Each open invoice becomes one candidate for its pending balance, due on the date part of
        // its due date.
        var candidates = invoices
            .Where(x => x.BalancePendiente > 0)
            .Select(x => new PersonalDueItem(x.FechaVencimiento.Date, x.BalancePendiente, "Factura " + x.NumeroFactura))
            .ToList();

        // Only loans in state Activo or Mora contribute instalments.
        var activeCreditIds = await _context.CreditosEstudiantiles
            .AsNoTracking()
            .Where(x => x.EstudianteId == studentId && (x.Estado == "Activo" || x.Estado == "Mora"))
            .Select(x => x.CreditoEstudiantilId)
            .ToListAsync();
        if (activeCreditIds.Count > 0)
        {
            // All unpaid instalments are loaded and then filtered in memory to this student's
            // loans.
            var installments = await _context.CreditoCuotas.AsNoTracking()
                .Where(x => x.Estado != "Pagada")
                .ToListAsync();
            // The remaining amount is instalment plus late fee minus capital, interest and late
            // fee already paid, floored at zero. Example: 500 + 20 − 300 − 50 − 20 = 150.
            candidates.AddRange(installments
                .Where(x => activeCreditIds.Contains(x.CreditoEstudiantilId))
                .Select(x => new PersonalDueItem(
                    x.FechaVencimiento.Date,
                    Math.Max(0m, x.MontoCuota + x.MoraGenerada - x.CapitalPagado - x.InteresPagado - x.MoraPagada),
                    $"Cuota {x.NumeroCuota} de financiamiento")));
        }

        // Payment agreements follow the same Activo or Mora filter as loans.
        var activeAgreementIds = await _context.AcuerdosPago
            .AsNoTracking()
            .Where(x => x.EstudianteId == studentId && (x.Estado == "Activo" || x.Estado == "Mora"))
            .Select(x => x.AcuerdoPagoId)
            .ToListAsync();
        if (activeAgreementIds.Count > 0)
        {
            // As with loans, all unpaid agreement instalments are loaded, then kept only when they
            // belong to this student's agreements.
            var installments = await _context.AcuerdosPagoCuotas.AsNoTracking()
                .Where(x => x.Estado != "Pagada")
                .ToListAsync();
            candidates.AddRange(installments
                .Where(x => activeAgreementIds.Contains(x.AcuerdoPagoId))
                .Select(x => new PersonalDueItem(
                    x.FechaVencimiento.Date,
                    Math.Max(0m, x.Monto - x.MontoPagado),
                    $"Cuota {x.NumeroCuota} de acuerdo")));
        }

        // Candidates with nothing left to pay are dropped. Example: two items due the same day for
        // 100 and 80 give the 80 item.
        return candidates
            .Where(x => x.Amount > 0)
            .OrderBy(x => x.Date)
            .ThenBy(x => x.Amount)
            .FirstOrDefault();
    }

    /// <summary>
    /// Any exception from the route service is swallowed, and a route holding only explanatory text
    /// is returned, so the other route fields keep their defaults.
    /// </summary>
    private async Task<RutaAcademicaResumenDto> GetRouteSafelyAsync()
    {
        // Arguments 15 and 5 are passed through unchanged to the route service.
        try { return await _route.ObtenerRutaAsync(15, 5); }
        catch { return new RutaAcademicaResumenDto { ProximaMateria = "Abre Mi carrera para actualizar tu ruta", ProximaMateriaMotivo = "Tu información personal y financiera se cargó correctamente." }; }
    }

    /// <summary>
    /// A field-by-field copy. Carrera must already be loaded, or the name shows as "Sin carrera".
    /// </summary>
    private static PersonalProfileDto MapProfile(Estudiante student)
    {
        return new PersonalProfileDto
        {
            EstudianteId = student.EstudianteId,
            Matricula = student.Matricula,
            Nombres = student.Nombres,
            Apellidos = student.Apellidos,
            Documento = student.Documento,
            Telefono = student.Telefono,
            Email = student.Email,
            CarreraId = student.CarreraId,
            Carrera = student.Carrera?.Nombre ?? "Sin carrera",
            FechaIngreso = student.FechaIngreso,
            IndiceAcademico = student.IndiceAcademico
        };
    }

    /// <summary>
    /// Mutates the incoming DTO: nulls become empty strings, matrícula is upper-cased and email
    /// lower-cased so the uniqueness checks compare normalized values.
    /// </summary>
    private static void NormalizeProfile(PersonalProfileSaveDto profile)
    {
        // ToUpperInvariant and ToLowerInvariant give the same result whatever the server culture,
        // which keeps stored values comparable.
        profile.Matricula = profile.Matricula?.Trim().ToUpperInvariant() ?? string.Empty;
        profile.Nombres = profile.Nombres?.Trim() ?? string.Empty;
        profile.Apellidos = profile.Apellidos?.Trim() ?? string.Empty;
        profile.Documento = profile.Documento?.Trim() ?? string.Empty;
        profile.Telefono = profile.Telefono?.Trim() ?? string.Empty;
        profile.Email = profile.Email?.Trim().ToLowerInvariant() ?? string.Empty;
        // Drops the time part, so the future-date check and storage work on whole days.
        profile.FechaIngreso = profile.FechaIngreso.Date;
    }

    private static void ValidateProfile(PersonalProfileSaveDto profile)
    {
        // Limits apply to the normalized strings, so a null matrícula, which became empty, fails
        // the minimum of 2. Documento and Telefono have no length check here.
        if (profile.Matricula.Length is < 2 or > 40)
            throw new InvalidOperationException("Indica una matrícula válida de 2 a 40 caracteres.");
        if (profile.Nombres.Length is < 2 or > 100)
            throw new InvalidOperationException("Indica tu nombre.");
        if (profile.Apellidos.Length is < 2 or > 100)
            throw new InvalidOperationException("Indica tus apellidos.");
        // This only rejects non-positive ids. Whether the career exists and is active is checked
        // later against the database.
        if (profile.CarreraId <= 0)
            throw new InvalidOperationException("Selecciona tu carrera.");
        // One day of tolerance allows for time-zone differences around midnight.
        if (profile.FechaIngreso > DateTime.Today.AddDays(1))
            throw new InvalidOperationException("La fecha de ingreso no puede estar en el futuro.");
        // The email is optional. Only a non-blank value is checked for format.
        if (!string.IsNullOrWhiteSpace(profile.Email))
        {
            // MailAddress is used only for its format check; the instance is discarded.
            try { _ = new System.Net.Mail.MailAddress(profile.Email); }
            catch (FormatException) { throw new InvalidOperationException("El correo electrónico no tiene un formato válido."); }
        }
    }

    /// <summary>
    /// Returns a percentage with one decimal, limited to 0–100. Example: 45 of 180 credits gives
    /// 25.0; zero or negative totals give 0.
    /// </summary>
    private static decimal CalculateProgress(int completed, int total)
    {
        if (total <= 0) return 0m;
        // One decimal place. Example: 1 of 3 credits gives 33.333, rounded to 33.3. Completed
        // credits above the total, such as 200 of 180, are capped at 100.
        return Math.Clamp(decimal.Round(completed * 100m / total, 1), 0m, 100m);
    }

    /// <summary>
    /// Priority is approved, then in progress, then failed (shown as "Repetir"), then withdrawn;
    /// any other state falls back to the latest attempt.
    /// </summary>
    private static string ResolveSubjectState(IReadOnlyCollection<HistorialMateria>? history)
    {
        // A null list comes from a subject with no attempts in bySubject.
        if (history is null || history.Count == 0) return "Pendiente";
        if (history.Any(x => x.Estado == "Aprobada")) return "Aprobada";
        if (history.Any(x => x.Estado == "En curso" || x.Estado == "Inscrita")) return "En curso";
        if (history.Any(x => x.Estado == "Reprobada")) return "Repetir";
        if (history.Any(x => x.Estado == "Retirada")) return "Retirada";
        // Reached only when no attempt has a recognized state. The newest attempt's raw state is
        // then shown, e.g. a single attempt in state "Convalidada" shows "Convalidada".
        return history.OrderByDescending(x => x.Intento).First().Estado;
    }

    /// <summary>
    /// A period with any ongoing record is in progress; otherwise any graded record marks it
    /// completed.
    /// </summary>
    private static string ResolvePeriodState(IEnumerable<HistorialMateria> history)
    {
        // Called only for periods that are not active. An ongoing record outweighs graded ones in
        // the same period.
        if (history.Any(x => x.Estado == "Inscrita" || x.Estado == "En curso")) return "En curso";
        if (history.Any(x => x.Estado == "Aprobada" || x.Estado == "Reprobada")) return "Completado";
        return "Registrado";
    }

    /// <summary>
    /// Holds one candidate amount due. Date is already truncated to the day, so same-day items tie
    /// and are then ordered by Amount.
    /// </summary>
    private sealed record PersonalDueItem(DateTime Date, decimal Amount, string Description);
}
