/*
 * Declares student credit operations. Invoices available for financing are listed, a request is
 * created, and requests are searched and summarized. A credit is then approved, or rejected or
 * cancelled with a reason, and payments on it are recorded or voided with a reason. The detail
 * from ObtenerDetalleAsync is the input for the credit document generator.
 */
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface ICreditoService
{
    Task<List<CreditoFacturaDisponibleDto>> ObtenerFacturasDisponiblesAsync(string? filtro = null);

    Task<CreditoListaDto> CrearSolicitudAsync(CreditoSolicitudCrearDto solicitud);

    Task<List<CreditoListaDto>> BuscarCreditosAsync(
        string? filtro = null,
        string? estado = null);

    Task<CreditoResumenDto> ObtenerResumenAsync();

    /// <summary>
    /// Nullable: the detail for a credit id may be absent.
    /// </summary>
    Task<CreditoDetalleDto?> ObtenerDetalleAsync(int creditoId);

    Task AprobarAsync(int creditoId);

    Task RechazarAsync(int creditoId, string motivo);

    Task CancelarAsync(int creditoId, string motivo);

    Task<CreditoPagoResultadoDto> RegistrarPagoAsync(CreditoPagoRegistrarDto solicitud);

    /// <summary>
    /// Voids by payment id rather than by credit id, and requires a reason.
    /// </summary>
    Task AnularPagoAsync(int pagoId, string motivo);
}
