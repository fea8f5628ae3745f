/*
 * Declares invoicing, payment and cash register operations. Invoices are searched, summarized and
 * shown in detail. Payments are registered, searched by text, date range and state, and voided
 * with a reason. Cash sessions open and close through request DTOs, and their movements are
 * recorded and listed by session id.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IFinanzasService
{
    Task<List<FacturaListaDto>> BuscarFacturasAsync(
        string? filtro = null,
        string? estado = null);

    Task<FacturaResumenDto> ObtenerResumenFacturasAsync();

    /// <summary>
    /// Null when the invoice does not exist.
    /// </summary>
    Task<FacturaDetalleDto?> ObtenerFacturaDetalleAsync(int facturaId);

    /// <summary>
    /// Every filter defaults to null; the date bounds are independent, so either end of the range
    /// can be left open.
    /// </summary>
    Task<List<PagoListaDto>> BuscarPagosAsync(
        string? filtro = null,
        DateTime? fechaDesde = null,
        DateTime? fechaHasta = null,
        string? estado = null);

    Task<PagoResumenDto> ObtenerResumenPagosAsync();

    Task<PagoResultadoDto> RegistrarPagoAsync(PagoRegistrarDto solicitud);

    Task AnularPagoAsync(int pagoId, string motivo);

    /// <summary>
    /// Nullable: there may be no open cash session at the time of the call.
    /// </summary>
    Task<CajaSesionDto?> ObtenerCajaAbiertaAsync();

    Task<List<CajaSesionDto>> ObtenerHistorialCajasAsync(
        DateTime? fechaDesde = null,
        DateTime? fechaHasta = null);

    Task<CajaSesionDto> AbrirCajaAsync(CajaAperturaDto solicitud);

    Task<CajaSesionDto> CerrarCajaAsync(CajaCierreDto solicitud);

    Task<MovimientoCajaDto> RegistrarMovimientoCajaAsync(MovimientoCajaCrearDto solicitud);

    /// <summary>
    /// Keyed by session id; these movements, together with a CajaSesionDto, are what the cash-close
    /// PDF generator takes.
    /// </summary>
    Task<List<MovimientoCajaDto>> ObtenerMovimientosCajaAsync(int cajaSesionId);
}
