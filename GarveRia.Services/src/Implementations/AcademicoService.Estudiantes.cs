/*
 * Reads student data for the academic service: one student's detail record with enrollment and
 * invoice totals, and a school-wide summary of student counts and outstanding balance. Both
 * methods query the shared _context with AsNoTracking, so the results are read-only snapshots. The
 * detail method loads the student first and returns before its other queries if there is no match.
 * Enrollments and invoices in state "Anulada" are left out of every figure built from them.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public partial class AcademicoService : IAcademicoService
{
    /// <summary>
    /// Returns null when no student has this id; otherwise merges three queries, run one after
    /// another, into a single DTO.
    /// </summary>
    public async Task<EstudianteDetalleDto?> ObtenerEstudiantePorIdAsync(int estudianteId)
    {
        // Projecting to an anonymous type fetches only the listed columns; a student with no
        // related Carrera gets the text "Sin carrera".
        var estudiante = await _context.Estudiantes
            .AsNoTracking()
            .Where(x => x.EstudianteId == estudianteId)
            .Select(x => new
            {
                x.EstudianteId,
                x.Matricula,
                x.Nombres,
                x.Apellidos,
                x.Documento,
                x.Telefono,
                x.Email,
                x.CarreraId,
                Carrera = x.Carrera == null ? "Sin carrera" : x.Carrera.Nombre,
                x.EstadoAcademico,
                x.FechaIngreso,
                x.IndiceAcademico,
                x.FotoRuta,
                x.FechaCreacion,
                x.FechaActualizacion
            })
            .FirstOrDefaultAsync();

        if (estudiante == null)
            return null;

        // Counts the student's enrollments whose state is not "Anulada".
        var totalInscripciones = await _context.Inscripciones
            .AsNoTracking()
            .CountAsync(x => x.EstudianteId == estudianteId && x.Estado != "Anulada");

        // Loads only Total and BalancePendiente, and the sums below are computed in memory; with
        // no invoices, the count and both sums are 0.
        var facturas = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.EstudianteId == estudianteId && x.Estado != "Anulada")
            .Select(x => new
            {
                x.Total,
                x.BalancePendiente
            })
            .ToListAsync();

        // For example, invoices of 100 and 50 with balances 0 and 20 give TotalFacturas 2,
        // TotalFacturado 150 and BalancePendiente 20.
        return new EstudianteDetalleDto
        {
            EstudianteId = estudiante.EstudianteId,
            Matricula = estudiante.Matricula,
            Nombres = estudiante.Nombres,
            Apellidos = estudiante.Apellidos,
            Documento = estudiante.Documento,
            Telefono = estudiante.Telefono,
            Email = estudiante.Email,
            CarreraId = estudiante.CarreraId,
            Carrera = estudiante.Carrera,
            EstadoAcademico = estudiante.EstadoAcademico,
            FechaIngreso = estudiante.FechaIngreso,
            IndiceAcademico = estudiante.IndiceAcademico,
            FotoRuta = estudiante.FotoRuta,
            FechaCreacion = estudiante.FechaCreacion,
            FechaActualizacion = estudiante.FechaActualizacion,
            TotalInscripciones = totalInscripciones,
            TotalFacturas = facturas.Count,
            TotalFacturado = facturas.Sum(x => x.Total),
            BalancePendiente = facturas.Sum(x => x.BalancePendiente)
        };
    }

    // ========== ESTUDIANTES ==========
    public async Task<EstudianteResumenDto> ObtenerResumenEstudiantesAsync()
    {
        // Midnight on day 1 of the current month, by the server's local clock, used as the cutoff
        // for NuevosEsteMes.
        var inicioMes = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        // Only positive balances on invoices that are not annulled; the in-memory Sum gives 0 when
        // the list is empty.
        var balance = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.Estado != "Anulada" && x.BalancePendiente > 0)
            .Select(x => x.BalancePendiente)
            .ToListAsync();

        // Each count is a separate query, awaited in turn on the same context; students whose
        // EstadoAcademico is neither "Activo" nor "Inactivo" count toward Total only.
        return new EstudianteResumenDto
        {
            Total = await _context.Estudiantes.AsNoTracking().CountAsync(),
            Activos = await _context.Estudiantes.AsNoTracking().CountAsync(x => x.EstadoAcademico == "Activo"),
            Inactivos = await _context.Estudiantes.AsNoTracking().CountAsync(x => x.EstadoAcademico == "Inactivo"),
            NuevosEsteMes = await _context.Estudiantes
                .AsNoTracking()
                .CountAsync(x => x.FechaCreacion >= inicioMes),
            BalancePendiente = balance.Sum()
        };
    }
}
