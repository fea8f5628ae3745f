/*
 * Manages subjects, their prerequisite links, curriculum listings and academic-period summaries
 * through the shared `_context`. `GuardarMateriaProfesionalAsync` validates input, inserts or
 * updates a subject, then recalculates credit totals for its career and, after a move, for the
 * former one. `CambiarEstadoMateriaAsync` sends status changes through that same path.
 * Prerequisite saving validates the requested set, checks each id for cycles against the full link
 * table, then replaces the subject's links in one save. The summary methods only read, using
 * untracked queries.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using System.Text.RegularExpressions;

namespace GarveRia.Services.Implementations
{
    public partial class AcademicoService : IAcademicoService
    {
        /// <summary>
        /// Runs four separate queries and derives the inactive count as total minus active, so 40
        /// subjects with 32 active report 8 inactive.
        /// </summary>
        public async Task<MateriaResumenDto> ObtenerResumenMateriasAsync()
        {
            var total = await _context.Materias.AsNoTracking().CountAsync();
            var activas = await _context.Materias.AsNoTracking().CountAsync(x => x.Activa);
            // Casting to `int?` makes an empty set of active subjects sum to null instead of
            // failing to materialize, and the `?? 0` below turns that into 0.
            var creditos = await _context.Materias.AsNoTracking().Where(x => x.Activa).SumAsync(x => (int?)x.Creditos);

            // Counts distinct subject ids in the link table, so a subject with three prerequisites
            // counts once, whether or not it is active.
            var conPrerrequisitos = await _context.MateriaPrerrequisitos
                .AsNoTracking()
                .Select(x => x.MateriaId)
                .Distinct()
                .CountAsync();

            return new MateriaResumenDto
            {
                Total = total,
                Activas = activas,
                Inactivas = total - activas,
                Creditos = creditos ?? 0,
                ConPrerrequisitos = conPrerrequisitos
            };
        }

        /// <summary>
        /// An id of 0 creates a subject and a positive id updates one; every input check runs
        /// before any database lookup.
        /// </summary>
        public async Task<Materia> GuardarMateriaProfesionalAsync(MateriaGuardarDto materia)
        {
            string codigo = NormalizeAcademicCode(materia.Codigo, "El código de la materia es obligatorio.");
            // A null name becomes empty and therefore fails the length check.
            string nombre = (materia.Nombre ?? string.Empty).Trim();

            if (nombre.Length < 3 || nombre.Length > 160)
            {
                throw new InvalidOperationException("El nombre de la materia debe contener entre 3 y 160 caracteres.");
            }

            if (materia.Creditos < 1 || materia.Creditos > 12)
            {
                throw new InvalidOperationException("Los créditos de la materia deben estar entre 1 y 12.");
            }

            if (materia.SemestreRecomendado < 1 || materia.SemestreRecomendado > 20)
            {
                throw new InvalidOperationException("El semestre recomendado debe estar entre 1 y 20.");
            }

            if (materia.CupoMaximo < 1 || materia.CupoMaximo > 500)
            {
                throw new InvalidOperationException("El cupo máximo debe estar entre 1 y 500 estudiantes.");
            }

            // Blank input falls back to the default color, and other input is upper-cased before
            // matching, so "#a1b2c3" is stored as "#A1B2C3".
            string colorHex = string.IsNullOrWhiteSpace(materia.ColorHex)
                ? "#7C3AED"
                : materia.ColorHex.Trim().ToUpperInvariant();

            if (!Regex.IsMatch(colorHex, "^#[0-9A-F]{6}$"))
            {
                throw new InvalidOperationException("El color debe utilizar el formato hexadecimal #RRGGBB.");
            }

            // Loaded untracked only to check existence and remember the current career; the
            // tracked instance that gets edited is fetched separately below.
            Materia? current = materia.MateriaId > 0
                ? await _context.Materias
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.MateriaId == materia.MateriaId)
                : null;

            if (materia.MateriaId > 0 && current == null)
            {
                throw new InvalidOperationException("La materia seleccionada ya no existe.");
            }

            // An inactive career is accepted only when the subject already belongs to it, so edits
            // inside a deactivated career still save, while creating into or moving to one fails.
            bool keepingCurrentCareer = current != null && current.CarreraId == materia.CarreraId;

            bool carreraValida = await _context.Carreras
                .AsNoTracking()
                .AnyAsync(x => x.CarreraId == materia.CarreraId && (x.Activa || keepingCurrentCareer));

            if (!carreraValida)
            {
                throw new InvalidOperationException("Debe seleccionar una carrera válida.");
            }

            // Excludes the subject's own row, so re-saving with an unchanged code does not count
            // as a duplicate.
            bool codigoDuplicado = await _context.Materias.AnyAsync(x =>
                x.MateriaId != materia.MateriaId &&
                x.Codigo.ToUpper() == codigo);

            if (codigoDuplicado)
            {
                throw new InvalidOperationException("Ya existe una materia con ese código.");
            }

            // Captured before the entity's fields are overwritten, because the old career must
            // also be recalculated after a move.
            int? previousCareerId = current?.CarreraId;
            Materia entity;

            if (materia.MateriaId == 0)
            {
                entity = new Materia();
                _context.Materias.Add(entity);
            }
            else
            {
                entity = await _context.Materias.FirstAsync(x => x.MateriaId == materia.MateriaId);
            }

            entity.Codigo = codigo;
            entity.Nombre = nombre;
            entity.Creditos = materia.Creditos;
            entity.CarreraId = materia.CarreraId;
            entity.SemestreRecomendado = materia.SemestreRecomendado;
            entity.CupoMaximo = materia.CupoMaximo;
            entity.ColorHex = colorHex;
            entity.Activa = materia.Activa;

            // Saved before recalculating, so the recalculation sees the new credits and career,
            // and a new subject already has its generated id.
            await _context.SaveChangesAsync();
            await RecalcularCreditosCarreraAsync(entity.CarreraId);

            // Moving a subject from career 3 to career 5 recalculates 5 first, then 3, so the old
            // career stops counting its credits.
            if (previousCareerId.HasValue && previousCareerId.Value != entity.CarreraId)
            {
                await RecalcularCreditosCarreraAsync(previousCareerId.Value);
            }

            return entity;
        }

        /// <summary>
        /// Rebuilds the full DTO from the stored row with only `Activa` changed, so stored values
        /// must still pass every validation or the status change throws.
        /// </summary>
        public async Task CambiarEstadoMateriaAsync(int materiaId, bool activa)
        {
            var materia = await _context.Materias.AsNoTracking().FirstOrDefaultAsync(x => x.MateriaId == materiaId)
                         ?? throw new InvalidOperationException("La materia seleccionada ya no existe.");

            await GuardarMateriaProfesionalAsync(new MateriaGuardarDto
            {
                MateriaId = materia.MateriaId,
                Codigo = materia.Codigo,
                Nombre = materia.Nombre,
                Creditos = materia.Creditos,
                CarreraId = materia.CarreraId,
                SemestreRecomendado = materia.SemestreRecomendado,
                CupoMaximo = materia.CupoMaximo,
                ColorHex = materia.ColorHex,
                Activa = activa
            });
        }

        /// <summary>
        /// Lists active subjects only; a null or non-positive career or semester leaves that filter
        /// off.
        /// </summary>
        public async Task<List<PensumMateriaDto>> ObtenerPensumProfesionalAsync(int? carreraId = null, int? semestre = null)
        {
            IQueryable<Materia> query = _context.Materias
                .AsNoTracking()
                .Where(x => x.Activa)
                .Include(x => x.Carrera)
                .Include(x => x.Prerrequisitos)
                .ThenInclude(x => x.PrerrequisitoMateria)!;

            if (carreraId.HasValue && carreraId.Value > 0)
            {
                query = query.Where(x => x.CarreraId == carreraId.Value);
            }

            if (semestre.HasValue && semestre.Value > 0)
            {
                query = query.Where(x => x.SemestreRecomendado == semestre.Value);
            }

            // Sorts by career name, semester and code in the database, then materializes before
            // projecting, so the prerequisite text is built in memory as sorted codes joined like
            // "MAT101, MAT102".
            return (await query
                .OrderBy(x => x.Carrera.Nombre)
                .ThenBy(x => x.SemestreRecomendado)
                .ThenBy(x => x.Codigo)
                .ToListAsync())
                .Select(x => new PensumMateriaDto
                {
                    MateriaId = x.MateriaId,
                    Codigo = x.Codigo,
                    Materia = x.Nombre,
                    Creditos = x.Creditos,
                    CarreraId = x.CarreraId,
                    Carrera = x.Carrera?.Nombre ?? "Sin carrera",
                    Semestre = x.SemestreRecomendado,
                    TotalPrerrequisitos = x.Prerrequisitos.Count,
                    Prerrequisitos = x.Prerrequisitos.Count == 0
                        ? "Sin prerrequisitos"
                        : string.Join(", ", x.Prerrequisitos
                            .Where(p => p.PrerrequisitoMateria != null)
                            .OrderBy(p => p.PrerrequisitoMateria!.Codigo)
                            .Select(p => p.PrerrequisitoMateria!.Codigo)),
                    Activa = x.Activa
                })
                .ToList();
        }

        /// <summary>
        /// Summarizes active subjects, optionally for one career; a null or non-positive id means
        /// all careers.
        /// </summary>
        public async Task<PensumResumenDto> ObtenerResumenPensumAsync(int? carreraId = null)
        {
            IQueryable<Materia> query = _context.Materias
                .AsNoTracking()
                .Where(x => x.Activa);

            if (carreraId.HasValue && carreraId.Value > 0)
            {
                query = query.Where(x => x.CarreraId == carreraId.Value);
            }

            List<Materia> materias = await query.ToListAsync();
            List<int> materiaIds = materias.Select(x => x.MateriaId).ToList();

            // Skips the query when no subjects were loaded, and otherwise counts only distinct
            // subjects from the loaded set that have links.
            int materiasConPrerrequisitos = materiaIds.Count == 0
                ? 0
                : await _context.MateriaPrerrequisitos
                    .AsNoTracking()
                    .Where(x => materiaIds.Contains(x.MateriaId))
                    .Select(x => x.MateriaId)
                    .Distinct()
                    .CountAsync();

            // Semesters counts distinct positive values, so subjects in semesters 1, 1, 2 and 0
            // give 2.
            return new PensumResumenDto
            {
                Materias = materias.Count,
                Creditos = materias.Sum(x => x.Creditos),
                Semestres = materias.Select(x => x.SemestreRecomendado).Where(x => x > 0).Distinct().Count(),
                MateriasConPrerrequisitos = materiasConPrerrequisitos
            };
        }

        /// <summary>
        /// Returns the prerequisite ids linked to the subject, untracked, and an empty list when it
        /// has none.
        /// </summary>
        public Task<List<int>> ObtenerPrerrequisitosMateriaAsync(int materiaId)
        {
            return _context.MateriaPrerrequisitos
                .AsNoTracking()
                .Where(x => x.MateriaId == materiaId)
                .Select(x => x.PrerrequisitoMateriaId)
                .ToListAsync();
        }

        /// <summary>
        /// Replaces the subject's whole prerequisite set; an empty collection clears it.
        /// </summary>
        public async Task GuardarPrerrequisitosMateriaAsync(int materiaId, IReadOnlyCollection<int> prerrequisitoIds)
        {
            var materia = await _context.Materias
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.MateriaId == materiaId)
                      ?? throw new InvalidOperationException("La materia seleccionada ya no existe.");

            // Drops non-positive ids, the subject's own id and duplicates, so [4, 4, 0, 7] for
            // subject 7 becomes [4].
            List<int> requestedIds = prerrequisitoIds
                .Where(x => x > 0 && x != materiaId)
                .Distinct()
                .ToList();

            List<Materia> prerrequisitos = requestedIds.Count == 0
                ? new List<Materia>()
                : await _context.Materias
                    .AsNoTracking()
                    .Where(x => requestedIds.Contains(x.MateriaId))
                    .ToListAsync();

            // A count below the requested count means at least one id matched no subject.
            if (prerrequisitos.Count != requestedIds.Count)
            {
                throw new InvalidOperationException("Uno de los prerrequisitos seleccionados ya no existe.");
            }

            if (prerrequisitos.Any(x => x.CarreraId != materia.CarreraId))
            {
                throw new InvalidOperationException("Los prerrequisitos deben pertenecer a la misma carrera.");
            }

            if (prerrequisitos.Any(x => !x.Activa))
            {
                throw new InvalidOperationException("No se puede utilizar una materia inactiva como prerrequisito.");
            }

            // Requires a strictly earlier recommended semester, so for a semester-3 subject a
            // semester-3 prerequisite is rejected.
            if (prerrequisitos.Any(x => x.SemestreRecomendado >= materia.SemestreRecomendado))
            {
                throw new InvalidOperationException("Un prerrequisito debe estar ubicado en un semestre anterior a la materia.");
            }

            // Loads the whole link table, including this subject's current links, and checks each
            // requested id on its own for a cycle.
            List<MateriaPrerrequisito> cargaActual = await _context.MateriaPrerrequisitos
                .AsNoTracking()
                .ToListAsync();

            foreach (int prerrequisitoId in requestedIds)
            {
                if (CreatesPrerequisiteCycle(materiaId, prerrequisitoId, cargaActual))
                {
                    throw new InvalidOperationException("La selección crea un ciclo de prerrequisitos y no puede guardarse.");
                }
            }

            // Loaded tracked this time because these rows are removed below.
            List<MateriaPrerrequisito> actuales = await _context.MateriaPrerrequisitos
                .Where(x => x.MateriaId == materiaId)
                .ToListAsync();

            // Removal and insertion go through a single `SaveChangesAsync`, so old and new links
            // are written together.
            _context.MateriaPrerrequisitos.RemoveRange(actuales);
            _context.MateriaPrerrequisitos.AddRange(requestedIds.Select(id => new MateriaPrerrequisito
            {
                MateriaId = materiaId,
                PrerrequisitoMateriaId = id
            }));

            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Summarizes all academic periods relative to today's local date.
        /// </summary>
        public async Task<PeriodoResumenDto> ObtenerResumenPeriodosAsync()
        {
            DateTime today = DateTime.Today;

            List<PeriodoAcademico> todos = await _context.PeriodosAcademicos
                .AsNoTracking()
                .ToListAsync();

            // If several periods are marked active, only the first one returned supplies the name
            // and end date.
            PeriodoAcademico? activo = todos.FirstOrDefault(x => x.Activo);

            // Scheduled means inactive and starting after today, and closed means inactive and
            // ending before today; active periods and inactive ones spanning today are counted
            // only in `Total`.
            return new PeriodoResumenDto
            {
                Total = todos.Count,
                Programados = todos.Count(x => !x.Activo && x.FechaInicio.Date > today),
                Cerrados = todos.Count(x => !x.Activo && x.FechaFin.Date < today),
                PeriodoActivo = activo?.Nombre ?? "Sin período activo",
                FechaFinActiva = activo?.FechaFin
            };
        }
    }
}
