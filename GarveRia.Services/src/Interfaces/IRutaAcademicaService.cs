/*
 * Declares the route query, with limiteCreditos defaulting to 15 and limiteMaterias to 5 when
 * callers omit them.
 */
using System.Threading.Tasks;
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IRutaAcademicaService
{
    Task<RutaAcademicaResumenDto> ObtenerRutaAsync(int limiteCreditos = 15, int limiteMaterias = 5);
}
