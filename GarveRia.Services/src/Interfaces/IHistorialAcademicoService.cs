/*
 * Declares academic record operations. It covers student search, and both a general summary and a
 * per-student detail that can be narrowed to a period. It also covers saving grades and changing
 * the state of a single subject record.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IHistorialAcademicoService
{
    Task<List<HistorialEstudianteListaDto>> BuscarEstudiantesAsync(
        string? filtro = null,
        int? carreraId = null,
        string? estado = null);

    Task<HistorialResumenGeneralDto> ObtenerResumenGeneralAsync(
        int? periodoAcademicoId = null);

    Task<HistorialEstudianteDetalleDto?> ObtenerDetalleEstudianteAsync(
        int estudianteId,
        int? periodoAcademicoId = null);

    Task<CalificacionResultadoDto> GuardarCalificacionAsync(CalificacionGuardarDto calificacion);

    /// <summary>
    /// Withdrawn, incomplete and restore-to-in-progress are three separate transitions. Each is
    /// keyed by the subject record id and requires a reason.
    /// </summary>
    Task MarcarRetiradaAsync(int historialMateriaId, string motivo);

    Task MarcarIncompletaAsync(int historialMateriaId, string motivo);

    Task RestaurarEnCursoAsync(int historialMateriaId, string motivo);

    /// <summary>
    /// The student id is optional and defaults to null.
    /// </summary>
    Task RecalcularIndicesAsync(int? estudianteId = null);
}
