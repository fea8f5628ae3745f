/*
 * Lists up to 250 active students whose career is active, optionally filtered by text, and flags
 * which ones already hold an enrollment in the current academic period. The student rows and the
 * enrolled-student ids come from two separate queries. They are joined in memory by student id.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.Services.Infrastructure;

namespace GarveRia.Services.Implementations;

public sealed partial class InscripcionService : IInscripcionService
{
    public async Task<List<InscripcionEstudianteDto>> BuscarEstudiantesAsync(string? filtro)
    {
        // Picks the active period with the latest FechaInicio. If no period is active this yields
        // 0, which the enrolled-id step treats as no current period.
        var activePeriodId = await _context.PeriodosAcademicos
            .AsNoTracking()
            .Where(x => x.Activo)
            .OrderByDescending(x => x.FechaInicio)
            .Select(x => x.PeriodoAcademicoId)
            .FirstOrDefaultAsync();

        var query = _context.Estudiantes
            .AsNoTracking()
            .Where(x => x.EstadoAcademico == "Activo" && x.Carrera != null && x.Carrera.Activa);

        // A null, empty or whitespace filter skips matching and returns every eligible student, up
        // to the cap.
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            var search = SqliteText.Upper(filtro.Trim());
            // The trimmed filter goes through SqliteText.Upper and each column through ToUpper. A
            // row matches when any of the four fields contains the text.
            query = query.Where(x =>
                x.Matricula.ToUpper().Contains(search) ||
                x.Nombres.ToUpper().Contains(search) ||
                x.Apellidos.ToUpper().Contains(search) ||
                x.Documento.ToUpper().Contains(search));
        }

        // Ordering comes before Take, so the cap keeps the first 250 by surname and then by names.
        var rows = await query
            .OrderBy(x => x.Apellidos)
            .ThenBy(x => x.Nombres)
            .Take(250)
            .Select(x => new
            {
                x.EstudianteId,
                x.Matricula,
                NombreCompleto = x.Nombres + " " + x.Apellidos,
                x.CarreraId,
                Carrera = x.Carrera != null ? x.Carrera.Nombre : "Sin carrera",
                x.EstadoAcademico,
                x.IndiceAcademico
            })
            .ToListAsync();

        // Collects students with any non-"Anulada" enrollment in the period, regardless of the
        // filter. The set makes each lookup in the mapping constant time.
        var enrolledStudentIds = activePeriodId == 0
            ? new HashSet<int>()
            : (await _context.Inscripciones
                .AsNoTracking()
                .Where(x => x.PeriodoAcademicoId == activePeriodId && x.Estado != "Anulada")
                .Select(x => x.EstudianteId)
                .Distinct()
                .ToListAsync())
                .ToHashSet();

        // The flag is true only when the student's id is in that set.
        return rows.Select(x => new InscripcionEstudianteDto
        {
            EstudianteId = x.EstudianteId,
            Matricula = x.Matricula,
            NombreCompleto = x.NombreCompleto,
            CarreraId = x.CarreraId,
            Carrera = x.Carrera,
            EstadoAcademico = x.EstadoAcademico,
            IndiceAcademico = x.IndiceAcademico,
            TieneInscripcionPeriodoActivo = enrolledStudentIds.Contains(x.EstudianteId)
        }).ToList();
    }
}
