/*
 * Lists up to 500 enrollments, newest first, filtered by search text, state and academic period,
 * each paired with one linked invoice. It runs two read-only queries: one for the enrollment rows,
 * then one for the invoices of exactly those ids. The two result sets are joined in memory into
 * the returned DTOs.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.Services.Infrastructure;

namespace GarveRia.Services.Implementations;

public sealed partial class InscripcionService : IInscripcionService
{
    public async Task<List<InscripcionListaDto>> ObtenerInscripcionesAsync(
        string filtro,
        string estado,
        int? periodoAcademicoId = null)
    {
        var query = _context.Inscripciones
            .AsNoTracking();

        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The trimmed filter goes through SqliteText.Upper once, so each column below is
            // compared in upper case against the same value.
            var search = SqliteText.Upper(filtro.Trim());

            // Because && binds tighter than ||, a row matches when the student's enrollment
            // number, first names or last names contain the text, or when the period name does.
            query = query.Where(x =>
                x.Estudiante != null &&
                (
                    x.Estudiante.Matricula.ToUpper().Contains(search) ||
                    x.Estudiante.Nombres.ToUpper().Contains(search) ||
                    x.Estudiante.Apellidos.ToUpper().Contains(search)
                )
                ||
                x.PeriodoAcademico != null &&
                x.PeriodoAcademico.Nombre.ToUpper().Contains(search));
        }

        if (!string.IsNullOrWhiteSpace(estado) &&
            !estado.Equals("Todos", StringComparison.OrdinalIgnoreCase))
        {
            var selectedState = estado.Trim();
            query = query.Where(x => x.Estado == selectedState);
        }

        // A null, zero or negative period id leaves the period unfiltered.
        if (periodoAcademicoId.HasValue && periodoAcademicoId.Value > 0)
        {
            query = query.Where(x => x.PeriodoAcademicoId == periodoAcademicoId.Value);
        }

        // Ordering comes before Take, so the cap keeps the 500 most recent dates. Missing student,
        // career or period data becomes placeholder text instead of null.
        var inscripciones = await query
            .OrderByDescending(x => x.Fecha)
            .Take(500)
            .Select(x => new
            {
                x.InscripcionId,
                x.Fecha,
                Matricula = x.Estudiante != null ? x.Estudiante.Matricula : string.Empty,
                Estudiante = x.Estudiante != null
                    ? x.Estudiante.Nombres + " " + x.Estudiante.Apellidos
                    : "Estudiante no disponible",
                Carrera = x.Estudiante != null && x.Estudiante.Carrera != null
                    ? x.Estudiante.Carrera.Nombre
                    : "Sin carrera",
                Periodo = x.PeriodoAcademico != null
                    ? x.PeriodoAcademico.Nombre
                    : "Sin período",
                TotalMaterias = x.Detalles.Count,
                x.TotalCreditos,
                x.Estado
            })
            .ToListAsync();

        var enrollmentIds = inscripciones
            .Select(x => x.InscripcionId)
            .ToList();

        // With no enrollments, the invoice query is skipped and an empty list is used.
        var documents = enrollmentIds.Count == 0
            ? new List<InvoiceRow>()
            : await _context.Facturas
                .AsNoTracking()
                .Where(x => x.InscripcionId.HasValue && enrollmentIds.Contains(x.InscripcionId.Value))
                .Select(x => new InvoiceRow
                {
                    InscripcionId = x.InscripcionId!.Value,
                    NumeroFactura = x.NumeroFactura,
                    Total = x.Total,
                    Balance = x.BalancePendiente
                })
                .ToListAsync();

        // When several invoices share one enrollment, only the one with the greatest NumeroFactura
        // is kept.
        var invoiceByEnrollment = documents
            .GroupBy(x => x.InscripcionId)
            .ToDictionary(
                x => x.Key,
                x => x.OrderByDescending(y => y.NumeroFactura).First());

        return inscripciones
            .Select(x =>
            {
                // When no invoice exists, invoice stays null, so PoseeDocumento is false,
                // NumeroFactura is null, and both amounts are 0.
                invoiceByEnrollment.TryGetValue(x.InscripcionId, out var invoice);

                return new InscripcionListaDto
                {
                    InscripcionId = x.InscripcionId,
                    Fecha = x.Fecha,
                    Matricula = x.Matricula,
                    Estudiante = x.Estudiante,
                    Carrera = x.Carrera,
                    Periodo = x.Periodo,
                    TotalMaterias = x.TotalMaterias,
                    TotalCreditos = x.TotalCreditos,
                    Estado = x.Estado,
                    PoseeDocumento = invoice is not null,
                    NumeroFactura = invoice?.NumeroFactura,
                    TotalFacturado = invoice?.Total ?? 0,
                    BalancePendiente = invoice?.Balance ?? 0
                };
            })
            .ToList();
    }
}
