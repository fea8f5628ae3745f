/*
 * Picks the student id used as the personal profile. If the stored configuration names a student
 * who still exists, that id is returned with no write. Otherwise the most active student is chosen
 * and, by default, saved into the configuration.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;

namespace GarveRia.Data.Runtime;

public static class PersonalProfileResolver
{
    public static async Task<int?> ResolveIdAsync(AppDbContext context, bool persistSelection = true, CancellationToken cancellationToken = default)
    {
        // Treats the row with the lowest id as the single configuration, so any extra rows are
        // ignored.
        var configuracion = await context.ConfiguracionesSistema.OrderBy(x => x.ConfiguracionSistemaId).FirstOrDefaultAsync(cancellationToken);
        var configuredId = configuracion?.PerfilPersonalEstudianteId;
        // A stored id whose student no longer exists falls through to the ranking below.
        if (configuredId.HasValue && await context.Estudiantes.AnyAsync(x => x.EstudianteId == configuredId.Value, cancellationToken))
        {
            return configuredId.Value;
        }

        // Activity is the count of subject history, enrollments and invoices. Ties go to the
        // lowest id: students 4 and 9 with 5 records each give 4. The cast to int? makes an empty
        // student table return null, not 0.
        var bestCandidate = await context.Estudiantes.AsNoTracking()
            .Select(x => new
            {
                x.EstudianteId,
                Activity = x.HistorialMaterias.Count + x.Inscripciones.Count + x.Facturas.Count
            })
            .OrderByDescending(x => x.Activity)
            .ThenBy(x => x.EstudianteId)
            .Select(x => (int?)x.EstudianteId)
            .FirstOrDefaultAsync(cancellationToken);

        // Nothing is written when there are no students or when the caller passes persistSelection
        // as false.
        if (persistSelection && bestCandidate.HasValue)
        {
            // Adds a new configuration row with its defaults when none exists, so the save inserts
            // it.
            configuracion ??= context.ConfiguracionesSistema.Add(new ConfiguracionSistema()).Entity;
            configuracion.PerfilPersonalEstudianteId = bestCandidate.Value;
            configuracion.FechaActualizacion = DateTime.Now;
            await context.SaveChangesAsync(cancellationToken);
        }

        return bestCandidate;
    }
}
