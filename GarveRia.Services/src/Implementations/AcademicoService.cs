/*
 * Serves the academic catalogue from the database context: it loads untracked entity lists sorted
 * for display, runs filtered career and subject searches, builds a career summary, and saves
 * careers. Each search builds one query from the optional filters that are set, projects it into
 * list DTOs and caps the rows returned. Saving a career first validates the name and checks that
 * the code and name are unique, then blocks deactivation while active students remain. Only after
 * that does it write the changes and recalculate the career's credits. CambiarEstadoCarreraAsync
 * sends status changes through that same save path.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.Services.Infrastructure;

namespace GarveRia.Services.Implementations;

public partial class AcademicoService : IAcademicoService
{
    /// <summary>
    /// Every method uses this one context. Only the career loaded in GuardarCarreraProfesionalAsync
    /// is tracked, so its edits are the ones SaveChangesAsync persists.
    /// </summary>
    private readonly AppDbContext _context;
    public AcademicoService(AppDbContext context) { _context = context; }

    /// <summary>
    /// Includes each student's career and sorts by surname, then by given names.
    /// </summary>
    public Task<List<Estudiante>> ObtenerEstudiantesAsync() => _context.Estudiantes.AsNoTracking().Include(x => x.Carrera).OrderBy(x => x.Apellidos).ThenBy(x => x.Nombres).ToListAsync();

    // These jobs are done by the pieces under other names: AcademicoService.Listados.cs (students),
    // AcademicoService.Estudiantes.cs (detail), AcademicoService.Periodos.cs (periods) and
    // AcademicoService.PensumImportado.cs (pensum import).
    public Task<List<EstudianteListaDto>> BuscarEstudiantesAsync(string? filtro = null, string? estado = null, int? carreraId = null) => GetEstudiantesAsync(filtro, estado, carreraId);
    public Task<EstudianteDetalleDto?> ObtenerEstudianteDetalleAsync(int estudianteId) => ObtenerEstudiantePorIdAsync(estudianteId);
    public Task<List<PeriodoListaDto>> BuscarPeriodosAsync(string? filtro = null) => ObtenerPeriodosAsync(filtro);
    public Task<int> ImportarPensumAsync(IReadOnlyList<PensumImportItemDto> materias, int? carreraId = null) => GuardarPensumImportadoAsync(materias, carreraId);

    public Task<List<Carrera>> ObtenerCarrerasAsync() => _context.Carreras.AsNoTracking().OrderBy(x => x.Nombre).ToListAsync();
    public Task<List<Materia>> ObtenerMateriasAsync() => _context.Materias.AsNoTracking().Include(x => x.Carrera).OrderBy(x => x.Nombre).ToListAsync();
    /// <summary>
    /// Sorting on Activa descending puts active periods (true) first, with the newest start date
    /// first within each group.
    /// </summary>
    public Task<List<PeriodoAcademico>> ObtenerPeriodosAsync() => _context.PeriodosAcademicos.AsNoTracking().OrderByDescending(x => x.Activo).ThenByDescending(x => x.FechaInicio).ToListAsync();
    public Task<List<Factura>> ObtenerFacturasAsync() => _context.Facturas.AsNoTracking().Include(x => x.Estudiante).OrderByDescending(x => x.Fecha).ToListAsync();
    public Task<List<Pago>> ObtenerPagosAsync() => _context.Pagos.AsNoTracking().Include(x => x.Factura).Include(x => x.Anulacion).OrderByDescending(x => x.Fecha).ToListAsync();
    public Task<List<BecaDescuento>> ObtenerBecasAsync() => _context.BecasDescuentos.AsNoTracking().OrderBy(x => x.Nombre).ToListAsync();
    /// <summary>
    /// Orders by descending id, so the highest HistorialMateriaId comes first.
    /// </summary>
    public Task<List<HistorialMateria>> ObtenerHistorialAsync() => _context.HistorialMaterias.AsNoTracking().Include(x => x.Estudiante).Include(x => x.Materia).Include(x => x.PeriodoAcademico).OrderByDescending(x => x.HistorialMateriaId).ToListAsync();
    public Task<List<Usuario>> ObtenerUsuariosAsync() => _context.Usuarios.AsNoTracking().OrderBy(x => x.UsuarioLogin).ToListAsync();

    /// <summary>
    /// Omitted filters add no condition. The result is capped at 500 rows, taken after the sort.
    /// </summary>
    public async Task<List<CarreraListaDto>> BuscarCarrerasAsync(string? filtro = null, bool? activa = null)
    {
        var query = _context.Carreras.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The trimmed search text goes through SqliteText.Upper and is matched as a substring
            // of the upper-cased code or name, so a match on either column is enough.
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x => x.Codigo.ToUpper().Contains(search) || x.Nombre.ToUpper().Contains(search));
        }

        // A null activa returns both active and inactive careers.
        if (activa.HasValue) query = query.Where(x => x.Activa == activa.Value);

        // Credits count only active subjects. The cast to int? makes Sum over a career with no
        // subjects yield null, and the ?? turns that into 0.
        return await query
            .OrderByDescending(x => x.Activa).ThenBy(x => x.Nombre)
            .Select(x => new CarreraListaDto
            {
                CarreraId = x.CarreraId,
                Codigo = x.Codigo,
                Nombre = x.Nombre,
                TotalCreditos = x.Materias.Where(m => m.Activa).Sum(m => (int?)m.Creditos) ?? 0,
                MateriasActivas = x.Materias.Count(m => m.Activa),
                Estudiantes = x.Estudiantes.Count(),
                Activa = x.Activa
            })
            .Take(500)
            .ToListAsync();
    }

    /// <summary>
    /// Runs four separate count and sum queries. Inactivas is derived rather than queried: 10
    /// careers with 7 active gives 3 inactive.
    /// </summary>
    public async Task<CarreraResumenDto> ObtenerResumenCarrerasAsync()
    {
        var total = await _context.Carreras.AsNoTracking().CountAsync();
        var activas = await _context.Carreras.AsNoTracking().CountAsync(x => x.Activa);
        var materiasActivas = await _context.Materias.AsNoTracking().CountAsync(x => x.Activa);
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

    /// <summary>
    /// A CarreraId of 0 creates a new career, and any other id updates that career. Each rule is
    /// checked before anything is written, and a failure throws InvalidOperationException.
    /// </summary>
    public async Task<Carrera> GuardarCarreraProfesionalAsync(CarreraGuardarDto carrera)
    {
        var codigo = NormalizeAcademicCode(carrera.Codigo, "El código de la carrera es obligatorio.");
        var nombre = (carrera.Nombre ?? string.Empty).Trim();
        // A null name becomes empty and fails this check. The 3–150 character limit applies to the
        // trimmed name.
        if (nombre.Length < 3 || nombre.Length > 150) throw new InvalidOperationException("El nombre de la carrera debe contener entre 3 y 150 caracteres.");

        // Leaves out the career being edited so it does not clash with itself. For a new career
        // the id is 0, so every stored row is compared.
        var existeCodigo = await _context.Carreras.AnyAsync(x => x.CarreraId != carrera.CarreraId && x.Codigo.ToUpper() == codigo);
        if (existeCodigo) throw new InvalidOperationException("Ya existe una carrera con ese código.");

        var normalizedName = SqliteText.Upper(nombre);
        var existeNombre = await _context.Carreras.AnyAsync(x => x.CarreraId != carrera.CarreraId && x.Nombre.ToUpper() == normalizedName);
        if (existeNombre) throw new InvalidOperationException("Ya existe una carrera con ese nombre.");

        Carrera entity;
        // The new entity is added before its fields are set. It is already tracked, so the
        // assignments below still get saved.
        if (carrera.CarreraId == 0)
        {
            entity = new Carrera();
            _context.Carreras.Add(entity);
        }
        else
        {
            entity = await _context.Carreras.FirstOrDefaultAsync(x => x.CarreraId == carrera.CarreraId) ?? throw new InvalidOperationException("La carrera seleccionada ya no existe.");
        }

        var quedaInactiva = !carrera.Activa;
        // Only an existing career can have students, so a new career may be created inactive
        // without this check. The student status must equal "Activo" exactly.
        if (quedaInactiva && entity.CarreraId > 0)
        {
            var tieneEstudiantesActivos = await _context.Estudiantes.AnyAsync(x => x.CarreraId == entity.CarreraId && x.EstadoAcademico == "Activo");
            if (tieneEstudiantesActivos)
                throw new InvalidOperationException("No se puede desactivar una carrera que todavía tiene estudiantes activos.");
        }

        entity.Codigo = codigo;
        entity.Nombre = nombre;
        entity.Activa = carrera.Activa;

        // The save has to come first. A new career only gets its generated CarreraId here, and
        // RecalcularCreditosCarreraAsync needs that id.
        await _context.SaveChangesAsync();
        await RecalcularCreditosCarreraAsync(entity.CarreraId);
        return entity;
    }

    /// <summary>
    /// Reloads the career and resubmits its current code and name with the new flag. Code
    /// normalization, the uniqueness checks and the active-students guard all run again.
    /// </summary>
    public async Task CambiarEstadoCarreraAsync(int carreraId, bool activa)
    {
        var entity = await _context.Carreras.FirstOrDefaultAsync(x => x.CarreraId == carreraId) ?? throw new InvalidOperationException("La carrera seleccionada ya no existe.");
        await GuardarCarreraProfesionalAsync(new CarreraGuardarDto { CarreraId = entity.CarreraId, Codigo = entity.Codigo, Nombre = entity.Nombre, Activa = activa });
    }

    public async Task<List<MateriaListaDto>> BuscarMateriasAsync(string? filtro = null, int? carreraId = null, int? semestre = null, bool? activa = null)
    {
        var query = _context.Materias.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x => x.Codigo.ToUpper().Contains(search) || x.Nombre.ToUpper().Contains(search));
        }

        // A carreraId or semestre that is null, zero or negative leaves that filter off.
        if (carreraId.HasValue && carreraId.Value > 0)
            query = query.Where(x => x.CarreraId == carreraId.Value);

        if (semestre.HasValue && semestre.Value > 0)
            query = query.Where(x => x.SemestreRecomendado == semestre.Value);

        if (activa.HasValue) query = query.Where(x => x.Activa == activa.Value);

        // Active subjects come first, then the rest are sorted by career name, recommended
        // semester and code. A subject without a career is shown as "Sin carrera", and at most 750
        // rows are returned.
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
