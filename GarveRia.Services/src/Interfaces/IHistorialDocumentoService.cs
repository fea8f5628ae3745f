/*
 * Renders a student's record detail to a PDF at a path, either as the full academic record or as
 * one period's report, which takes the period id apart from the detail.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces
{
    public interface IHistorialDocumentoService
    {
        void GenerarRecordAcademicoPdf(
            HistorialEstudianteDetalleDto detalle,
            string rutaArchivo);

        void GenerarReportePeriodoPdf(
            HistorialEstudianteDetalleDto detalle,
            int periodoAcademicoId,
            string rutaArchivo);
    }
}
