/*
 * Builds the student and academic-period lists with read-only queries. Students are filtered by
 * free text, state and career, ordered, and capped at 500. Two follow-up queries keyed by that
 * page's student ids then fetch enrollment counts and pending balances, which are merged in
 * memory. Periods are capped at 200, and each gets an inscription count grouped in the database.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.Services.Infrastructure;

namespace GarveRia.Services.Implementations;

public partial class AcademicoService : IAcademicoService
{
    public async Task<List<EstudianteListaDto>> GetEstudiantesAsync(string? filtro, string? estado, int? carreraId = null)
    {
        var query = _context.Estudiantes.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The term goes through SqliteText.Upper and each column through ToUpper, so the match
            // depends on both producing the same casing.
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x =>
                x.Matricula.ToUpper().Contains(search)
                || x.Nombres.ToUpper().Contains(search)
                || x.Apellidos.ToUpper().Contains(search)
                || x.Documento.ToUpper().Contains(search)
                || x.Email.ToUpper().Contains(search));
        }

        if (!string.IsNullOrWhiteSpace(estado) && !estado.Equals("Todos", StringComparison.OrdinalIgnoreCase))
        {
            var normalizedState = estado.Trim();
            query = query.Where(x => x.EstadoAcademico == normalizedState);
        }

        // A zero or negative career id is treated as no filter.
        if (carreraId.HasValue && carreraId.Value > 0)
            query = query.Where(x => x.CarreraId == carreraId.Value);

        // Take runs after the ordering, so the 500 kept are the first by surname and then given
        // name; a student without a career shows "Sin carrera".
        var baseItems = await query
            .OrderBy(x => x.Apellidos)
            .ThenBy(x => x.Nombres)
            .Take(500)
            .Select(x => new
            {
                x.EstudianteId,
                x.Matricula,
                NombreCompleto = x.Nombres + " " + x.Apellidos,
                x.Documento,
                Carrera = x.Carrera != null ? x.Carrera.Nombre : "Sin carrera",
                x.EstadoAcademico,
                x.FechaIngreso,
                x.IndiceAcademico
            })
            .ToListAsync();

        // Returning early skips both follow-up queries when nothing matched.
        if (baseItems.Count == 0)
            return new List<EstudianteListaDto>();

        var studentIds = baseItems.Select(x => x.EstudianteId).ToList();

        var enrollments = await _context.Inscripciones
            .AsNoTracking()
            .Where(x => studentIds.Contains(x.EstudianteId) && x.Estado != "Anulada")
            .Select(x => x.EstudianteId)
            .ToListAsync();

        // Annulled inscriptions were excluded above; ids [3,3,7] become {3:2, 7:1}.
        var enrollmentCounts = enrollments
            .GroupBy(x => x)
            .ToDictionary(x => x.Key, x => x.Count());

        // Pending balances are summed per student over non-annulled invoices, and a student with
        // no invoices later gets 0.
        var balances = (await _context.Facturas
                .AsNoTracking()
                .Where(x => studentIds.Contains(x.EstudianteId) && x.Estado != "Anulada")
                .Select(x => new { x.EstudianteId, x.BalancePendiente })
                .ToListAsync())
            .GroupBy(x => x.EstudianteId)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.BalancePendiente));

        return baseItems.Select(x => new EstudianteListaDto(
            x.EstudianteId,
            x.Matricula,
            x.NombreCompleto,
            x.Documento,
            x.Carrera,
            x.EstadoAcademico,
            x.FechaIngreso,
            x.IndiceAcademico,
            enrollmentCounts.TryGetValue(x.EstudianteId, out var n) ? n : 0,
            balances.TryGetValue(x.EstudianteId, out var balance) ? balance : 0
        )).ToList();
    }

    public async Task<List<PeriodoListaDto>> GetPeriodosAsync(string? filtro)
    {
        var query = _context.PeriodosAcademicos.AsNoTracking();
        // Unlike the student search, the filter here is neither trimmed nor upper-cased.
        if (!string.IsNullOrWhiteSpace(filtro))
            query = query.Where(x => x.Nombre.Contains(filtro));

        var items = await query.OrderByDescending(x => x.FechaInicio).Take(200).ToListAsync();
        var ids = items.Select(x => x.PeriodoAcademicoId).ToList();
        // Every inscription for a period is counted, whatever its Estado.
        var counts = await _context.Inscripciones.AsNoTracking()
            .Where(x => ids.Contains(x.PeriodoAcademicoId))
            .GroupBy(x => x.PeriodoAcademicoId)
            .Select(x => new { x.Key, Count = x.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Count);

        // A period with no inscriptions gets a count of 0.
        return items.Select(x => new PeriodoListaDto { PeriodoAcademicoId = x.PeriodoAcademicoId, Nombre = x.Nombre, FechaInicio = x.FechaInicio, FechaFin = x.FechaFin, Activo = x.Activo, Inscripciones = counts.TryGetValue(x.PeriodoAcademicoId, out var n) ? n : 0 }).ToList();
    }
}
