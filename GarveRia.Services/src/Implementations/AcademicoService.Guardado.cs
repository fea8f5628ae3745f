/*
 * Saves academic periods, system configuration, students and users through the shared `_context`,
 * validating and normalizing input and checking uniqueness before each `SaveChangesAsync`.
 * Entity-based wrappers copy their argument into a DTO and delegate to the DTO-based save methods.
 * `CambiarEstadoPeriodoAsync` reruns the full period save, so activation rules and validation
 * apply every time. The `Beca` and `Pago` edit and delete methods always throw
 * `NotSupportedException`, directing callers to other services. Private helpers recompute invoice
 * balances, check payment totals against an invoice, number receipts, and normalize student input.
 */
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.Services.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace GarveRia.Services.Implementations;

public partial class AcademicoService : IAcademicoService
{
    /// <summary>
    /// Creates a period when the id is 0 and otherwise updates the tracked row. When the DTO is
    /// active, every other active period is switched off in the same save, so after such a save
    /// only this period is active.
    /// </summary>
    public async Task<PeriodoAcademico> GuardarPeriodoProfesionalAsync(PeriodoGuardarDto periodo)
    {
        // A null name becomes empty and fails the length check. Trimming happens before measuring,
        // so "  ab  " counts as 2 characters and is rejected.
        var nombre = (periodo.Nombre ?? string.Empty).Trim();
        if (nombre.Length is < 3 or > 120)
        {
            throw new InvalidOperationException("El nombre del período debe contener entre 3 y 120 caracteres.");
        }

        // Time parts are dropped before comparing, so a period that starts and ends on the same
        // day fails the strictly-after check.
        var start = periodo.FechaInicio.Date;
        var end = periodo.FechaFin.Date;
        if (end <= start)
        {
            throw new InvalidOperationException("La fecha final debe ser posterior a la fecha inicial.");
        }

        // The check is strictly greater, so a span of exactly 550 days passes and 551 days throws.
        if ((end - start).TotalDays > 550)
        {
            throw new InvalidOperationException("La duración del período académico no puede superar 550 días.");
        }

        var normalizedName = SqliteText.Upper(nombre);
        // The period's own id is excluded, so re-saving a period under its current name is not a
        // conflict. The stored name is upper-cased in the query and compared with
        // `SqliteText.Upper` of the input.
        if (await _context.PeriodosAcademicos.AnyAsync(x => x.PeriodoAcademicoId != periodo.PeriodoAcademicoId && x.Nombre.ToUpper() == normalizedName))
        {
            throw new InvalidOperationException("Ya existe un período académico con ese nombre.");
        }

        PeriodoAcademico entity;
        if (periodo.PeriodoAcademicoId == 0)
        {
            entity = new PeriodoAcademico();
            _context.PeriodosAcademicos.Add(entity);
        }
        else
        {
            // Updates require the row to still exist. The loaded entity is tracked, so the
            // assignments below are persisted by the single `SaveChangesAsync`.
            entity = await _context.PeriodosAcademicos.FirstOrDefaultAsync(x => x.PeriodoAcademicoId == periodo.PeriodoAcademicoId)
                ?? throw new InvalidOperationException("El período seleccionado ya no existe.");
        }

        if (periodo.Activo)
        {
            // This runs before the save, so deactivating the others and writing this period commit
            // together. For a new period the id is 0, so every currently active row is switched
            // off.
            foreach (var other in await _context.PeriodosAcademicos.Where(x => x.Activo && x.PeriodoAcademicoId != periodo.PeriodoAcademicoId).ToListAsync())
            {
                other.Activo = false;
            }
        }

        // The stored values are the trimmed name and date-only bounds, the same values that were
        // validated above.
        entity.Nombre = nombre;
        entity.FechaInicio = start;
        entity.FechaFin = end;
        entity.Activo = periodo.Activo;
        await _context.SaveChangesAsync();
        return entity;
    }

    /// <summary>
    /// Activation is just a state change to true, with no separate rules.
    /// </summary>
    public Task ActivarPeriodoAsync(int periodoAcademicoId)
        => CambiarEstadoPeriodoAsync(periodoAcademicoId, true);

    public async Task CambiarEstadoPeriodoAsync(int periodoAcademicoId, bool activo)
    {
        // Loads an untracked snapshot and rebuilds a DTO from it. A stored period whose name or
        // date range no longer passes validation makes this call throw.
        var current = await _context.PeriodosAcademicos.AsNoTracking()
            .FirstOrDefaultAsync(x => x.PeriodoAcademicoId == periodoAcademicoId)
            ?? throw new InvalidOperationException("El período seleccionado ya no existe.");

        await GuardarPeriodoProfesionalAsync(new PeriodoGuardarDto
        {
            PeriodoAcademicoId = current.PeriodoAcademicoId,
            Nombre = current.Nombre,
            FechaInicio = current.FechaInicio,
            FechaFin = current.FechaFin,
            Activo = activo
        });
    }

    public async Task<ConfiguracionSistema> ObtenerConfiguracionAsync()
    {
        // Uses the first configuration row. If there is none, a default row is inserted and saved,
        // so later calls find that same row.
        var cfg = await _context.ConfiguracionesSistema.FirstOrDefaultAsync();
        if (cfg != null)
        {
            return cfg;
        }

        cfg = new ConfiguracionSistema();
        _context.ConfiguracionesSistema.Add(cfg);
        await _context.SaveChangesAsync();
        return cfg;
    }

    public async Task GuardarConfiguracionAsync(ConfiguracionSistema configuracion)
    {
        // `Update` attaches the passed instance and marks it modified, so all its columns are
        // written, not only the changed ones.
        configuracion.FechaActualizacion = DateTime.Now;
        _context.ConfiguracionesSistema.Update(configuracion);
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// The method returns the tracked entity produced by `GuardarEstudiante360Async`, not the
    /// instance passed in.
    /// </summary>
    public Task<Estudiante> GuardarEstudianteAsync(Estudiante estudiante)
        => GuardarEstudiante360Async(new EstudianteGuardarDto
        {
            EstudianteId = estudiante.EstudianteId,
            Matricula = estudiante.Matricula,
            Nombres = estudiante.Nombres,
            Apellidos = estudiante.Apellidos,
            Documento = estudiante.Documento,
            Telefono = estudiante.Telefono,
            Email = estudiante.Email,
            CarreraId = estudiante.CarreraId,
            EstadoAcademico = estudiante.EstadoAcademico,
            FechaIngreso = estudiante.FechaIngreso,
            IndiceAcademico = estudiante.IndiceAcademico,
            FotoRuta = estudiante.FotoRuta
        });

    /// <summary>
    /// The steps run in this order: normalize and validate the DTO, require an active career,
    /// generate a matricula if it is blank, check uniqueness of matricula, documento and email,
    /// then create or update the row.
    /// </summary>
    public async Task<Estudiante> GuardarEstudiante360Async(EstudianteGuardarDto estudiante)
    {
        NormalizarYValidarEstudiante(estudiante);

        if (!await _context.Carreras.AsNoTracking().AnyAsync(x => x.CarreraId == estudiante.CarreraId && x.Activa))
        {
            throw new InvalidOperationException("Debe seleccionar una carrera activa.");
        }

        // `NormalizarYValidarEstudiante` has already trimmed the value, so a whitespace-only
        // matricula also gets a generated one.
        if (string.IsNullOrWhiteSpace(estudiante.Matricula)) estudiante.Matricula = await GenerarMatriculaAsync();
        // Only the matricula is stored upper-cased. The upper-cased documento and email are used
        // only for the comparisons, and the stored values keep their original case, trimmed.
        var matricula = estudiante.Matricula.Trim().ToUpperInvariant();
        var documento = estudiante.Documento.Trim().ToUpperInvariant();
        var email = estudiante.Email.Trim().ToUpperInvariant();

        if (await _context.Estudiantes.AnyAsync(x => x.EstudianteId != estudiante.EstudianteId && x.Matricula.ToUpper() == matricula))
        {
            throw new InvalidOperationException("La matrícula indicada ya está asignada a otro estudiante.");
        }

        // Blank documento or email skips its uniqueness check, so any number of students may leave
        // these empty.
        if (!string.IsNullOrWhiteSpace(documento)
            && await _context.Estudiantes.AnyAsync(x => x.EstudianteId != estudiante.EstudianteId && x.Documento.ToUpper() == documento))
        {
            throw new InvalidOperationException("El documento de identidad ya está registrado.");
        }

        if (!string.IsNullOrWhiteSpace(email)
            && await _context.Estudiantes.AnyAsync(x => x.EstudianteId != estudiante.EstudianteId && x.Email.ToUpper() == email))
        {
            throw new InvalidOperationException("El correo electrónico ya está registrado.");
        }

        Estudiante entity;
        if (estudiante.EstudianteId == 0)
        {
            // `FechaCreacion` is set only on creation. Updates keep the stored value and refresh
            // only `FechaActualizacion`.
            entity = new Estudiante { FechaCreacion = DateTime.Now };
            _context.Estudiantes.Add(entity);
        }
        else
        {
            entity = await _context.Estudiantes.FirstOrDefaultAsync(x => x.EstudianteId == estudiante.EstudianteId)
                ?? throw new InvalidOperationException("El estudiante seleccionado ya no existe.");
        }

        entity.Matricula = matricula;
        entity.Nombres = estudiante.Nombres.Trim();
        entity.Apellidos = estudiante.Apellidos.Trim();
        entity.Documento = estudiante.Documento.Trim();
        entity.Telefono = estudiante.Telefono.Trim();
        entity.Email = estudiante.Email.Trim();
        entity.CarreraId = estudiante.CarreraId;
        entity.EstadoAcademico = estudiante.EstadoAcademico.Trim();
        // `.Date` drops the time so only the calendar day is kept.
        entity.FechaIngreso = estudiante.FechaIngreso.Date;
        entity.IndiceAcademico = estudiante.IndiceAcademico;
        entity.FotoRuta = estudiante.FotoRuta.Trim();
        entity.FechaActualizacion = DateTime.Now;
        await _context.SaveChangesAsync();
        return entity;
    }

    public async Task CambiarEstadoEstudianteAsync(int estudianteId, string estadoAcademico)
    {
        // Only the status and timestamp change here. None of the other student validations run.
        var estado = NormalizarEstadoAcademico(estadoAcademico);
        var estudiante = await _context.Estudiantes.FirstOrDefaultAsync(x => x.EstudianteId == estudianteId)
            ?? throw new InvalidOperationException("El estudiante seleccionado ya no existe.");
        estudiante.EstadoAcademico = estado;
        estudiante.FechaActualizacion = DateTime.Now;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// A missing student is a silent no-op. A student referenced by any inscription or invoice is
    /// kept and marked "Inactivo"; otherwise the row is removed.
    /// </summary>
    public async Task EliminarEstudianteAsync(int estudianteId)
    {
        var estudiante = await _context.Estudiantes.FirstOrDefaultAsync(x => x.EstudianteId == estudianteId);
        if (estudiante == null)
        {
            return;
        }

        // `||` short-circuits, so invoices are queried only when there are no inscriptions.
        var tieneMovimientos = await _context.Inscripciones.AnyAsync(x => x.EstudianteId == estudianteId)
            || await _context.Facturas.AnyAsync(x => x.EstudianteId == estudianteId);

        if (tieneMovimientos)
        {
            estudiante.EstadoAcademico = "Inactivo";
            estudiante.FechaActualizacion = DateTime.Now;
        }
        else
        {
            _context.Estudiantes.Remove(estudiante);
        }

        await _context.SaveChangesAsync();
    }

    public Task<Carrera> GuardarCarreraAsync(Carrera carrera)
        => GuardarCarreraProfesionalAsync(new CarreraGuardarDto
        {
            CarreraId = carrera.CarreraId,
            Codigo = carrera.Codigo,
            Nombre = carrera.Nombre,
            Activa = carrera.Activa
        });

    /// <summary>
    /// Deleting a career deactivates it through `CambiarEstadoCarreraAsync` instead of removing the
    /// row.
    /// </summary>
    public Task EliminarCarreraAsync(int carreraId)
        => CambiarEstadoCarreraAsync(carreraId, false);

    public Task<Materia> GuardarMateriaAsync(Materia materia)
        => GuardarMateriaProfesionalAsync(new MateriaGuardarDto
        {
            MateriaId = materia.MateriaId,
            Codigo = materia.Codigo,
            Nombre = materia.Nombre,
            Creditos = materia.Creditos,
            CarreraId = materia.CarreraId,
            SemestreRecomendado = materia.SemestreRecomendado,
            CupoMaximo = materia.CupoMaximo,
            ColorHex = materia.ColorHex,
            Activa = materia.Activa
        });

    /// <summary>
    /// Deleting a subject likewise only deactivates it.
    /// </summary>
    public Task EliminarMateriaAsync(int materiaId)
        => CambiarEstadoMateriaAsync(materiaId, false);

    /// <summary>
    /// This always throws, whatever the argument.
    /// </summary>
    public Task<BecaDescuento> GuardarBecaAsync(BecaDescuento beca)
        => throw new NotSupportedException("La edición directa de becas fue retirada. Utilice IBecaService para conservar elegibilidad, aprobación, facturación y auditoría.");

    public Task EliminarBecaAsync(int becaId)
        => throw new NotSupportedException("Los programas de beneficios no se eliminan. Utilice IBecaService.CambiarEstadoProgramaAsync para conservar el historial.");

    public Task<Pago> GuardarPagoAsync(Pago pago)
        => throw new NotSupportedException("La edición directa de pagos fue retirada. Utilice IFinanzasService.RegistrarPagoAsync para conservar caja, recibo, factura y auditoría.");

    public Task EliminarPagoAsync(int pagoId)
        => throw new NotSupportedException("Los pagos no se eliminan. Utilice IFinanzasService.AnularPagoAsync para mantener la trazabilidad financiera.");

    /// <summary>
    /// Trims the login and full name on the argument itself, requires both, and enforces a unique
    /// login. A new user needs a password, which is hashed with `BCrypt`. An existing user gets
    /// only the name, login, active flag and an optional new password copied onto its tracked row.
    /// </summary>
    public async Task<Usuario> GuardarUsuarioAsync(Usuario usuario, string? password = null)
    {
        usuario.UsuarioLogin = usuario.UsuarioLogin.Trim();
        usuario.NombreCompleto = usuario.NombreCompleto.Trim();

        if (string.IsNullOrWhiteSpace(usuario.UsuarioLogin) || string.IsNullOrWhiteSpace(usuario.NombreCompleto))
        {
            throw new InvalidOperationException("Debe completar el nombre y el usuario.");
        }

        var normalizedLogin = SqliteText.Upper(usuario.UsuarioLogin);
        if (await _context.Usuarios.AnyAsync(x => x.UsuarioId != usuario.UsuarioId && x.UsuarioLogin.ToUpper() == normalizedLogin))
        {
            throw new InvalidOperationException("Ya existe otro usuario con ese nombre de acceso.");
        }

        if (usuario.UsuarioId == 0)
        {
            // `required: true` makes the password mandatory for new accounts before it is hashed.
            ValidateUserPassword(password, required: true);
            usuario.PasswordHash = BCrypt.Net.BCrypt.HashPassword(password);
            usuario.FechaCreacion = DateTime.Now;
            _context.Usuarios.Add(usuario);
        }
        else
        {
            var current = await _context.Usuarios.FirstOrDefaultAsync(x => x.UsuarioId == usuario.UsuarioId);
            if (current == null)
            {
                throw new InvalidOperationException("El usuario seleccionado ya no existe.");
            }

            // Blocks the change only when an active user is being deactivated and at most one user
            // is active. Example: with one active account, saving it with `Activo` false counts 1
            // and throws.
            if (current.Activo && !usuario.Activo && await _context.Usuarios.CountAsync(x => x.Activo) <= 1)
            {
                throw new InvalidOperationException("No se puede desactivar la última cuenta activa del sistema.");
            }

            current.NombreCompleto = usuario.NombreCompleto;
            current.UsuarioLogin = usuario.UsuarioLogin;
            current.Activo = usuario.Activo;

            // A null or empty password leaves the existing hash unchanged.
            if (!string.IsNullOrEmpty(password))
            {
                ValidateUserPassword(password, required: false);
                current.PasswordHash = BCrypt.Net.BCrypt.HashPassword(password);
            }

            // The caller receives the tracked row rather than its own instance.
            usuario = current;
        }

        await _context.SaveChangesAsync();
        return usuario;
    }

    /// <summary>
    /// Soft-deletes by clearing `Activo`. A missing user is a no-op, and an already inactive user
    /// skips the last-account guard.
    /// </summary>
    public async Task EliminarUsuarioAsync(int usuarioId)
    {
        var usuario = await _context.Usuarios.FirstOrDefaultAsync(x => x.UsuarioId == usuarioId);
        if (usuario == null)
        {
            return;
        }

        if (usuario.Activo && await _context.Usuarios.CountAsync(x => x.Activo) <= 1)
        {
            throw new InvalidOperationException("No se puede desactivar la última cuenta activa del sistema.");
        }

        usuario.Activo = false;
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// A missing invoice returns silently.
    /// </summary>
    private async Task RecalcularFacturaAsync(int facturaId)
    {
        var factura = await _context.Facturas
            .Include(x => x.Pagos)
            .ThenInclude(x => x.Anulacion)
            .FirstOrDefaultAsync(x => x.FacturaId == facturaId);
        if (factura == null)
        {
            return;
        }

        // Annulled payments are ignored and the balance never drops below 0. Example: total 100
        // with active payments of 60 gives balance 40 and "Parcial". With no payments the state is
        // "Pendiente". With 120 paid the balance is 0 and the state is "Pagada".
        var pagado = factura.Pagos.Where(x => x.Anulacion == null).Sum(x => x.Monto);
        factura.BalancePendiente = Math.Max(0, factura.Total - pagado);
        factura.Estado = factura.BalancePendiente <= 0 ? "Pagada" : pagado > 0 ? "Parcial" : "Pendiente";
        await _context.SaveChangesAsync();
    }

    private async Task ValidarPagoParaGuardarAsync(Pago pago)
    {
        var factura = await _context.Facturas
            .Include(x => x.Pagos)
            .ThenInclude(x => x.Anulacion)
            .FirstOrDefaultAsync(x => x.FacturaId == pago.FacturaId);

        if (factura == null)
        {
            throw new InvalidOperationException("La factura indicada no existe.");
        }

        // The payment's own id is excluded, so editing an existing payment does not count it
        // twice. Example: total 100 with 70 already active allows 30 and rejects 31.
        var activosExceptoActual = factura.Pagos.Where(x => x.PagoId != pago.PagoId && x.Anulacion == null).Sum(x => x.Monto);

        if (activosExceptoActual + pago.Monto > factura.Total)
        {
            throw new InvalidOperationException("El pago supera el balance pendiente de la factura.");
        }
    }

    private async Task<string> GenerarNumeroReciboAsync()
    {
        // Numbers receipts per day: the prefix is built from today's date, and the count of
        // existing receipts with that prefix plus one is padded to 4 digits. A day with two
        // receipts already gets "-0003" next.
        var prefix = $"REC-{DateTime.Now:yyyyMMdd}";
        var count = await _context.Pagos.CountAsync(x => x.NumeroRecibo.StartsWith(prefix)) + 1;
        return $"{prefix}-{count:0000}";
    }

    /// <summary>
    /// Mutates the DTO in place. Every string field must be non-null, because `Trim` is called on
    /// each one.
    /// </summary>
    private static void NormalizarYValidarEstudiante(EstudianteGuardarDto estudiante)
    {
        estudiante.Nombres = estudiante.Nombres.Trim();
        estudiante.Apellidos = estudiante.Apellidos.Trim();
        estudiante.Matricula = estudiante.Matricula.Trim();
        estudiante.Documento = estudiante.Documento.Trim();
        estudiante.Telefono = estudiante.Telefono.Trim();
        estudiante.Email = estudiante.Email.Trim();
        estudiante.FotoRuta = estudiante.FotoRuta.Trim();
        estudiante.EstadoAcademico = NormalizarEstadoAcademico(estudiante.EstadoAcademico);

        // Names and surnames must each be 2 to 100 characters after trimming.
        if (estudiante.Nombres.Length < 2)
        {
            throw new InvalidOperationException("Debe escribir los nombres del estudiante.");
        }

        if (estudiante.Apellidos.Length < 2)
        {
            throw new InvalidOperationException("Debe escribir los apellidos del estudiante.");
        }

        if (estudiante.Nombres.Length > 100 || estudiante.Apellidos.Length > 100)
        {
            throw new InvalidOperationException("Los nombres y apellidos no pueden superar 100 caracteres.");
        }

        if (estudiante.Matricula.Length > 40)
        {
            throw new InvalidOperationException("La matrícula no puede superar 40 caracteres.");
        }

        if (estudiante.Documento.Length > 40)
        {
            throw new InvalidOperationException("El documento no puede superar 40 caracteres.");
        }

        if (estudiante.Telefono.Length > 30)
        {
            throw new InvalidOperationException("El teléfono no puede superar 30 caracteres.");
        }

        if (estudiante.Email.Length > 150)
        {
            throw new InvalidOperationException("El correo no puede superar 150 caracteres.");
        }

        // An unset `DateTime` is rejected. The comparison is by date, so today is allowed and
        // tomorrow is not.
        if (estudiante.FechaIngreso == default || estudiante.FechaIngreso.Date > DateTime.Today)
        {
            throw new InvalidOperationException("La fecha de ingreso no puede estar vacía ni ser futura.");
        }

        // Both bounds are inclusive, so 0 and 4 are accepted.
        if (estudiante.IndiceAcademico < 0 || estudiante.IndiceAcademico > 4)
        {
            throw new InvalidOperationException("El índice académico debe estar entre 0.00 y 4.00.");
        }

        // Only a non-empty email is checked. A `FormatException` from the `MailAddress`
        // constructor is turned into the same `InvalidOperationException` type used by the other
        // checks.
        if (!string.IsNullOrWhiteSpace(estudiante.Email))
        {
            try
            {
                _ = new System.Net.Mail.MailAddress(estudiante.Email);
            }
            catch (FormatException)
            {
                throw new InvalidOperationException("El correo electrónico no tiene un formato válido.");
            }
        }
    }
}
