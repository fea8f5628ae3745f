/*
 * Imports a validated pensum preview into one active career as a single transaction. Rows are
 * first checked and normalized in memory, and any bad name, credit count, semester or repeated
 * code aborts before the database is touched. Subjects are then created or updated by code. Each
 * imported subject's prerequisite links are replaced by the ones in the file. Finally the career's
 * credit total is recalculated and the saved codes are re-read before commit; any failure rolls
 * everything back and clears the change tracker.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using GarveRia.Data;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public partial class AcademicoService : IAcademicoService
{
    public async Task<int> GuardarPensumImportadoAsync(
        IReadOnlyList<PensumImportItemDto> materias,
        int? carreraId = null)
    {
        if (materias is null || materias.Count == 0)
            throw new InvalidOperationException("El archivo no contiene materias para importar.");

        // Rows already flagged invalid by the preview, or missing a code or name, reject the whole
        // import rather than being skipped.
        var invalid = materias.Where(x => !x.EsValido || string.IsNullOrWhiteSpace(x.Codigo) || string.IsNullOrWhiteSpace(x.Materia)).ToList();
        if (invalid.Count > 0)
            throw new InvalidOperationException($"La importación contiene {invalid.Count:N0} fila(s) inválidas. Corrige la vista previa antes de guardar.");

        var normalizedRows = new List<PensumImportItemDto>(materias.Count);
        foreach (var row in materias)
        {
            var codigo = NormalizeAcademicCode(row.Codigo, "Cada materia importada debe tener un código.");
            var nombre = (row.Materia ?? string.Empty).Trim();
            // The name is measured after trimming, so "  AB " becomes "AB" with length 2 and is
            // rejected.
            if (nombre.Length is < 3 or > 160)
                throw new InvalidOperationException($"La materia {codigo} tiene un nombre inválido.");

            if (row.Creditos is < 1 or > 12)
                throw new InvalidOperationException($"La materia {codigo} tiene una cantidad de créditos inválida.");

            if (row.Semestre is < 1 or > 20)
                throw new InvalidOperationException($"La materia {codigo} tiene un semestre inválido.");

            normalizedRows.Add(new PensumImportItemDto
            {
                Codigo = codigo,
                Materia = nombre,
                Creditos = row.Creditos,
                Semestre = row.Semestre,
                Prerrequisito = row.Prerrequisito?.Trim().ToUpperInvariant() ?? string.Empty,
                EsValido = true,
                Observacion = "Correcto"
            });
        }

        // Codes are grouped case-insensitively, so "MAT101" and "mat101" count as a repeat; keys
        // are sorted to give a stable error message.
        var duplicadas = normalizedRows
            .GroupBy(x => x.Codigo, StringComparer.OrdinalIgnoreCase)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .OrderBy(x => x)
            .ToList();

        if (duplicadas.Count > 0)
            throw new InvalidOperationException("El archivo repite estos códigos: " + string.Join(", ", duplicadas));

        // With no explicit career, the first active career by name is used; if none exists the id
        // becomes 0 and the next query finds nothing.
        var destinoCarreraId = carreraId
            ?? await _context.Carreras
                .Where(x => x.Activa)
                .OrderBy(x => x.Nombre)
                .Select(x => x.CarreraId)
                .FirstOrDefaultAsync();

        // Also re-checks that an explicitly passed career id exists and is active.
        var destinoCarrera = await _context.Carreras
            .FirstOrDefaultAsync(x => x.CarreraId == destinoCarreraId && x.Activa);

        if (destinoCarrera is null)
            throw new InvalidOperationException("Selecciona una carrera activa para guardar el pensum importado.");

        // All three SaveChanges calls below run inside this transaction, so a later failure undoes
        // subjects and prerequisite changes together.
        await using var transaction = await _context.Database.BeginTransactionAsync();

        try
        {
            // Every subject of every career is loaded because a code may belong to only one
            // career, which the loop below checks.
            var existentes = await _context.Materias.ToListAsync();
            var byCodigo = existentes.ToDictionary(
                x => x.Codigo.Trim().ToUpperInvariant(),
                x => x,
                StringComparer.OrdinalIgnoreCase);

            var importadas = new Dictionary<string, Materia>(StringComparer.OrdinalIgnoreCase);

            foreach (var row in normalizedRows)
            {
                if (byCodigo.TryGetValue(row.Codigo, out var materia)
                    && materia.CarreraId != destinoCarreraId)
                {
                    throw new InvalidOperationException($"El código {row.Codigo} ya pertenece a otra carrera.");
                }

                if (materia is null)
                {
                    // New subjects get a default quota of 30 and a default color; existing ones
                    // keep theirs unless those values are empty or not positive.
                    materia = new Materia
                    {
                        Codigo = row.Codigo,
                        CarreraId = destinoCarreraId,
                        CupoMaximo = 30,
                        ColorHex = "#7C3AED",
                        Activa = true
                    };

                    _context.Materias.Add(materia);
                    // Added to the loaded list so the destination-career lookup built after the
                    // first save also finds subjects created by this import.
                    existentes.Add(materia);
                    byCodigo[row.Codigo] = materia;
                }

                materia.Nombre = row.Materia;
                materia.Creditos = row.Creditos;
                materia.CarreraId = destinoCarreraId;
                materia.SemestreRecomendado = row.Semestre;
                materia.CupoMaximo = materia.CupoMaximo <= 0 ? 30 : materia.CupoMaximo;
                materia.ColorHex = string.IsNullOrWhiteSpace(materia.ColorHex) ? "#7C3AED" : materia.ColorHex;
                materia.Activa = true;

                // Maps each row's code to its entity for the prerequisite pass, which indexes it
                // directly.
                importadas[row.Codigo] = materia;
            }

            // Saved before building relations so newly added subjects carry their MateriaId
            // values.
            await _context.SaveChangesAsync();

            // El alcance de prerrequisitos queda limitado a la carrera destino.
            var materiasCarreraDestino = existentes
                .Where(x => x.CarreraId == destinoCarreraId && x.Activa)
                .ToDictionary(
                    x => x.Codigo.Trim().ToUpperInvariant(),
                    x => x,
                    StringComparer.OrdinalIgnoreCase);

            var relacionesActuales = await _context.MateriaPrerrequisitos.ToListAsync();
            var importedIds = importadas.Values.Select(x => x.MateriaId).ToHashSet();

            // Every relation in which an imported subject is the dependent is removed and rebuilt
            // from the file; relations where it is only the prerequisite of another subject are
            // kept.
            var relacionesReemplazadas = relacionesActuales
                .Where(x => importedIds.Contains(x.MateriaId))
                .ToList();

            _context.MateriaPrerrequisitos.RemoveRange(relacionesReemplazadas);

            // Starts the relation set used for cycle checks with the relations that remain
            // untouched.
            var relacionesNuevas = relacionesActuales
                .Where(x => !importedIds.Contains(x.MateriaId))
                .ToList();

            foreach (var row in normalizedRows)
            {
                var materia = importadas[row.Codigo];
                foreach (var prereqCode in ParsePrerequisiteCodes(row.Prerrequisito))
                {
                    // Prerequisites resolve only against active subjects of the destination
                    // career, whether existing or just imported.
                    if (!materiasCarreraDestino.TryGetValue(prereqCode, out var prerrequisito))
                    {
                        throw new InvalidOperationException($"No se encontró el prerrequisito {prereqCode} requerido por {row.Codigo}.");
                    }

                    if (prerrequisito.MateriaId == materia.MateriaId)
                        throw new InvalidOperationException($"La materia {row.Codigo} no puede ser prerrequisito de sí misma.");

                    // The prerequisite must come strictly earlier: semester 3 before semester 4
                    // passes, semester 3 before semester 3 fails.
                    if (prerrequisito.SemestreRecomendado >= materia.SemestreRecomendado)
                    {
                        throw new InvalidOperationException($"El prerrequisito {prereqCode} debe pertenecer a un semestre anterior a {row.Codigo}.");
                    }

                    if (CreatesPrerequisiteCycle(materia.MateriaId, prerrequisito.MateriaId, relacionesNuevas))
                    {
                        throw new InvalidOperationException($"La relación {prereqCode} → {row.Codigo} crea un ciclo académico.");
                    }

                    var relacion = new MateriaPrerrequisito
                    {
                        MateriaId = materia.MateriaId,
                        PrerrequisitoMateriaId = prerrequisito.MateriaId
                    };

                    // Added to the check set at once so later rows in the same import are tested
                    // for cycles against it.
                    relacionesNuevas.Add(relacion);
                    _context.MateriaPrerrequisitos.Add(relacion);
                }
            }

            await _context.SaveChangesAsync();

            // Casting to int? makes a career with no active subjects sum to null, which becomes 0.
            destinoCarrera.TotalCreditos = await _context.Materias
                .Where(x => x.CarreraId == destinoCarreraId && x.Activa)
                .SumAsync(x => (int?)x.Creditos) ?? 0;

            await _context.SaveChangesAsync();

            // La persistencia debe demostrarse contra la base de datos real,
            // no contra los objetos de seguimiento en memoria.
            var persistedMaterias = await _context.Materias
                .AsNoTracking()
                .Where(x => x.CarreraId == destinoCarreraId && x.Activa)
                .ToListAsync();

            var persistedCodes = persistedMaterias
                .Select(x => x.Codigo.Trim().ToUpperInvariant())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Every normalized code must appear among the re-read active subjects of the career,
            // or the transaction is rolled back.
            var notPersisted = normalizedRows
                .Select(x => x.Codigo)
                .Where(x => !persistedCodes.Contains(x))
                .ToList();

            if (notPersisted.Count > 0)
                throw new InvalidOperationException("No se pudo verificar el guardado completo de: " + string.Join(", ", notPersisted));

            await transaction.CommitAsync();
            // Returns the number of rows imported, counting created and updated subjects alike.
            return normalizedRows.Count;
        }
        catch
        {
            // Rolls back, then clears tracked entities so the added or modified objects from this
            // attempt do not linger in the context; the original exception is rethrown.
            await transaction.RollbackAsync();
            _context.ChangeTracker.Clear();
            throw;
        }
    }
}
