/*
 * Manages benefit programs (scholarships, discounts and agreements), assigns them to students,
 * resolves those requests and applies approved benefits to invoices as discounts, with the option
 * to undo each application. A program is saved first. An assignment then starts as "Pendiente" or
 * "Aprobada", and pending ones are approved or rejected. Approved assignments list their eligible
 * invoices with an estimated amount and can then be applied, which lowers the invoice's Total and
 * raises its Descuento. Every write method first requires a session user and adds a LogSistema row
 * that is saved in the same SaveChangesAsync call. The approve, apply and revert steps run inside
 * serializable transactions and re-check eligibility, so a stale list cannot push through an
 * invalid change.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Data.Runtime;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.Services.Infrastructure;

namespace GarveRia.Services.Implementations;

public sealed class BecaService : IBecaService
{
    /// <summary>
    /// Allowed benefit types. Validate checks membership with the array's default string equality,
    /// which is case-sensitive, so "beca" is rejected.
    /// </summary>
    private static readonly string[] TiposPermitidos = ["Beca", "Descuento", "Convenio"];
    /// <summary>
    /// Allowed modalities. Elsewhere any modality other than the exact text "Monto fijo" is treated
    /// as a percentage when values are read or computed.
    /// </summary>
    private static readonly string[] ModalidadesPermitidas = ["Porcentaje", "Monto fijo"];
    /// <summary>
    /// Assignment states that count as holding a benefit. They block a second request for the same
    /// program and student, and they hide already assigned students from the candidate search.
    /// </summary>
    private static readonly string[] EstadosVigentesAsignacion = ["Pendiente", "Aprobada"];
    /// <summary>
    /// Student credit states that lock an invoice. While such a credit exists, no benefit can be
    /// applied to the invoice and none can be reverted.
    /// </summary>
    private static readonly string[] EstadosCreditoBloqueantes = ["Solicitado", "Activo", "Mora"];

    private readonly AppDbContext _context;
    /// <summary>
    /// Source of the current user's id, read only through RequireAuthenticatedUser.
    /// </summary>
    private readonly UserSessionContext _session;

    public BecaService(AppDbContext context, UserSessionContext session)
    {
        _context = context;
        _session = session;
    }

    /// <summary>
    /// The text filter runs in the database. The estado filter runs in memory afterwards, because
    /// Vigente is computed by IsCurrent against today's date. The estado filter therefore only sees
    /// the first 1000 rows of the ordered query.
    /// </summary>
    public async Task<List<BecaProgramaListaDto>> BuscarProgramasAsync(string? filtro = null, string? estado = null)
    {
        // Assignments and their applications are loaded so MapProgram can count approved
        // beneficiaries and add up the applied amounts.
        var query = _context.BecasDescuentos
            .AsNoTracking()
            .Include(x => x.PeriodoAcademico)
            .Include(x => x.Carrera)
            .Include(x => x.Asignaciones)
            .ThenInclude(x => x.Aplicaciones)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The trimmed search text is upper-cased here, and each column is upper-cased in the
            // query, so matching ignores letter case.
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x => x.Codigo.ToUpper().Contains(search) || x.Nombre.ToUpper().Contains(search) || x.TipoBeneficio.ToUpper().Contains(search));
        }

        // Active programs come first, then the rest by name. Select is deferred, so mapping
        // happens only when the result is enumerated.
        var programs = (await query.OrderByDescending(x => x.Activa).ThenBy(x => x.Nombre).Take(1000).ToListAsync()).Select(MapProgram);

        if (!string.IsNullOrWhiteSpace(estado) && !estado.Equals("Todos", StringComparison.OrdinalIgnoreCase))
        {
            programs = estado switch
            {
                "Vigentes" => programs.Where(x => x.Activa && x.Vigente),
                "Fuera de vigencia" => programs.Where(x => x.Activa && !x.Vigente),
                "Inactivas" => programs.Where(x => !x.Activa),
                _ => programs
            };
        }

        return programs.ToList();
    }

    /// <summary>
    /// Loads the three tables in full and counts in memory. Cost therefore grows with the total
    /// number of programs, assignments and applications.
    /// </summary>
    public async Task<BecaResumenDto> ObtenerResumenAsync()
    {
        var today = DateTime.Today;
        var programs = await _context.BecasDescuentos.AsNoTracking().ToListAsync();
        var assignments = await _context.BecasAsignaciones.AsNoTracking().ToListAsync();
        var applications = await _context.BecasAplicaciones.AsNoTracking().ToListAsync();

        return new BecaResumenDto
        {
            ProgramasActivos = programs.Count(x => x.Activa && IsCurrent(x, today)),
            SolicitudesPendientes = assignments.Count(x => x.Estado == "Pendiente"),
            BeneficiariosAprobados = assignments.Count(x => x.Estado == "Aprobada"),
            AplicacionesActivas = applications.Count(x => x.Estado == "Aplicada"),
            TotalOtorgado = applications.Where(x => x.Estado == "Aplicada").Sum(x => x.MontoAplicado)
        };
    }

    /// <summary>
    /// Creates a program when BecaDescuentoId is 0 and updates it otherwise. The steps run in this
    /// order: normalize, validate, check references, generate the code, check uniqueness, then copy
    /// fields. Saving is followed by a reload so the caller gets the mapped list view.
    /// </summary>
    public async Task<BecaProgramaListaDto> GuardarProgramaAsync(BecaProgramaGuardarDto dto)
    {
        var userId = RequireAuthenticatedUser();
        // Must run before Validate, which reads string lengths without null checks. Normalize
        // turns null strings into empty ones.
        Normalize(dto);
        Validate(dto);

        // The career must exist and be active, while the period only has to exist. A null id means
        // the program applies to every career or period.
        if (dto.CarreraId.HasValue && !await _context.Carreras.AnyAsync(x => x.CarreraId == dto.CarreraId.Value && x.Activa))
        {
            throw new InvalidOperationException("La carrera seleccionada no existe o está inactiva.");
        }

        if (dto.PeriodoAcademicoId.HasValue && !await _context.PeriodosAcademicos.AnyAsync(x => x.PeriodoAcademicoId == dto.PeriodoAcademicoId.Value))
        {
            throw new InvalidOperationException("El período académico seleccionado no existe.");
        }

        // An empty code after normalization triggers automatic generation, for example
        // BEN-<year>-0001.
        if (string.IsNullOrWhiteSpace(dto.Codigo))
        {
            dto.Codigo = await GenerateCodeAsync();
        }

        // The program's own id is excluded, so saving an existing program with its unchanged code
        // is not treated as a duplicate. Codes are compared in their upper-cased form.
        var duplicated = await _context.BecasDescuentos.AnyAsync(x => x.BecaDescuentoId != dto.BecaDescuentoId && x.Codigo == dto.Codigo);
        if (duplicated)
        {
            throw new InvalidOperationException("Ya existe un beneficio con ese código.");
        }

        var now = DateTime.Now;

        BecaDescuento entity;
        if (dto.BecaDescuentoId == 0)
        {
            entity = new BecaDescuento
            {
                UsuarioCreadorId = userId,
                FechaCreacion = now
            };
            // Added before its fields are filled in. EF tracks the object, so the assignments
            // below are still saved.
            _context.BecasDescuentos.Add(entity);
        }
        else
        {
            // Loaded as a tracked entity together with its applications, so the lock check below
            // can see whether any invoice has already received this benefit.
            entity = await _context.BecasDescuentos
                .Include(x => x.Asignaciones)
                .ThenInclude(x => x.Aplicaciones)
                .FirstOrDefaultAsync(x => x.BecaDescuentoId == dto.BecaDescuentoId)
                ?? throw new InvalidOperationException("El programa de beneficios ya no existe.");

            var appliedInvoices = entity.Asignaciones
                .SelectMany(x => x.Aplicaciones)
                .Any(x => x.Estado == "Aplicada");
            // Once any application is "Aplicada", modality, percentage and fixed amount are
            // frozen. For example, a 10% program applied to an invoice cannot be changed to 15%.
            // Modality is compared case-insensitively, and reverted applications do not lock
            // anything.
            if (appliedInvoices && (!entity.Modalidad.Equals(dto.Modalidad, StringComparison.OrdinalIgnoreCase) || entity.Porcentaje != dto.Porcentaje || entity.MontoFijo != dto.MontoFijo))
            {
                throw new InvalidOperationException("No se puede cambiar el valor ni la modalidad de un beneficio que ya fue aplicado a facturas. Cree un programa nuevo para conservar la trazabilidad.");
            }
        }

        entity.Codigo = dto.Codigo;
        entity.Nombre = dto.Nombre;
        entity.Descripcion = dto.Descripcion;
        entity.TipoBeneficio = dto.TipoBeneficio;
        entity.Modalidad = dto.Modalidad;
        // Only the field of the chosen modality is kept and the other is zeroed. This way
        // MapProgram, CalculateBenefit and FormatValue each read a single meaningful value.
        entity.Porcentaje = dto.Modalidad == "Porcentaje" ? dto.Porcentaje : 0;
        entity.MontoFijo = dto.Modalidad == "Monto fijo" ? dto.MontoFijo : 0;
        entity.MontoMaximo = dto.MontoMaximo;
        entity.FechaInicio = dto.FechaInicio.Date;
        entity.FechaFin = dto.FechaFin?.Date;
        entity.PeriodoAcademicoId = dto.PeriodoAcademicoId;
        entity.CarreraId = dto.CarreraId;
        entity.RequiereAprobacion = dto.RequiereAprobacion;
        entity.LimiteBeneficiarios = dto.LimiteBeneficiarios;
        entity.LimiteUsosPorEstudiante = dto.LimiteUsosPorEstudiante;
        entity.Activa = dto.Activa;
        entity.FechaActualizacion = now;

        // The log row is added to the same unit of work, so it is stored only if the program is
        // stored.
        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = now,
            Modulo = "Becas",
            Accion = dto.BecaDescuentoId == 0 ? "Crear programa" : "Actualizar programa",
            Detalle = $"{entity.Codigo} · {entity.Nombre} · {FormatValue(entity)}"
        });

        await _context.SaveChangesAsync();
        // BecaDescuentoId is filled in by SaveChangesAsync. The no-tracking reload brings in the
        // period and career names along with the totals.
        return await GetProgramByIdAsync(entity.BecaDescuentoId)
               ?? throw new InvalidOperationException("El programa fue guardado, pero no pudo recargarse.");
    }

    /// <summary>
    /// Flips Activa without checking existing assignments. An inactive program makes
    /// ValidateEligibility reject new assignments, approvals and applications. A log row is written
    /// even when the value does not change.
    /// </summary>
    public async Task CambiarEstadoProgramaAsync(int programaId, bool activa)
    {
        RequireAuthenticatedUser();
        var program = await _context.BecasDescuentos.FirstOrDefaultAsync(x => x.BecaDescuentoId == programaId)
                      ?? throw new InvalidOperationException("El programa de beneficios no existe.");

        program.Activa = activa;
        program.FechaActualizacion = DateTime.Now;
        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = DateTime.Now,
            Modulo = "Becas",
            Accion = activa ? "Activar programa" : "Desactivar programa",
            Detalle = $"{program.Codigo} · {program.Nombre}"
        });

        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Lists active students as candidates. When a program is given, the list is limited to the
    /// program's career and excludes students who already hold a pending or approved assignment for
    /// it. An unknown program id throws.
    /// </summary>
    public async Task<List<BecaEstudianteDto>> BuscarEstudiantesAsync(string? filtro = null, int? programaId = null)
    {
        BecaDescuento? program = null;
        // 0 means no career filter. A program without a career also yields 0 through
        // GetValueOrDefault.
        var careerId = 0;
        if (programaId.HasValue)
        {
            program = await _context.BecasDescuentos
                .FirstOrDefaultAsync(x => x.BecaDescuentoId == programaId.Value);
            if (program is null)
            {
                throw new InvalidOperationException("El programa seleccionado ya no existe.");
            }
            careerId = program.CarreraId.GetValueOrDefault();
        }

        var query = _context.Estudiantes
            .AsNoTracking()
            .Include(x => x.Carrera)
            .Where(x => x.EstadoAcademico == "Activo");

        if (careerId > 0)
        {
            query = query.Where(x => x.CarreraId == careerId);
        }

        if (!string.IsNullOrWhiteSpace(filtro))
        {
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x =>
                x.Matricula.ToUpper().Contains(search) ||
                x.Nombres.ToUpper().Contains(search) ||
                x.Apellidos.ToUpper().Contains(search) ||
                (x.Documento != null && x.Documento.Contains(search)));
        }

        // At most 500 rows are read. When a program is given, assigned students are removed and
        // the list is cut to 100. For example, 500 matches with 20 assigned gives 100 results, and
        // without a program up to 500 are returned.
        var students = await query
            .OrderBy(x => x.Apellidos)
            .ThenBy(x => x.Nombres)
            .Take(500)
            .ToListAsync();

        if (program is not null)
        {
            var assignedIds = await _context.BecasAsignaciones
                .Where(x => x.BecaDescuentoId == program.BecaDescuentoId && EstadosVigentesAsignacion.Contains(x.Estado))
                .Select(x => x.EstudianteId)
                .ToListAsync();
            students = students.Where(x => !assignedIds.Contains(x.EstudianteId)).Take(100).ToList();
        }

        return students.Select(x => new BecaEstudianteDto
        {
            EstudianteId = x.EstudianteId,
            Matricula = x.Matricula,
            Estudiante = StudentName(x),
            CarreraId = x.CarreraId,
            Carrera = x.Carrera?.Nombre ?? "Sin carrera",
            EstadoAcademico = x.EstadoAcademico,
            IndiceAcademico = x.IndiceAcademico
        }).ToList();
    }

    /// <summary>
    /// Creates an assignment inside a serializable transaction. The beneficiary limit count, the
    /// duplicate check and the insert therefore see the same data. Both ids must be positive.
    /// </summary>
    public async Task<BecaAsignacionListaDto> CrearAsignacionAsync(BecaAsignacionCrearDto dto)
    {
        var userId = RequireAuthenticatedUser();
        if (dto.BecaDescuentoId <= 0 || dto.EstudianteId <= 0)
        {
            throw new InvalidOperationException("Seleccione un beneficio y un estudiante válidos.");
        }

        var now = DateTime.Now;
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);

        // The program's assignments are included because ValidateEligibility counts the approved
        // ones against LimiteBeneficiarios.
        var program = await _context.BecasDescuentos
                          .Include(x => x.Asignaciones)
                          .FirstOrDefaultAsync(x => x.BecaDescuentoId == dto.BecaDescuentoId)
                      ?? throw new InvalidOperationException("El programa de beneficios no existe.");
        var student = await _context.Estudiantes.FirstOrDefaultAsync(x => x.EstudianteId == dto.EstudianteId)
                      ?? throw new InvalidOperationException("El estudiante no existe.");
        // The limit is checked even when the new assignment will only be "Pendiente". The full
        // program with a limit of 3 and 3 approved rejects a fourth request outright.
        ValidateEligibility(program, student, includeLimit: true);

        // Only pending or approved assignments count as duplicates, so a student whose request was
        // rejected or cancelled can apply again.
        if (await _context.BecasAsignaciones.AnyAsync(x => x.BecaDescuentoId == dto.BecaDescuentoId && x.EstudianteId == dto.EstudianteId && EstadosVigentesAsignacion.Contains(x.Estado)))
        {
            throw new InvalidOperationException("El estudiante ya tiene una solicitud pendiente o aprobada para este beneficio.");
        }

        var assignment = new BecaAsignacion
        {
            BecaDescuentoId = dto.BecaDescuentoId,
            EstudianteId = dto.EstudianteId,
            FechaSolicitud = now,
            Estado = program.RequiereAprobacion ? "Pendiente" : "Aprobada",
            UsuarioSolicitanteId = userId,
            Observaciones = string.IsNullOrWhiteSpace(dto.Observaciones) ? string.Empty : dto.Observaciones.Trim(),
            MotivoSolicitud = string.IsNullOrWhiteSpace(dto.MotivoSolicitud) ? string.Empty : dto.MotivoSolicitud.Trim()
        };

        // An assignment approved automatically records the requesting user as approver and uses
        // the same timestamp for resolution.
        if (!program.RequiereAprobacion)
        {
            assignment.UsuarioAprobadorId = userId;
            assignment.FechaResolucion = now;
        }

        _context.BecasAsignaciones.Add(assignment);
        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = now,
            Modulo = "Becas",
            Accion = "Asignar beneficio",
            Detalle = $"{program.Codigo} · {student.Matricula}"
        });

        // Saved before commit so the generated BecaAsignacionId exists. The reload then runs after
        // the transaction has ended.
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
        return await GetAssignmentListByIdAsync(assignment.BecaAsignacionId)
               ?? throw new InvalidOperationException("La asignación fue creada, pero no pudo recargarse.");
    }

    /// <summary>
    /// Newest requests first, capped at 1000. The text filter covers program code and name as well
    /// as student enrolment number and names.
    /// </summary>
    public async Task<List<BecaAsignacionListaDto>> BuscarAsignacionesAsync(string? filtro = null, string? estado = null)
    {
        var query = _context.BecasAsignaciones
            .AsNoTracking()
            .Include(x => x.BecaDescuento)
            .Include(x => x.Estudiante)
            .ThenInclude(x => x!.Carrera)
            .Include(x => x.Aplicaciones)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(filtro))
        {
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x => (x.BecaDescuento != null && (x.BecaDescuento.Codigo.ToUpper().Contains(search) || x.BecaDescuento.Nombre.ToUpper().Contains(search)))
                                     || (x.Estudiante != null && (x.Estudiante.Matricula.ToUpper().Contains(search) || x.Estudiante.Nombres.ToUpper().Contains(search) || x.Estudiante.Apellidos.ToUpper().Contains(search))));
        }

        if (!string.IsNullOrWhiteSpace(estado) && !estado.Equals("Todos", StringComparison.OrdinalIgnoreCase))
        {
            query = query.Where(x => x.Estado == estado);
        }

        return (await query.OrderByDescending(x => x.FechaSolicitud).Take(1000).ToListAsync()).Select(MapAssignment).ToList();
    }

    /// <summary>
    /// Returns null for an unknown id instead of throwing, unlike the write methods.
    /// </summary>
    public async Task<BecaDetalleDto?> ObtenerDetalleAsync(int asignacionId)
    {
        var assignment = await _context.BecasAsignaciones
            .AsNoTracking()
            .Include(x => x.BecaDescuento)
            .Include(x => x.Estudiante)
            .ThenInclude(x => x!.Carrera)
            .Include(x => x.UsuarioSolicitante)
            .Include(x => x.UsuarioAprobador)
            .Include(x => x.Aplicaciones)
            .ThenInclude(x => x.Factura)
            .FirstOrDefaultAsync(x => x.BecaAsignacionId == asignacionId);

        return assignment is null ? null : MapDetail(assignment);
    }

    /// <summary>
    /// Runs in a serializable transaction and re-checks program state, dates, student state, career
    /// and beneficiary limit at approval time. The current assignment is excluded from the approved
    /// count, so with a limit of 3 and 3 others approved the call throws.
    /// </summary>
    public async Task AprobarAsync(int asignacionId)
    {
        var userId = RequireAuthenticatedUser();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);
        var assignment = await LoadAssignmentForDecisionAsync(asignacionId);
        if (assignment.Estado != "Pendiente")
        {
            throw new InvalidOperationException("Solo se pueden aprobar solicitudes pendientes.");
        }
        if (assignment.BecaDescuento is null || assignment.Estudiante is null)
        {
            throw new InvalidOperationException("La solicitud no tiene la información requerida.");
        }
        ValidateEligibility(assignment.BecaDescuento, assignment.Estudiante, includeLimit: true, currentAssignmentId: assignment.BecaAsignacionId);

        assignment.Estado = "Aprobada";
        assignment.UsuarioAprobadorId = userId;
        assignment.FechaResolucion = DateTime.Now;
        // An approval carries no reason, so any earlier text is cleared.
        assignment.MotivoResolucion = string.Empty;

        AddLog("Aprobar solicitud", assignment);
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// The reason is validated before any query, so a short reason fails without touching the
    /// database. Rejection checks no eligibility and uses no explicit transaction, because it only
    /// closes a pending request.
    /// </summary>
    public async Task RechazarAsync(int asignacionId, string motivo)
    {
        var userId = RequireAuthenticatedUser();
        motivo = ValidateReason(motivo);
        var assignment = await LoadAssignmentForDecisionAsync(asignacionId);
        if (assignment.Estado != "Pendiente")
        {
            throw new InvalidOperationException("Solo se pueden rechazar solicitudes pendientes.");
        }

        assignment.Estado = "Rechazada";
        assignment.UsuarioAprobadorId = userId;
        assignment.FechaResolucion = DateTime.Now;
        assignment.MotivoResolucion = motivo;

        AddLog("Rechazar solicitud", assignment, motivo);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Any state other than "Rechazada" or "Cancelada" can be cancelled, which includes "Pendiente"
    /// and "Aprobada".
    /// </summary>
    public async Task CancelarAsync(int asignacionId, string motivo)
    {
        RequireAuthenticatedUser();
        motivo = ValidateReason(motivo);
        var assignment = await _context.BecasAsignaciones
            .Include(x => x.BecaDescuento)
            .Include(x => x.Estudiante)
            .Include(x => x.Aplicaciones)
            .FirstOrDefaultAsync(x => x.BecaAsignacionId == asignacionId)
                         ?? throw new InvalidOperationException("La asignación no existe.");

        if (assignment.Estado is "Rechazada" or "Cancelada")
        {
            throw new InvalidOperationException("La asignación ya está cerrada.");
        }

        // Active applications must be reverted first through RevertirAplicacionAsync, so no
        // discounted invoice is left tied to a cancelled assignment.
        if (assignment.Aplicaciones.Any(x => x.Estado == "Aplicada"))
        {
            throw new InvalidOperationException("No se puede cancelar mientras existan beneficios aplicados. Revierta primero las aplicaciones activas.");
        }

        assignment.Estado = "Cancelada";
        assignment.FechaCancelacion = DateTime.Now;
        assignment.MotivoResolucion = motivo;
        AddLog("Cancelar asignación", assignment, motivo);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Returns an empty list when the assignment is not approved or its usage limit is used up.
    /// ValidateEligibility can still throw when the program is inactive or expired, or when the
    /// student is no longer eligible.
    /// </summary>
    public async Task<List<BecaFacturaElegibleDto>> ObtenerFacturasElegiblesAsync(int asignacionId)
    {
        var assignment = await _context.BecasAsignaciones
            .AsNoTracking()
            .Include(x => x.BecaDescuento)
            .Include(x => x.Estudiante)
            .Include(x => x.Aplicaciones)
            .FirstOrDefaultAsync(x => x.BecaAsignacionId == asignacionId)
                         ?? throw new InvalidOperationException("La asignación no existe.");
        if (assignment.Estado != "Aprobada" || assignment.BecaDescuento is null || assignment.Estudiante is null)
        {
            return [];
        }

        // includeLimit is false because the beneficiary limit governs approvals. The usage limit
        // per student is checked separately below.
        ValidateEligibility(assignment.BecaDescuento, assignment.Estudiante, includeLimit: false);
        // For example, with LimiteUsosPorEstudiante 1 and one "Aplicada" application, nothing more
        // is offered.
        var usedCount = assignment.Aplicaciones.Count(x => x.Estado == "Aplicada");
        if (usedCount >= assignment.BecaDescuento.LimiteUsosPorEstudiante)
        {
            return [];
        }

        // Every non-annulled invoice of the student is loaded with the collections that
        // IsInvoiceEligible reads. Eligibility is then decided in memory.
        var invoices = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.EstudianteId == assignment.EstudianteId && x.Estado != "Anulada")
            .Include(x => x.Inscripcion!)
            .ThenInclude(x => x!.PeriodoAcademico)
            .Include(x => x.Pagos!)
            .ThenInclude(x => x.Anulacion)
            .Include(x => x.CreditosEstudiantiles)
            .Include(x => x.AcuerdosPago)
            .Include(x => x.AplicacionesBeneficios)
            .OrderByDescending(x => x.Fecha)
            .ToListAsync();

        return invoices
            .Where(x => IsInvoiceEligible(assignment, x))
            .Select(x =>
            {
                // Payments with an Anulacion record are ignored when computing what has been paid.
                var paid = x.Pagos.Where(p => p.Anulacion is null).Sum(p => p.Monto);
                var balance = Math.Max(0m, x.Total - paid);
                return new BecaFacturaElegibleDto
                {
                    FacturaId = x.FacturaId,
                    NumeroFactura = x.NumeroFactura,
                    Fecha = x.Fecha,
                    Periodo = x.Inscripcion?.PeriodoAcademico?.Nombre ?? "Sin período",
                    Subtotal = x.Subtotal,
                    DescuentoActual = x.Descuento,
                    Total = x.Total,
                    BalancePendiente = balance,
                    BeneficioEstimado = CalculateBenefit(assignment.BecaDescuento, x, balance)
                };
            })
            .Where(x => x.BeneficioEstimado > 0)
            .ToList();
    }

    /// <summary>
    /// Repeats every check from the invoice listing inside a serializable transaction, because the
    /// list shown to the user may be stale. The benefit amount is then recorded and the invoice's
    /// Descuento, Total, BalancePendiente and Estado are rewritten together.
    /// </summary>
    public async Task<BecaAplicacionResultadoDto> AplicarAsync(int asignacionId, int facturaId)
    {
        var userId = RequireAuthenticatedUser();
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);

        var assignment = await _context.BecasAsignaciones
            .Include(x => x.BecaDescuento)
            .Include(x => x.Estudiante)
            .Include(x => x.Aplicaciones)
            .FirstOrDefaultAsync(x => x.BecaAsignacionId == asignacionId)
                         ?? throw new InvalidOperationException("La asignación no existe.");
        if (assignment.Estado != "Aprobada" || assignment.BecaDescuento is null || assignment.Estudiante is null)
        {
            throw new InvalidOperationException("La asignación debe estar aprobada antes de aplicar el beneficio.");
        }

        ValidateEligibility(assignment.BecaDescuento, assignment.Estudiante, includeLimit: false);
        if (assignment.Aplicaciones.Count(x => x.Estado == "Aplicada") >= assignment.BecaDescuento.LimiteUsosPorEstudiante)
        {
            throw new InvalidOperationException("La asignación alcanzó el límite de usos permitido.");
        }

        // Gives a specific message for a repeat on the same invoice. IsInvoiceEligible would also
        // reject it through AplicacionesBeneficios.
        if (assignment.Aplicaciones.Any(x => x.FacturaId == facturaId && x.Estado == "Aplicada"))
        {
            throw new InvalidOperationException("Este beneficio ya fue aplicado a la factura seleccionada.");
        }

        var invoice = await _context.Facturas
            .Include(x => x.Inscripcion)
            .Include(x => x.Pagos)
            .ThenInclude(x => x.Anulacion)
            .Include(x => x.CreditosEstudiantiles)
            .Include(x => x.AcuerdosPago)
            .Include(x => x.AplicacionesBeneficios)
            .FirstOrDefaultAsync(x => x.FacturaId == facturaId)
                      ?? throw new InvalidOperationException("La factura seleccionada ya no existe.");
        if (invoice.EstudianteId != assignment.EstudianteId || !IsInvoiceEligible(assignment, invoice))
        {
            throw new InvalidOperationException("La factura no cumple las condiciones del beneficio.");
        }

        // Example: Subtotal 10000, Descuento 0, Total 10000 and 4000 paid, with a 30% program and
        // MontoMaximo 2500. Pending is 6000, 30% of 10000 is 3000, and the cap reduces it to 2500.
        var paid = invoice.Pagos.Where(x => x.Anulacion is null).Sum(x => x.Monto);
        var pendingBefore = Math.Max(0m, invoice.Total - paid);
        var amount = CalculateBenefit(assignment.BecaDescuento, invoice, pendingBefore);
        if (amount <= 0)
        {
            throw new InvalidOperationException("No existe un monto elegible para aplicar en esta factura.");
        }

        var appliedAt = DateTime.Now;
        var application = new BecaAplicacion
        {
            BecaAsignacionId = assignment.BecaAsignacionId,
            FacturaId = invoice.FacturaId,
            Fecha = appliedAt,
            MontoAplicado = amount,
            Estado = "Aplicada",
            UsuarioId = userId
        };

        _context.BecasAplicaciones.Add(application);
        // Continuing the example, Descuento becomes 2500, Total 7500 and BalancePendiente 3500.
        // Both amounts are rounded to cents, away from zero.
        invoice.Descuento = decimal.Round(invoice.Descuento + amount, 2, MidpointRounding.AwayFromZero);
        invoice.Total = Math.Max(0m, decimal.Round(invoice.Total - amount, 2, MidpointRounding.AwayFromZero));
        invoice.BalancePendiente = Math.Max(0m, invoice.Total - paid);
        // Status follows the new balance: "Pagada" when nothing is owed, "Parcial" when something
        // has been paid, otherwise "Pendiente". In the example 4000 is paid with 3500 owed, which
        // gives "Parcial".
        invoice.Estado = invoice.BalancePendiente <= 0m
            ? "Pagada"
            : paid > 0m
                ? "Parcial"
                : "Pendiente";

        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = appliedAt,
            Modulo = "Becas",
            Accion = "Aplicar beneficio",
            Detalle = $"{assignment.BecaDescuento.Codigo} · Factura {invoice.NumeroFactura} · RD$ {amount:N2} · {assignment.Estudiante.Matricula}"
        });

        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
        // BecaAplicacionId is available because SaveChangesAsync has already run.
        return new BecaAplicacionResultadoDto
        {
            BecaAplicacionId = application.BecaAplicacionId,
            NumeroFactura = invoice.NumeroFactura,
            MontoAplicado = amount,
            NuevoTotalFactura = invoice.Total,
            NuevoBalance = invoice.BalancePendiente
        };
    }

    /// <summary>
    /// Undoes an application by adding MontoAplicado back to the invoice. The application row is
    /// kept and marked "Revertida". The reversal is blocked while the invoice has a blocking credit
    /// or an active or overdue payment agreement.
    /// </summary>
    public async Task RevertirAplicacionAsync(int aplicacionId, string motivo)
    {
        var userId = RequireAuthenticatedUser();
        motivo = ValidateReason(motivo);
        await using var transaction = await _context.Database.BeginTransactionAsync(IsolationLevel.Serializable);

        var application = await _context.BecasAplicaciones
            .Include(x => x.BecaAsignacion)
            .ThenInclude(x => x!.BecaDescuento)
            .Include(x => x.BecaAsignacion)
            .ThenInclude(x => x!.Estudiante)
            .Include(x => x.Factura)
            .ThenInclude(x => x!.Pagos)
            .ThenInclude(x => x.Anulacion)
            .Include(x => x.Factura)
            .ThenInclude(x => x!.CreditosEstudiantiles)
            .Include(x => x.Factura)
            .ThenInclude(x => x!.AcuerdosPago)
            .FirstOrDefaultAsync(x => x.BecaAplicacionId == aplicacionId)
                          ?? throw new InvalidOperationException("La aplicación no existe.");
        // A non-"Aplicada" application and a missing invoice are both rejected with the same
        // message.
        if (application.Estado != "Aplicada" || application.Factura is null)
        {
            throw new InvalidOperationException("La aplicación seleccionada ya fue revertida.");
        }

        if (application.Factura.CreditosEstudiantiles.Any(x => EstadosCreditoBloqueantes.Contains(x.Estado)))
        {
            throw new InvalidOperationException("No se puede revertir un beneficio mientras la factura tenga una solicitud o crédito vigente.");
        }
        if (application.Factura.AcuerdosPago.Any(x => x.Estado is "Activo" or "Mora"))
        {
            throw new InvalidOperationException("No se puede revertir un beneficio mientras la factura tenga un acuerdo de pago vigente.");
        }

        var invoice = application.Factura;
        var paid = invoice.Pagos.Where(x => x.Anulacion is null).Sum(x => x.Monto);
        // Using the earlier example, reverting 2500 takes Descuento from 2500 to 0 and Total from
        // 7500 to 10000. With 4000 paid the balance becomes 6000 and the status "Parcial".
        // Descuento is floored at zero.
        invoice.Descuento = Math.Max(0m, decimal.Round(invoice.Descuento - application.MontoAplicado, 2, MidpointRounding.AwayFromZero));
        invoice.Total = decimal.Round(invoice.Total + application.MontoAplicado, 2, MidpointRounding.AwayFromZero);
        invoice.BalancePendiente = Math.Max(0m, invoice.Total - paid);
        invoice.Estado = invoice.BalancePendiente <= 0m
            ? "Pagada"
            : paid > 0m
                ? "Parcial"
                : "Pendiente";

        // Once marked "Revertida", the application no longer counts toward the usage limit,
        // TotalOtorgado or the modality lock in GuardarProgramaAsync.
        application.Estado = "Revertida";
        application.FechaReversion = DateTime.Now;
        application.UsuarioReversionId = userId;
        application.MotivoReversion = motivo;
        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = DateTime.Now,
            Modulo = "Becas",
            Accion = "Revertir beneficio",
            Detalle = $"{application.BecaAsignacion?.BecaDescuento?.Codigo} · Factura {invoice.NumeroFactura} · RD$ {application.MontoAplicado:N2} · {motivo}"
        });

        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Loads the assignment as tracked for approve and reject. Each of the program's assignments is
    /// included so ValidateEligibility can count approved beneficiaries.
    /// </summary>
    private async Task<BecaAsignacion> LoadAssignmentForDecisionAsync(int id)
    {
        return await _context.BecasAsignaciones
                   .Include(x => x.BecaDescuento)
                   .ThenInclude(x => x!.Asignaciones)
                   .Include(x => x.Estudiante)
                   .FirstOrDefaultAsync(x => x.BecaAsignacionId == id)
               ?? throw new InvalidOperationException("La solicitud no existe.");
    }

    /// <summary>
    /// Checks program activity, date range, student state, career and, when includeLimit is set,
    /// the number of approved beneficiaries, throwing on the first failure. The count runs over
    /// program.Asignaciones, so callers must have loaded that collection. A null
    /// currentAssignmentId excludes nothing from the count.
    /// </summary>
    private void ValidateEligibility(BecaDescuento program, Estudiante student, bool includeLimit, int? currentAssignmentId = null)
    {
        if (!program.Activa)
        {
            throw new InvalidOperationException("El programa de beneficios está inactivo.");
        }
        if (!IsCurrent(program, DateTime.Today))
        {
            throw new InvalidOperationException("El programa está fuera de su período de vigencia.");
        }
        // Compared case-insensitively here, while BuscarEstudiantesAsync filters on the exact
        // value "Activo" in its query.
        if (!student.EstadoAcademico.Equals("Activo", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("El estudiante debe estar activo.");
        }
        // A program without a career is open to students of any career.
        if (program.CarreraId.HasValue && student.CarreraId != program.CarreraId.Value)
        {
            throw new InvalidOperationException("El beneficio está limitado a otra carrera.");
        }

        if (includeLimit && program.LimiteBeneficiarios.HasValue)
        {
            var approved = program.Asignaciones.Count(x => x.BecaAsignacionId != currentAssignmentId && x.Estado == "Aprobada");
            if (approved >= program.LimiteBeneficiarios.Value)
            {
                throw new InvalidOperationException("El programa alcanzó el límite de beneficiarios aprobados.");
            }
        }
    }

    /// <summary>
    /// Pure check over collections that must already be loaded: AplicacionesBeneficios,
    /// CreditosEstudiantiles, AcuerdosPago, Pagos with Anulacion, and Inscripcion. Both callers
    /// include them.
    /// </summary>
    private static bool IsInvoiceEligible(BecaAsignacion assignment, Factura invoice)
    {
        if (invoice.Estado == "Anulada" || invoice.EstudianteId != assignment.EstudianteId)
        {
            return false;
        }
        if (invoice.AplicacionesBeneficios.Any(x => x.BecaAsignacionId == assignment.BecaAsignacionId && x.Estado == "Aplicada"))
        {
            return false;
        }
        if (invoice.CreditosEstudiantiles.Any(x => EstadosCreditoBloqueantes.Contains(x.Estado)))
        {
            return false;
        }
        if (invoice.AcuerdosPago.Any(x => x.Estado is "Activo" or "Mora"))
        {
            return false;
        }
        // When the program is tied to a period, the invoice's enrolment must belong to that
        // period. An invoice without an enrolment gives null, which never matches, so it is
        // excluded.
        if (assignment.BecaDescuento?.PeriodoAcademicoId is int periodoId && invoice.Inscripcion?.PeriodoAcademicoId != periodoId)
        {
            return false;
        }
        var paid = invoice.Pagos.Where(x => x.Anulacion is null).Sum(x => x.Monto);
        // Both an open balance and a discountable base are required. For example, Subtotal 5000
        // with Descuento 5000 leaves nothing to discount even if money is owed.
        return invoice.Total - paid > 0m && invoice.Subtotal - invoice.Descuento > 0m;
    }

    /// <summary>
    /// Picks the fixed amount or a percentage of the discountable base. The result is then capped
    /// by MontoMaximo, by the base itself and by the pending balance. For example, MontoFijo 3000
    /// with a base of 2000 and a balance of 1500 yields 1500.
    /// </summary>
    private static decimal CalculateBenefit(BecaDescuento program, Factura invoice, decimal balance)
    {
        // The base is the subtotal minus discounts already given, so each additional benefit on
        // the same invoice is computed on a smaller base.
        var discountable = Math.Max(0m, invoice.Subtotal - invoice.Descuento);
        var amount = program.Modalidad == "Monto fijo"
            ? program.MontoFijo
            : discountable * program.Porcentaje / 100m;

        if (program.MontoMaximo.HasValue)
        {
            amount = Math.Min(amount, program.MontoMaximo.Value);
        }
        amount = Math.Min(amount, discountable);
        amount = Math.Min(amount, balance);
        // Rounded to cents away from zero, so 33.335 becomes 33.34, and never negative.
        return Math.Max(0m, decimal.Round(amount, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Reloads one program with the same includes as BuscarProgramasAsync so the mapped totals
    /// match the list view.
    /// </summary>
    private async Task<BecaProgramaListaDto?> GetProgramByIdAsync(int id)
    {
        var program = await _context.BecasDescuentos
            .AsNoTracking()
            .Include(x => x.PeriodoAcademico)
            .Include(x => x.Carrera)
            .Include(x => x.Asignaciones)
            .ThenInclude(x => x.Aplicaciones)
            .FirstOrDefaultAsync(x => x.BecaDescuentoId == id);
        return program is null ? null : MapProgram(program);
    }

    /// <summary>
    /// Reloads one assignment with the includes MapAssignment needs for names and usage totals.
    /// </summary>
    private async Task<BecaAsignacionListaDto?> GetAssignmentListByIdAsync(int id)
    {
        var assignment = await _context.BecasAsignaciones
            .AsNoTracking()
            .Include(x => x.BecaDescuento)
            .Include(x => x.Estudiante)
            .ThenInclude(x => x!.Carrera)
            .Include(x => x.Aplicaciones)
            .FirstOrDefaultAsync(x => x.BecaAsignacionId == id);
        return assignment is null ? null : MapAssignment(assignment);
    }

    private static BecaProgramaListaDto MapProgram(BecaDescuento program)
    {
        return new BecaProgramaListaDto
        {
            BecaDescuentoId = program.BecaDescuentoId,
            Codigo = program.Codigo,
            Nombre = program.Nombre,
            Descripcion = program.Descripcion,
            TipoBeneficio = program.TipoBeneficio,
            Modalidad = program.Modalidad,
            Valor = program.Modalidad == "Monto fijo" ? program.MontoFijo : program.Porcentaje,
            MontoMaximo = program.MontoMaximo,
            FechaInicio = program.FechaInicio,
            FechaFin = program.FechaFin,
            PeriodoAcademicoId = program.PeriodoAcademicoId,
            Periodo = program.PeriodoAcademico?.Nombre ?? "Todos",
            CarreraId = program.CarreraId,
            Carrera = program.Carrera?.Nombre ?? "Todas",
            RequiereAprobacion = program.RequiereAprobacion,
            LimiteBeneficiarios = program.LimiteBeneficiarios,
            LimiteUsosPorEstudiante = program.LimiteUsosPorEstudiante,
            Activa = program.Activa,
            Vigente = IsCurrent(program, DateTime.Today),
            AsignacionesAprobadas = program.Asignaciones.Count(x => x.Estado == "Aprobada"),
            TotalAplicado = program.Asignaciones.SelectMany(x => x.Aplicaciones).Where(x => x.Estado == "Aplicada").Sum(x => x.MontoAplicado)
        };
    }

    /// <summary>
    /// Missing program or student navigations are tolerated and replaced with placeholder texts and
    /// a Valor of 0.
    /// </summary>
    private static BecaAsignacionListaDto MapAssignment(BecaAsignacion assignment)
    {
        var program = assignment.BecaDescuento;
        var student = assignment.Estudiante;
        return new BecaAsignacionListaDto
        {
            BecaAsignacionId = assignment.BecaAsignacionId,
            BecaDescuentoId = assignment.BecaDescuentoId,
            CodigoBeneficio = program?.Codigo ?? string.Empty,
            Beneficio = program?.Nombre ?? "Beneficio no disponible",
            EstudianteId = assignment.EstudianteId,
            Matricula = student?.Matricula ?? string.Empty,
            Estudiante = student is null ? "Estudiante no disponible" : StudentName(student),
            Carrera = student?.Carrera?.Nombre ?? "Sin carrera",
            FechaSolicitud = assignment.FechaSolicitud,
            Estado = assignment.Estado,
            Modalidad = program?.Modalidad ?? string.Empty,
            Valor = program is null ? 0 : program.Modalidad == "Monto fijo" ? program.MontoFijo : program.Porcentaje,
            UsosAplicados = assignment.Aplicaciones.Count(x => x.Estado == "Aplicada"),
            TotalAplicado = assignment.Aplicaciones.Where(x => x.Estado == "Aplicada").Sum(x => x.MontoAplicado)
        };
    }

    /// <summary>
    /// Applications are listed newest first, including reverted ones with their reversion data.
    /// LimiteUsos is shown as at least 1 even when the program is missing.
    /// </summary>
    private static BecaDetalleDto MapDetail(BecaAsignacion assignment)
    {
        var program = assignment.BecaDescuento;
        var student = assignment.Estudiante;
        return new BecaDetalleDto
        {
            BecaAsignacionId = assignment.BecaAsignacionId,
            CodigoBeneficio = program?.Codigo ?? string.Empty,
            Beneficio = program?.Nombre ?? "Beneficio no disponible",
            TipoBeneficio = program?.TipoBeneficio ?? string.Empty,
            Modalidad = program?.Modalidad ?? string.Empty,
            Valor = program is null ? 0 : program.Modalidad == "Monto fijo" ? program.MontoFijo : program.Porcentaje,
            MontoMaximo = program?.MontoMaximo,
            Matricula = student?.Matricula ?? string.Empty,
            Estudiante = student is null ? "Estudiante no disponible" : StudentName(student),
            Carrera = student?.Carrera?.Nombre ?? "Sin carrera",
            Estado = assignment.Estado,
            FechaSolicitud = assignment.FechaSolicitud,
            MotivoSolicitud = assignment.MotivoSolicitud,
            Observaciones = assignment.Observaciones,
            MotivoResolucion = assignment.MotivoResolucion,
            UsuarioSolicitante = assignment.UsuarioSolicitante?.NombreCompleto ?? string.Empty,
            UsuarioAprobador = assignment.UsuarioAprobador?.NombreCompleto ?? string.Empty,
            FechaResolucion = assignment.FechaResolucion,
            LimiteUsos = Math.Max(1, program?.LimiteUsosPorEstudiante ?? 1),
            Aplicaciones = assignment.Aplicaciones
                .OrderByDescending(x => x.Fecha)
                .Select(x => new BecaAplicacionDto
                {
                    BecaAplicacionId = x.BecaAplicacionId,
                    FacturaId = x.FacturaId,
                    NumeroFactura = x.Factura?.NumeroFactura ?? string.Empty,
                    Fecha = x.Fecha,
                    MontoAplicado = x.MontoAplicado,
                    Estado = x.Estado,
                    FechaReversion = x.FechaReversion,
                    MotivoReversion = x.MotivoReversion
                }).ToList()
        };
    }

    /// <summary>
    /// Compares dates only, and both ends are inclusive. A program whose FechaFin is the same day
    /// as date is still current, and a null FechaFin means no end.
    /// </summary>
    private static bool IsCurrent(BecaDescuento program, DateTime date)
    {
        return program.FechaInicio.Date <= date.Date && (!program.FechaFin.HasValue || program.FechaFin.Value.Date >= date.Date);
    }

    /// <summary>
    /// Trim only removes spaces at the ends, for example when the surname is empty.
    /// </summary>
    private static string StudentName(Estudiante student) => $"{student.Nombres} {student.Apellidos}".Trim();

    /// <summary>
    /// Formats the value for log details, as an RD$ amount or a percentage with two decimals.
    /// </summary>
    private static string FormatValue(BecaDescuento program) => program.Modalidad == "Monto fijo" ? $"RD$ {program.MontoFijo:N2}" : $"{program.Porcentaje:N2}%";

    /// <summary>
    /// Mutates the DTO in place. Nulls become empty strings, the code is trimmed and upper-cased
    /// with invariant culture, and dates lose their time part.
    /// </summary>
    private static void Normalize(BecaProgramaGuardarDto dto)
    {
        dto.Codigo = dto.Codigo?.Trim().ToUpperInvariant() ?? string.Empty;
        dto.Nombre = dto.Nombre?.Trim() ?? string.Empty;
        dto.Descripcion = dto.Descripcion?.Trim() ?? string.Empty;
        dto.TipoBeneficio = dto.TipoBeneficio?.Trim() ?? string.Empty;
        dto.Modalidad = dto.Modalidad?.Trim() ?? string.Empty;
        dto.FechaInicio = dto.FechaInicio.Date;
        dto.FechaFin = dto.FechaFin?.Date;
    }

    /// <summary>
    /// Throws on the first broken rule. An empty code passes here because GuardarProgramaAsync
    /// generates one afterwards. Limits are checked on trimmed values: name 3 to 160 characters,
    /// uses 1 to 20.
    /// </summary>
    private static void Validate(BecaProgramaGuardarDto dto)
    {
        if (dto.Codigo.Length > 30)
        {
            throw new InvalidOperationException("El código no puede superar 30 caracteres.");
        }
        if (dto.Nombre.Length is < 3 or > 160)
        {
            throw new InvalidOperationException("El nombre debe contener entre 3 y 160 caracteres.");
        }
        if (!TiposPermitidos.Contains(dto.TipoBeneficio))
        {
            throw new InvalidOperationException("El tipo de beneficio no es válido.");
        }
        if (!ModalidadesPermitidas.Contains(dto.Modalidad))
        {
            throw new InvalidOperationException("La modalidad no es válida.");
        }
        if (dto.Modalidad == "Porcentaje" && (dto.Porcentaje <= 0m || dto.Porcentaje > 100m))
        {
            throw new InvalidOperationException("El porcentaje debe ser mayor que 0 y no superar 100.");
        }
        if (dto.Modalidad == "Monto fijo" && dto.MontoFijo <= 0m)
        {
            throw new InvalidOperationException("El monto fijo debe ser mayor que cero.");
        }
        if (dto.MontoMaximo.HasValue && dto.MontoMaximo.Value <= 0m)
        {
            throw new InvalidOperationException("El monto máximo debe ser mayor que cero.");
        }
        if (dto.FechaFin.HasValue && dto.FechaFin.Value.Date < dto.FechaInicio.Date)
        {
            throw new InvalidOperationException("La fecha final no puede ser anterior a la fecha inicial.");
        }
        if (dto.LimiteBeneficiarios.HasValue && dto.LimiteBeneficiarios.Value <= 0)
        {
            throw new InvalidOperationException("El límite de beneficiarios debe ser mayor que cero.");
        }
        if (dto.LimiteUsosPorEstudiante is < 1 or > 20)
        {
            throw new InvalidOperationException("El límite de usos por estudiante debe estar entre 1 y 20.");
        }
    }

    /// <summary>
    /// Reads every code with the current year's prefix and parses the suffix after it, counting any
    /// non-numeric suffix as 0. It returns the maximum plus one, padded to four digits, so ...-0007
    /// leads to ...-0008. Past 9999 the suffix simply grows to five digits.
    /// </summary>
    private async Task<string> GenerateCodeAsync()
    {
        var year = DateTime.Today.Year;
        var prefix = $"BEN-{year}-";
        var current = (await _context.BecasDescuentos.Where(x => x.Codigo.StartsWith(prefix)).Select(x => x.Codigo).ToListAsync())
            .Select(x => int.TryParse(x[prefix.Length..], out var n) ? n : 0)
            .DefaultIfEmpty(0)
            .Max();
        return $"{prefix}{current + 1:0000}";
    }

    /// <summary>
    /// Trims the reason and requires 5 to 500 characters, returning the trimmed text for storage.
    /// </summary>
    private static string ValidateReason(string? reason)
    {
        var normalized = reason?.Trim() ?? string.Empty;
        if (normalized.Length < 5)
        {
            throw new InvalidOperationException("Escriba un motivo de al menos cinco caracteres.");
        }
        if (normalized.Length > 500)
        {
            throw new InvalidOperationException("El motivo no puede superar 500 caracteres.");
        }
        return normalized;
    }

    /// <summary>
    /// Falls back to the raw ids when navigations are not loaded and appends the reason only when
    /// one is given. The row is stored by the caller's SaveChangesAsync.
    /// </summary>
    private void AddLog(string action, BecaAsignacion assignment, string? reason = null)
    {
        var code = assignment.BecaDescuento?.Codigo ?? assignment.BecaDescuentoId.ToString();
        var student = assignment.Estudiante?.Matricula ?? assignment.EstudianteId.ToString();
        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = DateTime.Now,
            Modulo = "Becas",
            Accion = action,
            Detalle = $"{code} · {student}{(string.IsNullOrWhiteSpace(reason) ? string.Empty : $" · {reason}")}"
        });
    }

    /// <summary>
    /// Every write method calls this before doing any other work, so a missing session fails before
    /// the database is touched.
    /// </summary>
    private int RequireAuthenticatedUser() =>
        _session.UsuarioId ?? throw new InvalidOperationException("La sesión del usuario no está disponible. Inicie sesión nuevamente.");
}
