/*
 * Reads and validates a pensum PDF into the same item list type that the spreadsheet importer
 * returns.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IPensumPdfImportService
{
    Task<IReadOnlyList<PensumImportItemDto>> LeerYValidarAsync(string pdfPath);
}
