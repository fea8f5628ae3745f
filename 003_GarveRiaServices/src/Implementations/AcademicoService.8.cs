using System.Linq.Expressions;
using System.Text.Json;
using ClosedXML.Excel;
using QuestPDF.Fluent;
using Microsoft.EntityFrameworkCore;
using GarveRia.Services.Interfaces;
using GarveRia.Services.DTOs;
using GarveRia.Data;
using GarveRia.Data.Entities;
using GarveRia.Services.Documents;
using GarveRia.Services.Publicaciones;

namespace GarveRia.Services.Implementations;

public partial class AcademicoService : IAcademicoService
{

    public async Task<DashboardResumenDto> ObtenerDashboardAsync()
    {
        // Today's payments use the half-open range [today, tomorrow) on local server time. A
        // payment stamped exactly at midnight counts for the new day only.
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);

        var estudiantesActivos = await _context.Estudiantes
            .AsNoTracking()
            .CountAsync(x => x.EstadoAcademico == "Activo");

        var creditosInscritos = await _context.Inscripciones
            .AsNoTracking()
            .Where(x => x.Estado != "Anulada")
            .SumAsync(x => x.TotalCreditos) ?? 0;

        // Payment and invoice amounts are pulled into memory and summed in C# rather than with
        // SumAsync, so the totals are computed client-side. An empty list sums to zero.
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

        // Distinct on EstudianteId counts a student once, however many unpaid invoices they hold.
        // Only a positive balance counts as debt, so zero or negative balances are excluded.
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

        // Subjects are grouped by name, not id, so two subjects sharing a name are counted
        // together. On a tie, which name comes first is left to the database.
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

    public async Task<EstudianteDetalleDto> ObtenerEstudianteDetalleAsync(int estudianteId)
    {
        // The career name falls back to "Sin carrera" when there is no career. DuracionSemestres
        // is read through the same navigation with no such guard.
        var estudiante = await _context.Estudiantes
            .AsNoTracking()
            .Where(x => x.Id == estudianteId)
            .Select(x => new
            {
                x.Id,
                x.MatriculaId,
                x.Nombre,
                x.Apellido,
                x.Email,
                x.Telefono,
                x.EstadoAcademico,
                x.Estado,
                CarreraNombre = x.Carrera != null ? x.Carrera.Nombre : "Sin carrera",
                x.Carrera!.DuracionSemestres,
                x.TipoModalidad,
                x.FechaIngreso,
                x.MontoMensualidad,
                SucursalNombre = x.Sucursal != null ? x.Sucursal.Nombre : "Sin sucursal",
                x.UltimoAcceso,
                x.BloqueoExpiracion
            })
            .FirstOrDefaultAsync();

        // An unknown id throws KeyNotFoundException instead of returning an empty profile.
        if (estudiante is null)
        {
            throw new KeyNotFoundException("No se encontrï¿½ el estudiante solicitado.");
        }

        // Cancelled ("Anulada") invoices are left out of the count, the billed total and the
        // outstanding balance alike.
        var facturas = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.EstudianteId == estudianteId && x.Estado != "Anulada")
            .Select(x => new
            {
                x.TotalMontos,
                x.BalancePendiente
            })
            .ToListAsync();

        // This counts enrolled subject rows, not enrolments, even though the result is stored as
        // InscripcionesRegistradas.
        int letsGo = await _context.InscripcionDetalles
            .AsNoTracking()
            .CountAsync(x => x.Inscripcion != null && x.Inscripcion.Estado != "Anulada" && x.Inscripcion.EstudianteId == estudianteId);

        // This applies the same grouping as the dashboard, limited to this student. It yields "Sin
        // datos" when they have no active subjects.
        string maxsSomething = await _context.InscripcionDetalles
                    .AsNoTracking()
                    .Where(x => x.Materia != null && x.Inscripcion != null && x.Inscripcion.Estado != "Anulada" && x.Inscripcion.EstudianteId == estudianteId)
                    .GroupBy(x => x.Materia!.Nombre)
                    .OrderByDescending(x => x.Count())
                    .Select(x => x.Key)
                    .FirstOrDefaultAsync() ?? "Sin datos";

        return new EstudianteDetalleDto
        {
            Id = estudiante.Id,
            MatriculaId = estudiante.MatriculaId,
            Nombre = estudiante.Nombre,
            Apellido = estudiante.Apellido,
            Email = estudiante.Email,
            Telefono = estudiante.Telefono,
            EstadoAcademico = estudiante.EstadoAcademico,
            Estado = estudiante.Estado,
            CarreraNombre = estudiante.CarreraNombre,
            DuracionSemestres = estudiante.DuracionSemestres,
            TipoModalidad = estudiante.TipoModalidad,
            FechaIngreso = estudiante.FechaIngreso,
            MontoMensualidad = estudiante.MontoMensualidad,
            SucursalNombre = estudiante.SucursalNombre,
            UltimoAcceso = estudiante.UltimoAcceso,
            BloqueoExpiracion = estudiante.BloqueoExpiracion,
            FacturasRegistradas = facturas.Count,
            TotalMontosFacturados = facturas.Sum(x => x.TotalMontos),
            BalancePendiente = facturas.Sum(x => x.BalancePendiente),
            InscripcionesRegistradas = letsGo,
            MateriasMasInscritas = maxsSomething
        };
    }
}
