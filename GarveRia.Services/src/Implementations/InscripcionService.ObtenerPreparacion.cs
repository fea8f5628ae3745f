/*
 * Builds the enrollment-preparation view for one active student. It picks the newest active
 * academic period and the newest global settings, decides whether enrollment is blocked, and loads
 * the non-elective subjects of the student's career together with general-education subjects. Each
 * subject is checked against the prerequisites the student has not yet passed, taken from grades
 * and academic history. Current-period enrollment items are counted per section and modality.
 * Every query is no-tracking, and the subjects are returned ordered by cycle and then name.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using GarveRia.Data;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed partial class InscripcionService : IInscripcionService {
        public async Task<InscripcionPreparacionDto> ObtenerPreparacionAsync(int estudianteId) {
            // Throws unless the student exists and has EstadoAcademico "Activo". Carrera and
            // Usuario are included because the blocking rule, the subject filter and the Moodle
            // history lookup read them.
            var student = await _context.Estudiantes
                .AsNoTracking()
                .Include(x => x.Carrera)
                .Include(x => x.Usuario)
                .FirstOrDefaultAsync(x => x.EstudianteId == estudianteId && x.EstadoAcademico == "Activo")
                ?? throw new InvalidOperationException("Estudiante no valido.");

            // If several periods are active, the one with the latest FechaInicio wins. With none
            // active, the method throws.
            var period = await _context.PeriodosAcademicos
                .AsNoTracking()
                .Where(x => x.Activo)
                .OrderByDescending(x => x.FechaInicio)
                .FirstOrDefaultAsync()
                ?? throw new InvalidOperationException("Todavia no existe un periodo academico activo.");

            // Only settings with no CarreraId, meaning global settings, are considered, and the
            // most recently modified one is used. With no row, a default-constructed
            // ConfiguracionSistema supplies PermitirInscripciones.
            var settings = await _context.ConfiguracionesSistema
                .AsNoTracking()
                .Where(x => x.CarreraId == null)
                .OrderByDescending(x => x.UltimaModificacion)
                .FirstOrDefaultAsync() ?? new ConfiguracionSistema();

            var inscriptionsEnabled = settings.PermitirInscripciones;
            // Looks for an approved late-enrollment request for this period whose FechaVencimiento
            // is still at or after the current UTC time. Such a request lets the student bypass
            // closed enrollment.
            var overrideApproved = await _context.SolicitudInscripcionExtemporaneas
                .AsNoTracking()
                .AnyAsync(x => x.EstudianteId == estudianteId
                    && x.PeriodoAcademicoId == period.PeriodoAcademicoId
                    && x.Estado == "Aprobada"
                    && x.FechaVencimiento >= DateTime.UtcNow);

            // General-education careers are always blocked, even with an override. Any other
            // career is blocked only when enrollment is closed and no override exists. For
            // example, closed enrollment plus an approved request gives blocked = false.
            var blocked = student.Carrera?.Categoria == CarreraCategoria.FormacionGeneral;
            if (!inscriptionsEnabled && !overrideApproved)
                blocked = true;

            // Electives are filtered out here, so EsElectiva, EsCompetencia and
            // EsGradoOBachillerato end up false for every returned subject.
            var materiasQuery = _context.Materias
                .AsNoTracking()
                .Include(x => x.Carrera)
                .Include(x => x.Requisitos)
                .Where(x => !x.EsElectiva &&
                             (x.CarreraId == student.CarreraId || x.Carrera.Categoria == CarreraCategoria.FormacionGeneral));

            // When the career has an academic configuration, only subjects with no configuration
            // or that same configuration are kept. Otherwise this filter is not applied.
            if (student.Carrera?.ConfiguracionAcademicaId != null)
            {
                materiasQuery = materiasQuery.Where(x => x.ConfiguracionAcademicaId == null
                                                      || x.ConfiguracionAcademicaId == student.Carrera.ConfiguracionAcademicaId);
            }

            var offeredSubjects = await materiasQuery.ToListAsync();

            var moodleUserId = student.Usuario.MoodleUserId;

            // Union removes duplicate ids across the two sources. History rows match on the Moodle
            // user id, so a user without one gets nothing from history. History rows with neither
            // MateriaId nor Materia map to -1 and are dropped.
            var passedSubjectIds = await _context.Notas
                .AsNoTracking()
                .Where(x => x.Inscripcion.EstudianteId == estudianteId && x.Estado == "Aprobada")
                .Select(x => x.Materia.MateriaId)
                .Union(
                    _context.HistorialesAcademicos
                        .AsNoTracking()
                        .Where(x => moodleUserId != null 
                                 && x.MoodleUserId == moodleUserId 
                                 && x.Aprobado)
                        .Select(x => x.MateriaId != null ? x.MateriaId.Value 
                               : x.Materia != null ? x.Materia.MateriaId 
                               : -1)
                        .Where(id => id != -1)
                )
                .ToListAsync();

            // Loads the whole prerequisite table once. The loop below then filters it in memory
            // for each subject.
            var prerequisites = await _context.MateriaPrerequisitos
                .AsNoTracking()
                .Select(x => new PrerequisiteRow(x.MateriaId, x.PrerequisitoId))
                .ToListAsync();

            // Each non-annulled enrollment of the period expands into one row per item, keeping
            // its section, modality and schedule JSON.
            var occupancy = await _context.Inscripciones
                .AsNoTracking()
                .Where(x => x.PeriodoAcademicoId == period.PeriodoAcademicoId && x.Estado != "Anulada")
                .SelectMany(x => x.Items, (inscription, item) => new OccupancyRow(item.MateriaId, item.Seccion, item.Modalidad, item.HorarioJson))
                .ToListAsync();

            // Used to name missing prerequisites by code. A prerequisite that is not among the
            // offered subjects is shown by its numeric id instead.
            var map = offeredSubjects.ToDictionary(x => x.MateriaId, x => x.Codigo);
            var items = new List<MateriaDisponibleDto>();

            foreach (var subject in offeredSubjects)
            {
                var motivo = string.Empty;
                var prereqs = prerequisites.Where(x => x.MateriaId == subject.MateriaId).Select(x => x.PrerequisitoId).ToList();
                // For example, prerequisites {10, 12} with passed {10} leave missing = [12]. The
                // text is then subject 12's code, or "12" if that subject is not in the map.
                var missing = prereqs.Where(x => !passedSubjectIds.Contains(x)).ToList();
                var prereqText = missing.Count == 0
                    ? string.Empty
                    : string.Join(", ", missing.Select(x => map.TryGetValue(x, out var code) ? code : x.ToString()));

                // The blocked message takes priority over the prerequisite message. An empty
                // motivo means the subject's sections are selectable.
                if (blocked)
                    motivo = "Cupo no autorizado para inscribir actualmente.";
                else if (missing.Count > 0)
                    motivo = $"Debe aprobar primero: {prereqText}.";

                // Sections are compared case-insensitively. The subject's own Seccion, trimmed and
                // upper-cased and defaulting to "A", is always added. For example, ["a","B"] with
                // a null Seccion stays as {a, B}.
                var availableSections = new HashSet<string>(subject.SeccionesDisponibles ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                availableSections.Add(string.IsNullOrWhiteSpace(subject.Seccion) ? "A" : subject.Seccion!.Trim().ToUpperInvariant());

                var options = availableSections.Select(section => {
                    // Occupancy matches by subject and by section ignoring case. Rows with a blank
                    // modality count as Tradicional, and the capacity is a fixed 60 per section.
                    var usage = occupancy.Where(x => x.MateriaId == subject.MateriaId
                        && string.Equals(x.Seccion, section, StringComparison.OrdinalIgnoreCase)).ToList();

                    return new MateriaSeccionDto {
                        Seccion = section,
                        CupoMaximo = 60,
                        InscritosActuales = usage.Count,
                        InscritosTradicional = usage.Count(x => string.IsNullOrWhiteSpace(x.Modalidad) || x.Modalidad == "Tradicional"),
                        InscritosVirtual = usage.Count(x => x.Modalidad == "Virtual"),
                        InscritosTutoria = usage.Count(x => x.Modalidad == "Tutoria"),
                        CupoBloqueado = !string.IsNullOrWhiteSpace(motivo),
                        MotivoBloqueo = string.IsNullOrWhiteSpace(motivo) ? null : motivo,
                        PuedeElegirseEnMoodle = false,
                        Horarios = usage.Where(x => !string.IsNullOrWhiteSpace(x.HorarioJson)).Select(x => x.HorarioJson).ToList()
                    };
                }).OrderBy(x => x.Seccion).ToList();

                // Cuatrimestre comes from the student, not the subject. Each requirement's Bloquea
                // value is exposed as InscripcionBloqueada.
                items.Add(new MateriaDisponibleDto {
                    MateriaId = subject.MateriaId,
                    CarreraId = subject.CarreraId,
                    CarreraNombre = subject.Carrera.Nombre,
                    Codigo = subject.Codigo,
                    Nombre = subject.Nombre,
                    Creditos = subject.Creditos,
                    Ciclo = subject.Ciclo,
                    Seccion = subject.Seccion,
                    Cuatrimestre = student.Cuatrimestre,
                    Prerrequisitos = prereqText,
                    HorasSemanales = subject.HorasSemanales,
                    EsElectiva = subject.EsElectiva,
                    EsCompetencia = subject.EsElectiva && subject.MateriaElectivaCategorias.Any(c => c.Categoria!.TipoRequerimiento == "Competencia"),
                    EsGradoOBachillerato = subject.EsElectiva && subject.MateriaElectivaCategorias.Any(c => c.Categoria!.TipoRequerimiento == "Grado"),
                    CategoriasElectivas = subject.MateriaElectivaCategorias.Select(c => c.Categoria!.Nombre).ToList(),
                    OpcionesModalidad = new List<string> { "Tradicional", "Virtual" },
                    Secciones = options,
                    Requisitos = subject.Requisitos.Select(r => new MateriaRequisitoDto {
                        RequisitoId = r.RequisitoId,
                        Nombre = r.Nombre,
                        Detalle = r.Detalle,
                        TipoRequisito = r.TipoRequisito,
                        TipoEntregaDocumento = r.TipoEntregaDocumento,
                        Obligatorio = r.Obligatorio,
                        InscripcionBloqueada = r.Bloquea
                    }).ToList()
                });
            }

            // InscripcionAbierta reports the raw setting, while InscripcionBloqueada also reflects
            // the override and the career category. Carrera carries the career id as text.
            return new InscripcionPreparacionDto {
                PeriodoId = period.PeriodoAcademicoId,
                Periodo = period.Nombre,
                EstudianteId = student.EstudianteId,
                Carrera = student.CarreraId.ToString(),
                Cuatrimestre = student.Cuatrimestre,
                InscripcionAbierta = inscriptionsEnabled,
                InscripcionBloqueada = blocked,
                Materias = items.OrderBy(x => x.Ciclo).ThenBy(x => x.Nombre).ToList()
            };
        }
}
