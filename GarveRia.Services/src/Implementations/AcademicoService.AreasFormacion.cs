/*
 * Serves a career's academic data (subject catalog, academic periods, training areas and the
 * overall curricular structure) by querying and updating GarveRiaContext through Entity Framework
 * Core. Every write method loads or builds its entities and calls SaveChangesAsync straight away,
 * so each write is committed on its own. Reading periods can also write, because rows with missing
 * month or day values are filled in and saved before the list is returned. Creating a period first
 * finds or creates an "Activo" state through the helper at the end, which may commit that state in
 * a separate save.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public class AcademicoService : IAcademicoService
{
    private readonly GarveRiaContext _context;
    private readonly IParametrosService _parametros;

    public AcademicoService(GarveRiaContext context, IParametrosService parametros)
    {
        _context = context;
        _parametros = parametros;
    }

    // ========== ASIGNATURAS ==========
    public async Task<List<AsignaturaDto>> ObtenerCatalogoAsignaturasAsync(int carreraId)
    {
        var carrera = await _context.Carreras
            .Include(c => c.Asignaturas)
            .FirstOrDefaultAsync(c => c.CarreraID == carreraId);

        // When no career matches, carrera is null and isPAI is false, so credits fall back to the
        // stored Creditos value.
        var isPAI = carrera?.ModeloPedagogico == "PAI";

        // Only subjects with catalog state "Activo" are returned, ordered by semester and then
        // code. For PAI careers credits are derived from contact hours in decimal arithmetic: 64
        // hours gives 64 / 32 * 1.25 = 2.5. The "real" average fields repeat the planned values,
        // and the usage counters are always 0.
        return await _context.Asignaturas
            .Include(x => x.AreaFormacion)
            .Where(x => x.CarreraID == carreraId && x.EstadoCatalogo == "Activo")
            .OrderBy(x => x.Semestre).ThenBy(x => x.Codigo)
            .Select(x => new AsignaturaDto
            {
                AsignaturaID = x.AsignaturaID,
                CarreraID = x.CarreraID,
                Codigo = x.Codigo,
                Nombre = x.Nombre,
                Semestre = x.Semestre,
                Creditos = isPAI
                    ? (decimal)x.HorasPresenciales / 32 * 1.25m
                    : x.Creditos,
                HPPlanificadas = (decimal)x.HorasPresenciales,
                HPRealesPromedio = (decimal)x.HorasPresenciales,
                CreditosRealesPromedio = isPAI
                    ? (decimal)x.HorasPresenciales / 32 * 1.25m
                    : x.Creditos,
                VecesPlanificada = 0,
                VecesDictada = 0,
                Oportunidades = 0,
                VecesRetirosBaja = 0
            })
            .ToListAsync();
    }

    // ========== PERIODOS ACADÉMICOS ==========
    public async Task<List<PeriodoAcademico>> ObtenerPeriodosAsync(int carreraId)
    {
        // Ensure existing records have proper month/day values (patch for legacy NULLs)
        var sinMes = await _context.PeriodosAcademicos
            .Where(x => x.CarreraID == carreraId && (x.MesInicio == null || x.DiaInicio == null || x.MesFin == null || x.DiaFin == null))
            .ToListAsync();
        // Any missing start or end value makes the row a full-year period, January 1 to December
        // 31. This means a read call can modify and save data.
        if (sinMes.Count > 0)
        {
            foreach (var p in sinMes)
            {
                p.MesInicio = 1; p.DiaInicio = 1;
                p.MesFin = 12; p.DiaFin = 31;
            }
            // Saved before the main query so the filled-in values are stored in the database, not
            // only on the tracked entities.
            await _context.SaveChangesAsync();
        }

        // Ordered by year and then semester, the same order used in ObtenerEstructuraCarreraAsync.
        return await _context.PeriodosAcademicos
            .Where(x => x.CarreraID == carreraId)
            .OrderBy(x => x.Anio)
            .ThenBy(x => x.Semestre)
            .ToListAsync();
    }

    public async Task<PeriodoAcademico> CrearPeriodoAsync(int carreraId, CrearPeriodoDto request)
    {
        // The state is resolved while the entity is built. If the helper has to create the state,
        // that state is already committed even when saving the period later fails.
        var periodo = new PeriodoAcademico
        {
            CarreraID = carreraId,
            Anio = request.Anio,
            Semestre = request.Semestre,
            Nombre = request.Nombre,
            MesInicio = request.MesInicio,
            DiaInicio = request.DiaInicio,
            MesFin = request.MesFin,
            DiaFin = request.DiaFin,
            EstadoId = await ObtenerOCrearEstadoPorDefecto()
        };

        _context.PeriodosAcademicos.Add(periodo);
        await _context.SaveChangesAsync();
        return periodo;
    }

    public async Task<PeriodoAcademico> ActualizarPeriodoAsync(int periodoId, CrearPeriodoDto request)
    {
        var periodo = await _context.PeriodosAcademicos.FindAsync(periodoId);
        // Unlike ObtenerAreaFormacionPorIdAsync, a missing id throws here instead of returning
        // null.
        if (periodo == null)
            throw new KeyNotFoundException($"Periodo académico con ID {periodoId} no encontrado.");

        // Only the fields from the request are replaced. CarreraID and EstadoId keep their stored
        // values.
        periodo.Anio = request.Anio;
        periodo.Semestre = request.Semestre;
        periodo.Nombre = request.Nombre;
        periodo.MesInicio = request.MesInicio;
        periodo.DiaInicio = request.DiaInicio;
        periodo.MesFin = request.MesFin;
        periodo.DiaFin = request.DiaFin;

        await _context.SaveChangesAsync();
        return periodo;
    }

    // ========== ÁREAS DE FORMACIÓN ==========
    public async Task<List<AreaFormacion>> ObtenerAreasFormacionAsync(int carreraId)
    {
        // Returns a flat list. Callers rebuild the hierarchy through AreaPadreID, and within the
        // same Orden, root areas (null parent) sort before child areas.
        return await _context.AreasFormacion
            .Where(x => x.CarreraID == carreraId)
            .OrderBy(x => x.Orden).ThenBy(x => x.AreaPadreID)
            .ToListAsync();
    }

    public async Task<AreaFormacion?> ObtenerAreaFormacionPorIdAsync(int areaFormacionId)
    {
        var areaFormacion = await _context.AreasFormacion.FindAsync(areaFormacionId);
        if (areaFormacion == null)
        {
            // A missing area returns null to the caller rather than throwing.
            return null;
        }

        // The subjects are loaded with a separate query and assigned to the navigation property.
        // This includes subjects in every catalog state, not only "Activo".
        areaFormacion.Asignaturas = await _context.Asignaturas
            .Where(x => x.AreaFormacionID == areaFormacionId)
            .ToListAsync();

        return areaFormacion;
    }

    public async Task<AreaFormacion> CrearAreaFormacionAsync(
        int carreraId,
        int usuarioId,
        CrearAreaFormacionDto request
    )
    {
        // The area is stored as sent, and its generated AreaFormacionID can be read from the
        // returned entity after SaveChangesAsync.
        var areaFormacion = new AreaFormacion
        {
            CarreraID = carreraId,
            Nombre = request.Nombre,
            AreaPadreID = request.AreaPadreID,
            EsOverhead = request.EsOverhead,
            Orden = request.Orden,
            CreditosMinimos = request.CreditosMinimos,
            CreditosMaximos = request.CreditosMaximos
        };

        _context.AreasFormacion.Add(areaFormacion);
        await _context.SaveChangesAsync();
        return areaFormacion;
    }

    public async Task<AreaFormacion> ActualizarAreaFormacionAsync(
        int areaFormacionId,
        int usuarioId,
        CrearAreaFormacionDto request)
    {
        var area = await _context.AreasFormacion.FindAsync(areaFormacionId);
        if (area == null)
            throw new KeyNotFoundException($"Área de formación con ID {areaFormacionId} no encontrada.");

        // Every editable field is overwritten, so sending a null AreaPadreID turns the area into a
        // root area.
        area.Nombre = request.Nombre;
        area.AreaPadreID = request.AreaPadreID;
        area.EsOverhead = request.EsOverhead;
        area.Orden = request.Orden;
        area.CreditosMinimos = request.CreditosMinimos;
        area.CreditosMaximos = request.CreditosMaximos;

        await _context.SaveChangesAsync();
        return area;
    }

    public async Task<bool> EliminarAreaFormacionAsync(int areaFormacionId)
    {
        var area = await _context.AreasFormacion.FindAsync(areaFormacionId);
        if (area == null)
            throw new KeyNotFoundException($"Área de formación con ID {areaFormacionId} no encontrada.");

        // Deletion is refused while subjects still point at the area. That check runs first, so an
        // area with both subjects and sub-areas reports the subject error.
        var tieneAsignaturas = await _context.Asignaturas.AnyAsync(a => a.AreaFormacionID == areaFormacionId);
        if (tieneAsignaturas)
            throw new InvalidOperationException("No se puede eliminar el área porque tiene asignaturas asociadas.");

        // Sub-areas are found by AreaPadreID, so only direct children block the deletion.
        var tieneSubAreas = await _context.AreasFormacion.AnyAsync(a => a.AreaPadreID == areaFormacionId);
        if (tieneSubAreas)
            throw new InvalidOperationException("No se puede eliminar el área porque tiene sub-áreas asociadas.");

        _context.AreasFormacion.Remove(area);
        await _context.SaveChangesAsync();
        // The method returns true only after the removal is saved. Every failure case throws
        // instead of returning false.
        return true;
    }

    public async Task<bool> ActualizarAsignaturaAreaAsync(int asignaturaId, int? areaFormacionId)
    {
        var asignatura = await _context.Asignaturas.FindAsync(asignaturaId);
        if (asignatura == null)
        {
            // Unlike the area methods, a missing subject is reported as false rather than as an
            // exception.
            return false;
        }

        // Passing null unassigns the subject from any area.
        asignatura.AreaFormacionID = areaFormacionId;
        await _context.SaveChangesAsync();
        return true;
    }

    // ========== ESTRUCTURA CURRICULAR ==========
    public async Task<object?> ObtenerEstructuraCarreraAsync(int carreraId)
    {
        var carrera = await _context.Carreras
            .FirstOrDefaultAsync(c => c.CarreraID == carreraId);

        if (carrera == null)
        {
            // An unknown career returns null, so callers must check for it before reading the
            // anonymous result.
            return null;
        }

        var areas = await _context.AreasFormacion
            .Where(a => a.CarreraID == carreraId)
            .OrderBy(a => a.Orden)
            .ToListAsync();

        // Subjects in every catalog state are included, unlike ObtenerCatalogoAsignaturasAsync,
        // which keeps only "Activo" ones.
        var asignaturas = await _context.Asignaturas
            .Where(a => a.CarreraID == carreraId)
            .OrderBy(a => a.Semestre).ThenBy(a => a.Codigo)
            .ToListAsync();

        var periodos = await _context.PeriodosAcademicos
            .Where(p => p.CarreraID == carreraId)
            .OrderBy(p => p.Anio).ThenBy(p => p.Semestre)
            .ToListAsync();

        // The three lists are already loaded, so these projections run in memory. The Select
        // results are lazy sequences over those lists and are enumerated when the result is
        // serialized or read.
        return new
        {
            ModeloPedagogico = carrera.ModeloPedagogico,
            TotalSemestres = carrera.TotalSemestres,
            Areas = areas.Select(a => new
            {
                a.AreaFormacionID,
                a.Nombre,
                a.Orden,
                a.AreaPadreID,
                a.EsOverhead,
                a.CreditosMinimos,
                a.CreditosMaximos
            }),
            Asignaturas = asignaturas.Select(a => new
            {
                a.AsignaturaID,
                a.Codigo,
                a.Nombre,
                a.Semestre,
                a.Creditos,
                a.HorasPresenciales,
                a.AreaFormacionID,
                a.TipoAsignatura
            }),
            Periodos = periodos.Select(p => new
            {
                p.PeriodoAcademicoID,
                p.Anio,
                p.Semestre
            })
        };
    }

    // ========== HELPERS ==========
    private async Task<int?> ObtenerOCrearEstadoPorDefecto()
    {
        // Uppercasing the name makes the match ignore case, so "Activo" or "ACTIVO" both match the
        // first such row found.
        var estado = await _context.PeriodosAcademicosEstados
            .FirstOrDefaultAsync(x => x.Nombre.ToUpper() == "ACTIVO");

        if (estado != null)
        {
            return estado.PeriodoAcademicoEstadoID;
        }

        // Crear estado por defecto si no existe
        var nuevoEstado = new PeriodoAcademicoEstado
        {
            Nombre = "Activo",
            DescripcionEstado = "Período activo"
        };

        _context.PeriodosAcademicosEstados.Add(nuevoEstado);
        // Saved at once so the database assigns PeriodoAcademicoEstadoID before it is returned to
        // CrearPeriodoAsync.
        await _context.SaveChangesAsync();

        return nuevoEstado.PeriodoAcademicoEstadoID;
    }
}
