/*
 * Turns an enrollment's professional detail into a PDF receipt at the given path.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IInscripcionComprobanteService
{
    void GenerarPdf(InscripcionDetalleProfesionalDto inscripcion, string rutaArchivo);
}
