/*
 * Renders a credit's detail into either a contract PDF or an amortization table PDF at the given
 * path.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface ICreditoDocumentoService
{
    void GenerarContratoPdf(CreditoDetalleDto credito, string rutaArchivo);

    void GenerarTablaAmortizacionPdf(CreditoDetalleDto credito, string rutaArchivo);
}
