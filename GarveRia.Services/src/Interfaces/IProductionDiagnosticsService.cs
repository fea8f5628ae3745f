/*
 * Declares a single async operation that runs diagnostics and returns a
 * ProductionDiagnosticsReportDto.
 */
using System.Threading.Tasks;
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IProductionDiagnosticsService
{
    Task<ProductionDiagnosticsReportDto> RunAsync();
}
