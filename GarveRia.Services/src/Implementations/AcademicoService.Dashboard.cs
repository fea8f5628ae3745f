/*
 * Builds the dashboard summary by running a series of read-only queries against the data context,
 * one after another, and packing their counts and totals into one DTO. Annulled invoices and
 * enrollments, and payments with an annulment record, are left out of every figure.
 */
using System.Linq.Expressions;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using GarveRia.Services.Interfaces;
using GarveRia.Services.DTOs;
using GarveRia.Data;
using GarveRia.Data.Entities;

namespace GarveRia.Services.Implementations;

public partial class AcademicoService : IAcademicoService
{

    public async Task<DashboardResumenDto> ObtenerDashboardAsync()
    {
        // The day window is the half-open range [today, tomorrow) in local time, so every payment
        // made at any time today is counted.
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);

        var estudiantesActivos = await _context.Estudiantes
            .AsNoTracking()
            .CountAsync(x => x.EstadoAcademico == "Activo");

        // The cast to int? makes the sum null when no rows match, and the coalesce turns that into
        // 0.
        var creditosInscritos = await _context.Inscripciones
            .AsNoTracking()
            .Where(x => x.Estado != "Anulada")
            .SumAsync(x => (int?)x.TotalCreditos) ?? 0;

        // The amounts are loaded into a list and added up in memory when the DTO is built; the
        // same happens for the pending balances.
        var totalCobrado = await _context.Pagos
            .AsNoTracking()
            .Where(x => x.Anulacion == null)
            .Select(x => x.Monto)
            .ToListAsync();

        var balancePendiente = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.Estado != "Anulada")
            .Select(x => x.BalancePendiente)
            .ToListAsync();

        // Distinct on the student id makes a student with three unpaid invoices count once.
        var estudiantesConDeuda = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.BalancePendiente > 0 && x.Estado != "Anulada")
            .Select(x => x.EstudianteId)
            .Distinct()
            .CountAsync();

        var pagosDelDia = await _context.Pagos
            .AsNoTracking()
            .Where(x => x.Anulacion == null && x.Fecha >= today && x.Fecha < tomorrow)
            .CountAsync();

        var materiasInscritas = await _context.InscripcionDetalles
            .AsNoTracking()
            .CountAsync(x => x.Inscripcion != null && x.Inscripcion.Estado != "Anulada");

        // Subjects are grouped by name, so two subjects with the same name share one count; with
        // no rows the result is null, which becomes "Sin datos".
        var materiaMasInscrita = await _context.InscripcionDetalles
            .AsNoTracking()
            .Where(x => x.Materia != null && x.Inscripcion != null && x.Inscripcion.Estado != "Anulada")
            .GroupBy(x => x.Materia!.Nombre)
            .OrderByDescending(x => x.Count())
            .Select(x => x.Key)
            .FirstOrDefaultAsync();

        return new DashboardResumenDto
        {
            EstudiantesActivos = estudiantesActivos,
            CreditosInscritos = creditosInscritos,
            TotalCobrado = totalCobrado.Sum(),
            BalancePendiente = balancePendiente.Sum(),
            EstudiantesConDeuda = estudiantesConDeuda,
            PagosDelDia = pagosDelDia,
            MateriasInscritas = materiasInscritas,
            MateriaMasInscrita = materiaMasInscrita ?? "Sin datos"
        };
    }
}
