/*
 * Lists academic periods with their count of non-annulled enrollments, looks up one period by id,
 * and builds the next unused student enrollment code for the current year. The list is loaded in
 * two queries: the periods first, then enrollment totals grouped by period id, which are matched
 * to the periods in memory.
 */
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using GarveRia.Data;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.Services.Infrastructure;

namespace GarveRia.Services.Implementations;

public partial class AcademicoService : IAcademicoService
{
    public async Task<List<PeriodoListaDto>> ObtenerPeriodosAsync(string? filtro = null)
    {
        IQueryable<PeriodoAcademico> query = _context.PeriodosAcademicos.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // Both the search text and the period name are upper-cased, so the name match ignores
            // case.
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x => x.Nombre.ToUpper().Contains(search));
        }

        // Active periods come first, then the newest start dates, and at most 250 rows are
        // returned.
        var periodos = await query
            .OrderByDescending(x => x.Activo)
            .ThenByDescending(x => x.FechaInicio)
            .Take(250)
            .ToListAsync();

        var ids = periodos.Select(x => x.PeriodoAcademicoId).ToList();
        // An empty id list skips the grouped query. Periods with no enrollments get 0 from
        // GetValueOrDefault.
        var enrollments = ids.Count == 0
            ? new Dictionary<int, int>()
            : await _context.Inscripciones.AsNoTracking()
                .Where(x => ids.Contains(x.PeriodoAcademicoId) && x.Estado != "Anulada")
                .GroupBy(x => x.PeriodoAcademicoId)
                .Select(x => new { PeriodoAcademicoId = x.Key, Total = x.Count() })
                .ToDictionaryAsync(x => x.PeriodoAcademicoId, x => x.Total);

        return periodos.Select(x => new PeriodoListaDto
        {
            PeriodoAcademicoId = x.PeriodoAcademicoId,
            Nombre = x.Nombre,
            FechaInicio = x.FechaInicio,
            FechaFin = x.FechaFin,
            Activo = x.Activo,
            Inscripciones = enrollments.GetValueOrDefault(x.PeriodoAcademicoId)
        }).ToList();
    }

    private async Task<string> GenerarMatriculaAsync()
    {
        var prefix = $"UC-{DateTime.Today:yyyy}-";
        // With 41 codes already using this year's prefix, the first candidate is the prefix plus
        // 00042.
        var count = await _context.Estudiantes.AsNoTracking().CountAsync(x => x.Matricula.StartsWith(prefix));
        var candidate = $"{prefix}{count + 1:00000}";
        var sequence = count + 1;
        // If the candidate already exists, the sequence keeps rising until a free code is found.
        while (await _context.Estudiantes.AsNoTracking().AnyAsync(x => x.Matricula == candidate))
            candidate = $"{prefix}{++sequence:00000}";
        return candidate;
    }

    public async Task<PeriodoAcademico?> ObtenerPeriodoPorIdAsync(int periodoId)
    {
        // Returns null when no period has this id.
        return await _context.PeriodosAcademicos.FindAsync(periodoId);
    }
}
