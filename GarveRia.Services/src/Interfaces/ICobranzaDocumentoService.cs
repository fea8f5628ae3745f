/*
 * Writes collection documents to a file path: an account statement PDF, a payment agreement PDF
 * and a portfolio spreadsheet, all through synchronous void calls.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface ICobranzaDocumentoService
{
    void GenerarEstadoCuentaPdf(EstadoCuentaDetalleDto estadoCuenta, string rutaArchivo);

    /// <summary>
    /// The agreement PDF needs the account statement as well as the agreement itself.
    /// </summary>
    void GenerarAcuerdoPagoPdf(
        EstadoCuentaDetalleDto estadoCuenta,
        AcuerdoPagoDto acuerdo,
        string rutaArchivo);

    void GenerarCarteraExcel(IReadOnlyCollection<CarteraEstudianteDto> cartera, string rutaArchivo);
}
