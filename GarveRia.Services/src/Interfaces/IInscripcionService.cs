/*
 * Declares enrollment operations: find eligible students, prepare an enrollment for one student,
 * create it, then search, show in detail, summarize and void. The interface has two groups of
 * members whose parameter and result types match pair by pair.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IInscripcionService
{
    Task<List<InscripcionEstudianteDto>> BuscarEstudiantesElegiblesAsync(string? filtro = null);

    Task<InscripcionPreparacionDto> PrepararInscripcionAsync(int estudianteId);

    Task<InscripcionResultadoDto> CrearInscripcionAsync(InscripcionCrearDto solicitud);

    Task<List<InscripcionListaDto>> BuscarInscripcionesAsync(
        string? filtro = null,
        string? estado = null,
        int? periodoAcademicoId = null);

    Task<InscripcionDetalleProfesionalDto> ObtenerDetalleAsync(int inscripcionId);

    Task<InscripcionResumenProfesionalDto> ObtenerResumenAsync();

    /// <summary>
    /// Unlike the cancel calls in the other services, the reason here is optional and defaults to
    /// null.
    /// </summary>
    Task AnularInscripcionAsync(int inscripcionId, string? motivo = null);

    // The fullest version of each job, which InscripcionPage calls.
    Task<List<InscripcionEstudianteDto>> BuscarEstudiantesAsync(string? filtro);

    Task<InscripcionPreparacionDto> PrepararAsync(int estudianteId);

    Task<InscripcionResultadoDto> CrearAsync(InscripcionCrearDto solicitud);

    /// <summary>
    /// Unlike BuscarInscripcionesAsync, filtro and estado are non-nullable and have no defaults, so
    /// callers must pass strings for both.
    /// </summary>
    Task<List<InscripcionListaDto>> ObtenerInscripcionesAsync(
        string filtro,
        string estado,
        int? periodoAcademicoId = null);

    Task<InscripcionResumenProfesionalDto> ObtenerResumenProfesionalAsync();
}
