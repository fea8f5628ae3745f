/*
 * Reads and validates a pensum file into the item list that ImportarPensumAsync accepts, and can
 * write an Excel template to a path.
 */
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IPensumImportService
{
    Task<IReadOnlyList<PensumImportItemDto>> LeerYValidarAsync(string filePath);

    Task CrearPlantillaExcelAsync(string filePath);
}
