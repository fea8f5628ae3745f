/*
 * Declares the academic and administrative data operations: dashboard, students, careers,
 * subjects, pensum and prerequisites, periods, and also invoices, payments, scholarships, users
 * and system configuration. Two styles sit side by side. DTO-based search, summary and save
 * methods (the Profesional and 360 variants) sit next to entity-based get, save and delete methods
 * that take and return data entity types. State changes go through separate CambiarEstado* methods
 * rather than through the save calls. Every member returns a Task.
 */
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IAcademicoService
{
    Task<DashboardResumenDto> ObtenerDashboardAsync();

    Task<List<Estudiante>> ObtenerEstudiantesAsync();

    /// <summary>
    /// All filters are optional and default to null, so callers may pass any subset.
    /// </summary>
    Task<List<EstudianteListaDto>> BuscarEstudiantesAsync(
        string? filtro = null,
        string? estado = null,
        int? carreraId = null);

    Task<EstudianteResumenDto> ObtenerResumenEstudiantesAsync();

    /// <summary>
    /// The result is nullable, so callers must handle an absent student detail.
    /// </summary>
    Task<EstudianteDetalleDto?> ObtenerEstudianteDetalleAsync(int estudianteId);

    Task<Estudiante> GuardarEstudiante360Async(EstudianteGuardarDto estudiante);

    Task CambiarEstadoEstudianteAsync(int estudianteId, string estadoAcademico);

    Task<List<CarreraListaDto>> BuscarCarrerasAsync(string? filtro = null, bool? activa = null);

    Task<CarreraResumenDto> ObtenerResumenCarrerasAsync();

    Task<Carrera> GuardarCarreraProfesionalAsync(CarreraGuardarDto carrera);

    Task CambiarEstadoCarreraAsync(int carreraId, bool activa);

    Task<List<MateriaListaDto>> BuscarMateriasAsync(
        string? filtro = null,
        int? carreraId = null,
        int? semestre = null,
        bool? activa = null);

    Task<MateriaResumenDto> ObtenerResumenMateriasAsync();

    Task<Materia> GuardarMateriaProfesionalAsync(MateriaGuardarDto materia);

    Task CambiarEstadoMateriaAsync(int materiaId, bool activa);

    Task<List<PensumMateriaDto>> ObtenerPensumProfesionalAsync(
        int? carreraId = null,
        int? semestre = null);

    Task<PensumResumenDto> ObtenerResumenPensumAsync(int? carreraId = null);

    /// <summary>
    /// Prerequisites travel as subject ids. A caller reads this id list and edits it, then passes
    /// it back to GuardarPrerrequisitosMateriaAsync.
    /// </summary>
    Task<List<int>> ObtenerPrerrequisitosMateriaAsync(int materiaId);

    Task GuardarPrerrequisitosMateriaAsync(
        int materiaId,
        IReadOnlyCollection<int> prerrequisitoIds);

    Task<List<PeriodoListaDto>> BuscarPeriodosAsync(string? filtro = null);

    Task<PeriodoResumenDto> ObtenerResumenPeriodosAsync();

    Task<PeriodoAcademico> GuardarPeriodoProfesionalAsync(PeriodoGuardarDto periodo);

    /// <summary>
    /// Activation is declared separately from CambiarEstadoPeriodoAsync, which takes an explicit
    /// boolean state.
    /// </summary>
    Task ActivarPeriodoAsync(int periodoAcademicoId);

    Task CambiarEstadoPeriodoAsync(int periodoAcademicoId, bool activo);

    Task<List<Carrera>> ObtenerCarrerasAsync();

    Task<List<Materia>> ObtenerMateriasAsync();

    Task<List<PeriodoAcademico>> ObtenerPeriodosAsync();

    Task<List<Factura>> ObtenerFacturasAsync();

    Task<List<Pago>> ObtenerPagosAsync();

    Task<List<BecaDescuento>> ObtenerBecasAsync();

    Task<List<HistorialMateria>> ObtenerHistorialAsync();

    Task<List<Usuario>> ObtenerUsuariosAsync();

    Task<ConfiguracionSistema> ObtenerConfiguracionAsync();

    Task GuardarConfiguracionAsync(ConfiguracionSistema configuracion);

    Task<Carrera> GuardarCarreraAsync(Carrera carrera);

    Task EliminarCarreraAsync(int carreraId);

    Task<Estudiante> GuardarEstudianteAsync(Estudiante estudiante);

    Task EliminarEstudianteAsync(int estudianteId);

    Task<Materia> GuardarMateriaAsync(Materia materia);

    Task EliminarMateriaAsync(int materiaId);

    /// <summary>
    /// Takes the same PensumImportItemDto list that the spreadsheet and PDF pensum readers return
    /// and yields an int; the career id is optional.
    /// </summary>
    Task<int> ImportarPensumAsync(IReadOnlyList<PensumImportItemDto> materias, int? carreraId = null);

    Task<BecaDescuento> GuardarBecaAsync(BecaDescuento beca);

    Task EliminarBecaAsync(int becaId);

    Task<Pago> GuardarPagoAsync(Pago pago);

    Task EliminarPagoAsync(int pagoId);

    /// <summary>
    /// The password is passed beside the user entity rather than inside it, and it may be omitted.
    /// </summary>
    Task<Usuario> GuardarUsuarioAsync(Usuario usuario, string? password = null);

    Task EliminarUsuarioAsync(int usuarioId);
}
