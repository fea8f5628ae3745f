using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public partial class AcademicoService : IAcademicoService
{
    private readonly AppDbContext _context;
    public AcademicoService(AppDbContext context) { _context = context; }

    public async Task<DashboardResumenDto> ObtenerDashboardAsync()
    {
        var totalEstudiantes = await _context.Estudiantes.AsNoTracking().CountAsync();
        var estudiantesActivos = await _context.Estudiantes.AsNoTracking().CountAsync(x => x.EstadoAcademico == "Activo");
        var morosos = await _context.Estudiantes.AsNoTracking().CountAsync(x => x.SaldoPendiente > 0);
        // Only active invoices with a balance above zero are loaded. Both CarteraPendiente and
        // TotalFacturado are summed in memory over this same set.
        var facturasPendientes = await _context.Facturas.AsNoTracking().Where(x => x.Estado == "Activa" && x.Saldo > 0).ToListAsync();
        // Only the ten most recent payments are loaded, so TotalPagado is the sum over those ten
        // rows.
        var pagos = await _context.Pagos.AsNoTracking().Include(x => x.Factura).ThenInclude(x => x!.Estudiante).OrderByDescending(x => x.Fecha).Take(10).ToListAsync();
        return new DashboardResumenDto
        {
            TotalEstudiantes = totalEstudiantes,
            EstudiantesActivos = estudiantesActivos,
            EstudiantesMorosos = morosos,
            CarteraPendiente = facturasPendientes.Sum(x => x.Saldo),
            TotalFacturado = facturasPendientes.Sum(x => x.Total),
            TotalPagado = pagos.Sum(x => x.Monto),
            Pagos = pagos
        };
    }

    public Task<List<Estudiante>> ObtenerEstudiantesAsync() => _context.Estudiantes.AsNoTracking().Include(x => x.Carrera).OrderBy(x => x.Apellidos).ThenBy(x => x.Nombres).ToListAsync();

    public async Task<List<EstudianteListaDto>> BuscarEstudiantesAsync(string? filtro = null, string? estado = null, int? carreraId = null)
    {
        var query = _context.Estudiantes.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The filter is trimmed and upper-cased once. Columns are upper-cased in the query, so
            // the match ignores case.
            var search = filtro.Trim().ToUpperInvariant();
            // The concatenated "Apellidos Nombres Cedula" string lets a search such as "PEREZ
            // JUAN" match across the surname and given-name columns.
            query = query.Where(x => x.Cedula.ToUpper().Contains(search) || (x.Apellidos + " " + x.Nombres + " " + x.Cedula).ToUpper().Contains(search) || (x.Matricula != null && x.Matricula.Contains(search)) || x.Email.ToUpper().Contains(search));
        }
        if (!string.IsNullOrWhiteSpace(estado)) query = query.Where(x => x.EstadoAcademico == estado.Trim());
        // A null, zero or negative carreraId means no programme filter.
        if (carreraId.HasValue && carreraId.Value > 0) query = query.Where(x => x.CarreraId == carreraId.Value);
        // Students with the largest pending balance come first, and at most 500 rows are returned.
        return await query.OrderByDescending(x => x.SaldoPendiente).ThenBy(x => x.Apellidos).Take(500).Select(x => new EstudianteListaDto
        {
            EstudianteId = x.EstudianteId, Cedula = x.Cedula, NombreCompleto = x.Apellidos + " " + x.Nombres, Matricula = x.Matricula,
            Carrera = x.Carrera != null ? x.Carrera.Nombre : "Sin carrera", Telefono = x.Telefono, Email = x.Email, EstadoAcademico = x.EstadoAcademico,
            Credito = x.Credito, SaldoPendiente = x.SaldoPendiente,
            Facturas = x.Facturas.Count(f => f.Estado == "Activa")
        }).ToListAsync();
    }

    public async Task<EstudianteResumenDto> ObtenerResumenEstudiantesAsync()
    {
        var total = await _context.Estudiantes.AsNoTracking().CountAsync();
        // Only the exact state "Activo" counts as active. Inactivos is derived as total minus this
        // count, so any other state counts as inactive.
        var activos = await _context.Estudiantes.AsNoTracking().CountAsync(x => x.EstadoAcademico == "Activo");
        var conCredito = await _context.Estudiantes.AsNoTracking().CountAsync(x => x.Credito > 0);
        var morosos = await _context.Estudiantes.AsNoTracking().CountAsync(x => x.SaldoPendiente > 0);
        // The nullable cast makes a sum over no rows return null, which becomes 0m.
        var carteraPendiente = await _context.Estudiantes.AsNoTracking().SumAsync(x => (decimal?)x.SaldoPendiente) ?? 0m;
        var creditoDisponible = await _context.Estudiantes.AsNoTracking().SumAsync(x => (decimal?)x.Credito) ?? 0m;
        return new EstudianteResumenDto
        {
            Total = total,
            Activos = activos,
            Inactivos = total - activos,
            ConCredito = conCredito,
            Morosos = morosos,
            CarteraPendiente = carteraPendiente,
            CreditoDisponible = creditoDisponible
        };
    }

    public async Task<EstudianteDetalleDto?> ObtenerEstudianteDetalleAsync(int estudianteId)
    {
        var estudiante = await _context.Estudiantes.AsNoTracking().Include(x => x.Carrera).FirstOrDefaultAsync(x => x.EstudianteId == estudianteId);
        if (estudiante == null) return null;
        // Keeps the 30 rows with the highest PeriodoAcademicoId. Ordering is by id, not by period
        // dates.
        var historial = await _context.HistorialMaterias.AsNoTracking().Where(x => x.EstudianteId == estudianteId).OrderByDescending(x => x.PeriodoAcademicoId).Take(30).Select(x => new EstudianteHistorialDto { Periodo = x.PeriodoAcademico != null ? x.PeriodoAcademico.Codigo : "Sin período", Materia = x.Materia != null ? x.Materia.Nombre : "Materia", Nota1 = x.Nota1, Nota2 = x.Nota2, Supletorio = x.Supletorio, Final = x.Final, Estado = x.Estado }).ToListAsync();
        return new EstudianteDetalleDto
        {
            EstudianteId = estudiante.EstudianteId,
            Datos = estudiante,
            Historial = historial,
            Resumen = new EstudianteResumenDto { Total = 1, Activos = estudiante.EstadoAcademico == "Activo" ? 1 : 0, Inactivos = estudiante.EstadoAcademico == "Activo" ? 0 : 1, ConCredito = estudiante.Credito > 0 ? 1 : 0, Morosos = estudiante.SaldoPendiente > 0 ? 1 : 0, CarteraPendiente = estudiante.SaldoPendiente, CreditoDisponible = estudiante.Credito }
        };
    }

    public Task<List<Carrera>> ObtenerCarrerasAsync() => _context.Carreras.AsNoTracking().OrderBy(x => x.Nombre).ToListAsync();
    public Task<List<Materia>> ObtenerMateriasAsync() => _context.Materias.AsNoTracking().Include(x => x.Carrera).OrderBy(x => x.Nombre).ToListAsync();
    /// <summary>
    /// Active periods are listed first, then periods by newest start date.
    /// </summary>
    public Task<List<PeriodoAcademico>> ObtenerPeriodosAsync() => _context.PeriodosAcademicos.AsNoTracking().OrderByDescending(x => x.Activo).ThenByDescending(x => x.FechaInicio).ToListAsync();
    public Task<List<Factura>> ObtenerFacturasAsync() => _context.Facturas.AsNoTracking().Include(x => x.Estudiante).OrderByDescending(x => x.Fecha).ToListAsync();
    public Task<List<Pago>> ObtenerPagosAsync() => _context.Pagos.AsNoTracking().Include(x => x.Factura).Include(x => x.Anulacion).OrderByDescending(x => x.Fecha).ToListAsync();
    public Task<List<BecaDescuento>> ObtenerBecasAsync() => _context.BecasDescuentos.AsNoTracking().OrderBy(x => x.Nombre).ToListAsync();
    public Task<List<HistorialMateria>> ObtenerHistorialAsync() => _context.HistorialMaterias.AsNoTracking().Include(x => x.Estudiante).Include(x => x.Materia).Include(x => x.PeriodoAcademico).OrderByDescending(x => x.HistorialMateriaId).ToListAsync();
    public Task<List<Usuario>> ObtenerUsuariosAsync() => _context.Usuarios.AsNoTracking().OrderBy(x => x.UsuarioLogin).ToListAsync();

    public async Task<List<CarreraListaDto>> BuscarCarrerasAsync(string? filtro = null, bool? activa = null)
    {
        var query = _context.Carreras.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            var search = filtro.Trim().ToUpperInvariant();
            query = query.Where(x => x.Codigo.ToUpper().Contains(search) || x.Nombre.ToUpper().Contains(search));
        }

        // A null activa returns programmes in both states.
        if (activa.HasValue) query = query.Where(x => x.Activa == activa.Value);

        // Active programmes sort ahead of inactive ones, then by name, and at most 500 rows are
        // returned.
        return await query
            .OrderByDescending(x => x.Activa).ThenBy(x => x.Nombre)
            .Select(x => new CarreraListaDto
            {
                CarreraId = x.CarreraId,
                Codigo = x.Codigo,
                Nombre = x.Nombre,
                TotalCreditos = x.Materias.Where(m => m.Activa).Sum(m => m.Creditos) ?? 0,
                MateriasActivas = x.Materias.Count(m => m.Activa),
                Estudiantes = x.Estudiantes.Count(),
                Activa = x.Activa
            })
            .Take(500)
            .ToListAsync();
    }

    public async Task<CarreraResumenDto> ObtenerResumenCarrerasAsync()
    {
        var total = await _context.Carreras.AsNoTracking().CountAsync();
        var activas = await _context.Carreras.AsNoTracking().CountAsync(x => x.Activa);
        var materiasActivas = await _context.Materias.AsNoTracking().CountAsync(x => x.Activa);
        // Same nullable cast: with no active subjects the credit total is 0.
        var creditos = await _context.Materias.AsNoTracking().Where(x => x.Activa).SumAsync(x => (int?)x.Creditos) ?? 0;

        return new CarreraResumenDto
        {
            Total = total,
            Activas = activas,
            Inactivas = total - activas,
            MateriasActivas = materiasActivas,
            CreditosConfigurados = creditos
        };
    }

    public async Task<Carrera> GuardarCarreraProfesionalAsync(CarreraGuardarDto carrera)
    {
        var codigo = NormalizeAcademicCode(carrera.Codigo, "El código de la carrera es obligatorio.");
        var nombre = (carrera.Nombre ?? string.Empty).Trim();
        // Length is measured after trimming: "  ab  " has length 2 and is rejected.
        if (nombre.Length < 3 || nombre.Length > 150) throw new InvalidOperationException("El nombre de la carrera debe contener entre 3 y 150 caracteres.");

        // The record's own id is excluded, so saving a programme with its unchanged code does not
        // count as a duplicate. For a new programme (id 0) every row is compared.
        var existeCodigo = await _context.Carreras.AnyAsync(x => x.CarreraId != carrera.CarreraId && x.Codigo.ToUpper() == codigo);
        if (existeCodigo) throw new InvalidOperationException("Ya existe una carrera con ese código.");

        var normalizedName = nombre.ToUpperInvariant();
        // Names are compared upper-cased on both sides, so "Derecho" and "DERECHO" count as the
        // same programme.
        var existeNombre = await _context.Carreras.AnyAsync(x => x.CarreraId != carrera.CarreraId && x.Nombre.ToUpper() == normalizedName);
        if (existeNombre) throw new InvalidOperationException("Ya existe una carrera con ese nombre.");

        Carrera entity;
        if (carrera.CarreraId == 0)
        {
            entity = new Carrera();
            _context.Carreras.Add(entity);
        }
        else
        {
            // Throws if the programme was removed after the caller read it.
            entity = await _context.Carreras.FirstOrDefaultAsync(x => x.CarreraId == carrera.CarreraId) ?? throw new InvalidOperationException("La carrera seleccionada ya no existe.");
        }

        var quedaInactiva = !carrera.Activa;
        // Only an existing programme is checked for active students. A new one (id still 0) can be
        // created inactive, since no student can reference it yet.
        if (quedaInactiva && entity.CarreraId > 0)
        {
            var tieneEstudiantesActivos = await _context.Estudiantes.AnyAsync(x => x.CarreraId == entity.CarreraId && x.EstadoAcademico == "Activo");
            if (tieneEstudiantesActivos)
                throw new InvalidOperationException("No se puede desactivar una carrera que todavía tiene estudiantes activos.");
        }

        entity.Codigo = codigo;
        entity.Nombre = nombre;
        entity.Activa = carrera.Activa;

        // The save must come first: a new programme only gets its generated CarreraId here, and
        // the credit recalculation needs that id.
        await _context.SaveChangesAsync();
        await RecalcularCreditosCarreraAsync(entity.CarreraId);
        return entity;
    }

    public async Task CambiarEstadoCarreraAsync(int carreraId, bool activa)
    {
        var entity = await _context.Carreras.FirstOrDefaultAsync(x => x.CarreraId == carreraId) ?? throw new InvalidOperationException("La carrera seleccionada ya no existe.");
        // Status changes go through the full save, so the duplicate checks, the active-student
        // guard and the credit recalculation all apply here too.
        await GuardarCarreraProfesionalAsync(new CarreraGuardarDto { CarreraId = entity.CarreraId, Codigo = entity.Codigo, Nombre = entity.Nombre, Activa = activa });
    }

    public async Task<List<MateriaListaDto>> BuscarMateriasAsync(string? filtro = null, int? carreraId = null, int? semestre = null, bool? activa = null)
    {
        var query = _context.Materias.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            var search = filtro.Trim().ToUpperInvariant();
            query = query.Where(x => x.Codigo.ToUpper().Contains(search) || x.Nombre.ToUpper().Contains(search));
        }

        // A null or non-positive carreraId or semestre adds no filter.
        if (carreraId.HasValue && carreraId.Value > 0)
            query = query.Where(x => x.CarreraId == carreraId.Value);

        if (semestre.HasValue && semestre.Value > 0)
            query = query.Where(x => x.SemestreRecomendado == semestre.Value);

        if (activa.HasValue) query = query.Where(x => x.Activa == activa.Value);

        // Results are ordered by active first, then programme name, recommended semester and code,
        // and at most 750 rows are returned.
        return await query
            .OrderByDescending(x => x.Activa)
            .ThenBy(x => x.Carrera!.Nombre)
            .ThenBy(x => x.SemestreRecomendado)
            .ThenBy(x => x.Codigo)
            .Select(x => new MateriaListaDto
            {
                MateriaId = x.MateriaId,
                Codigo = x.Codigo,
                Nombre = x.Nombre,
                Creditos = x.Creditos,
                CarreraId = x.CarreraId,
                Carrera = x.Carrera != null ? x.Carrera.Nombre : "Sin carrera",
                SemestreRecomendado = x.SemestreRecomendado,
                CupoMaximo = x.CupoMaximo,
                TotalPrerrequisitos = x.Prerrequisitos.Count(),
                ColorHex = x.ColorHex,
                Activa = x.Activa
            })
            .Take(750)
            .ToListAsync();
    }
}
