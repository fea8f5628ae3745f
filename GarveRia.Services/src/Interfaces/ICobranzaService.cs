/*
 * Declares collection operations: a portfolio summary and a search by text and risk level, a
 * per-student account statement, alerts, recording collection actions, and creating or cancelling
 * payment agreements. The statement and agreement DTOs returned here are the inputs of the
 * collection document generator.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface ICobranzaService
{
    Task<CarteraResumenDto> ObtenerResumenAsync();

    Task<List<CarteraEstudianteDto>> BuscarCarteraAsync(
        string? filtro = null,
        string? nivelRiesgo = null);

    /// <summary>
    /// Nullable: a student may have no statement to return.
    /// </summary>
    Task<EstadoCuentaDetalleDto?> ObtenerEstadoCuentaAsync(int estudianteId);

    Task<List<AlertaCobranzaDto>> ObtenerAlertasAsync();

    Task<GestionCobranzaDto> RegistrarGestionAsync(GestionCobranzaCrearDto solicitud);

    Task<AcuerdoPagoDto> CrearAcuerdoAsync(AcuerdoPagoCrearDto solicitud);

    Task CancelarAcuerdoAsync(int acuerdoPagoId, string motivo);
}
