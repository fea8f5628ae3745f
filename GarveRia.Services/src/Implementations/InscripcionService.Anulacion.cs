/*
 * Cancels an enrollment inside a serializable transaction. It first checks that the enrollment
 * still exists and is not already cancelled, then refuses if the invoice has non-voided payments
 * or the subject history holds final outcomes. Otherwise it marks the enrollment, invoice and
 * history rows as cancelled, adds a log entry, and persists everything with one save before
 * commit.
 */
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Entities;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed partial class InscripcionService : IInscripcionService
{
    public async Task AnularInscripcionAsync(
        int inscripcionId,
        string? motivo = null)
    {
        // Serializable isolation keeps the checks below consistent with the writes; any throw
        // before CommitAsync leaves the transaction uncommitted, so disposal rolls it back.
        await using var tx = await _context.Database
            .BeginTransactionAsync(IsolationLevel.Serializable);

        var enrollment = await _context.Inscripciones
            .Include(x => x.Detalles)
            .FirstOrDefaultAsync(x => x.InscripcionId == inscripcionId)
            ?? throw new InvalidOperationException(
                "La inscripción seleccionada ya no existe.");

        // Ya anulada: operación idempotente.
        if (enrollment.Estado.Equals(
                "Anulada",
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var factura = await _context.Facturas
            .Include(x => x.Pagos)
                .ThenInclude(x => x.Anulacion)
            .FirstOrDefaultAsync(x => x.InscripcionId == inscripcionId);

        // A payment counts as applied when it has no Anulacion record; one such payment blocks the
        // whole cancellation.
        if (factura is not null &&
            factura.Pagos.Any(x => x.Anulacion is null))
        {
            throw new InvalidOperationException(
                "La inscripción tiene pagos aplicados. Debe procesarse " +
                "una devolución o ajuste financiero antes de anularla.");
        }

        // For example, null or "   " gets the default text, while " Duplicate " becomes
        // "Duplicate".
        string motivoFinal =
            string.IsNullOrWhiteSpace(motivo)
                ? "Anulación solicitada desde el módulo de inscripciones."
                : motivo.Trim();

        // Nothing is persisted until SaveChangesAsync, so the history check below can still abort
        // after this change.
        enrollment.Estado = "Anulada";

        if (factura is not null)
        {
            factura.Estado = "Anulada";
            factura.BalancePendiente = 0m;
        }

        var subjectIds = enrollment.Detalles
            .Select(x => x.MateriaId)
            .Distinct()
            .ToList();

        // Rows already cancelled are excluded, so they are neither checked nor rewritten.
        var historiales = await _context.HistorialMaterias
            .Where(x =>
                x.EstudianteId == enrollment.EstudianteId &&
                x.PeriodoAcademicoId == enrollment.PeriodoAcademicoId &&
                subjectIds.Contains(x.MateriaId) &&
                x.Estado != "Anulada")
            .ToListAsync();

        // Only rows in other states reach the loop; a single final outcome aborts.
        if (historiales.Any(x =>
                x.Estado is "Aprobada"
                            or "Reprobada"
                            or "Retirada"
                            or "Incompleta"))
        {
            throw new InvalidOperationException(
                "La inscripción ya contiene decisiones académicas o calificaciones. " +
                "Deben revertirse mediante el módulo Historial académico " +
                "antes de anularla.");
        }

        foreach (var registro in historiales)
        {
            registro.Estado = "Anulada";
            registro.Calificacion = null;
            registro.CalificacionLiteral = string.Empty;
            registro.PuntosCalidad = 0m;
            registro.Observaciones = motivoFinal;
            registro.FechaActualizacion = DateTime.Now;
        }

        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = DateTime.Now,
            Modulo = "Inscripciones",
            Accion = "Anular",
            Detalle =
                $"Inscripción #{enrollment.InscripcionId}. {motivoFinal}"
        });

        // One save writes the enrollment, invoice, history and log together, and the commit makes
        // them durable.
        await _context.SaveChangesAsync();
        await tx.CommitAsync();
    }
}
