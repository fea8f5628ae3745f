/*
 * Writes invoice, receipt and cash-close PDFs to a path. A receipt needs both the payment row and
 * its invoice detail, and a cash close needs the session and its movements.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IFinanzasDocumentoService
{
    void GenerarFacturaPdf(FacturaDetalleDto factura, string rutaArchivo);

    void GenerarReciboPdf(
        PagoListaDto pago,
        FacturaDetalleDto factura,
        string rutaArchivo);

    void GenerarCierreCajaPdf(
        CajaSesionDto caja,
        IReadOnlyCollection<MovimientoCajaDto> movimientos,
        string rutaArchivo);
}
