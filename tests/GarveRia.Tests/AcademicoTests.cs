/*
 * Tests AcademicoService, PensumImportService with its PDF reader, and RutaAcademicaService
 * against a database that every test gets from TestDb.CreateAsync and disposes at the end. The
 * helpers create careers, subjects and students through the service itself, so its saving rules
 * also run on the setup data. Counts in the assertions include rows the database already holds at
 * start: one career, three active subjects and a period named Periodo Actual, as the totals traced
 * below show. Some steps read through a second context from db.NewContext, so what they check
 * comes from the database and not from tracked entities.
 */
using ClosedXML.Excel;
using GarveRia.Data.Entities;
using GarveRia.Services.DTOs;
using GarveRia.Services.Implementations;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace GarveRia.Tests;

public class AcademicoTests
{
    // Semestre, Código, Materia, Créditos, Prerrequisitos; FIS-210 has no credits. Plain ASCII
    // names, because PdfPig's standard Helvetica writes no accents.
    private static readonly string[][] Pensum =
    [
        ["1", "MAT-110", "Calculo Diferencial", "4", ""],
        ["1", "FIS-110", "Fisica General", "3", ""],
        ["2", "MAT-210", "Calculo Integral", "4", "MAT-110"],
        ["3", "MAT-310", "Ecuaciones Diferenciales", "3", "MAT-210, FIS-110"],
        ["2", "FIS-210", "Fisica Moderna", "", ""],
    ];

    /// <summary>
    /// Header row with accents, used as is by the CSV and XLSX files and compared against the
    /// template's first row; the PDF branch swaps in plain spellings instead.
    /// </summary>
    private static readonly string[] Header = ["Semestre", "Código", "Materia", "Créditos", "Prerrequisitos"];

    /// <summary>
    /// Returns only the new id; one test sends the code in lower case and expects it back in upper
    /// case from the listing.
    /// </summary>
    private static async Task<int> NuevaCarreraAsync(AcademicoService service, string codigo) =>
        (await service.GuardarCarreraProfesionalAsync(new CarreraGuardarDto { Codigo = codigo, Nombre = "Carrera " + codigo })).CarreraId;

    /// <summary>
    /// A subject gets 3 credits unless told otherwise, and the pensum and route tests count on that
    /// default in their expected totals.
    /// </summary>
    private static Task<Materia> NuevaMateriaAsync(AcademicoService service, int carreraId, string codigo, int semestre, int creditos = 3) =>
        service.GuardarMateriaProfesionalAsync(new MateriaGuardarDto { Codigo = codigo, Nombre = "Materia " + codigo, Creditos = creditos, CarreraId = carreraId, SemestreRecomendado = semestre });

    /// <summary>
    /// The email is built from the document, so a second student needs another document;
    /// FechaIngreso lies a year back, yet the student summary still counts both test students as
    /// new this month.
    /// </summary>
    private static Task<Estudiante> NuevoEstudianteAsync(AcademicoService service, int carreraId, string nombres = "Ana María", string documento = "001-1234567-8") =>
        service.GuardarEstudiante360Async(new EstudianteGuardarDto { Nombres = nombres, Apellidos = "Pérez Gómez", Documento = documento, Email = $"{documento}@correo.do", CarreraId = carreraId, FechaIngreso = DateTime.Today.AddYears(-1) });

    /// <summary>
    /// Writes the shared pensum, header first, to a file named pensum plus the extension and
    /// returns its path; any extension other than .csv or .xlsx gives the PDF form, and all three
    /// forms must read back to the same items.
    /// </summary>
    private static string EscribirPensum(string folder, string extension)
    {
        var path = Path.Combine(folder, "pensum" + extension);
        var rows = Pensum.Prepend(Header).ToList();
        if (extension == ".csv")
        {
            // Only cells holding a comma are quoted, which here is just MAT-310's list "MAT-210,
            // FIS-110", so that list stays one field.
            File.WriteAllLines(path, rows.Select(r => string.Join(",", r.Select(x => x.Contains(',') ? $"\"{x}\"" : x))));
        }
        else if (extension == ".xlsx")
        {
            using var workbook = new XLWorkbook();
            var sheet = workbook.Worksheets.Add("Pensum");
            for (var r = 0; r < rows.Count; r++)
                for (var c = 0; c < 5; c++)
                    sheet.Cell(r + 1, c + 1).Value = r > 0 && c is 0 or 3 && int.TryParse(rows[r][c], out var n) ? (XLCellValue)n : rows[r][c];
            workbook.SaveAs(path);
        }
        else
        {
            // Lines of text as a PDF export of a table gives them; credits "0" stands for none.
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(PageSize.A4);
            // Lines start 780 points up and step down 16 each; the title, the header and five rows
            // end at 684, all on the one A4 page.
            var y = 780;
            // Replaces the list entry only, so the shared Header array keeps its accents for the
            // other forms and for the template test.
            rows[0] = ["Semestre", "Codigo", "Materia", "Creditos", "Prerrequisitos"];
            // Cells are joined with single spaces and Trim drops the trailing space left by an
            // empty prerequisite: FIS-110 becomes "1 FIS-110 Fisica General 3" and FIS-210 "2
            // FIS-210 Fisica Moderna 0"; the title line goes first.
            foreach (var line in rows.Select(r => string.Join(" ", r.Select((x, i) => i == 3 && x.Length == 0 ? "0" : x)).Trim()).Prepend("PLAN DE ESTUDIOS"))
            {
                page.AddText(line, 10, new PdfPoint(40, y), font);
                y -= 16;
            }
            File.WriteAllBytes(path, builder.Build());
        }
        return path;
    }

    [Fact]
    public async Task Carrera_SavedListedWithCountsAndSummary_DuplicateRefused_Deactivated()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new AcademicoService(context);

        var carreraId = await NuevaCarreraAsync(service, "ing-sis");
        await NuevaMateriaAsync(service, carreraId, "PRG-101", 1, 4);
        await NuevaMateriaAsync(service, carreraId, "PRG-102", 1, 3);

        var lista = Assert.Single(await service.BuscarCarrerasAsync("ING-SIS"));
        // 7 is the 4 plus 3 credits of the two subjects just added, and the code sent as ing-sis
        // comes back upper-cased.
        Assert.Equal(("ING-SIS", 7, 2, 0, true), (lista.Codigo, lista.TotalCreditos, lista.MateriasActivas, lista.Estudiantes, lista.Activa));
        var resumen = await service.ObtenerResumenCarrerasAsync();
        // Total 2 includes the career already in the database; 5 active subjects are the two just
        // added plus three that were already there.
        Assert.Equal((2, 2, 0, 5), (resumen.Total, resumen.Activas, resumen.Inactivas, resumen.MateriasActivas));

        // The same code with a different name is still refused, and the message names the code.
        var dup = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarCarreraProfesionalAsync(new CarreraGuardarDto { Codigo = "ING-SIS", Nombre = "Otra carrera" }));
        Assert.Contains("código", dup.Message);

        // A career with active students is kept active; without them it can be deactivated.
        var estudiante = await NuevoEstudianteAsync(service, carreraId);
        // The student from the helper is active, which blocks deactivation; graduating that
        // student lifts the block.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CambiarEstadoCarreraAsync(carreraId, false));
        await service.CambiarEstadoEstudianteAsync(estudiante.EstudianteId, "Graduado");
        await service.CambiarEstadoCarreraAsync(carreraId, false);
        // Single succeeds only because the filter on activa leaves out the career already present,
        // which is still active.
        Assert.False((await service.BuscarCarrerasAsync(activa: false)).Single().Activa);
        Assert.Equal(1, (await service.ObtenerResumenCarrerasAsync()).Inactivas);

        // SQLite's upper() leaves "ó" alone, so an accented name must be searched and compared folded alike.
        await service.GuardarCarreraProfesionalAsync(new CarreraGuardarDto { Codigo = "EDU", Nombre = "Educación" });
        Assert.Equal("EDU", Assert.Single(await service.BuscarCarrerasAsync("educación")).Codigo);
        // A second career with the same name is refused even though its code differs.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarCarreraProfesionalAsync(new CarreraGuardarDto { Codigo = "EDU-2", Nombre = "Educación" }));
    }

    [Fact]
    public async Task Materia_SavedWithPrerequisites_CycleRefused_PensumBySemester()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new AcademicoService(context);
        var carreraId = await NuevaCarreraAsync(service, "ADM");
        var basica = await NuevaMateriaAsync(service, carreraId, "ADM-101", 1);
        // ADM-101 keeps the default 3 credits and ADM-201 has 4, giving the 7 credits of the
        // pensum summary below.
        var avanzada = await NuevaMateriaAsync(service, carreraId, "ADM-201", 2, 4);

        await service.GuardarPrerrequisitosMateriaAsync(avanzada.MateriaId, [basica.MateriaId]);
        Assert.Equal([basica.MateriaId], await service.ObtenerPrerrequisitosMateriaAsync(avanzada.MateriaId));
        // The career filter leaves out the three subjects already present; the unfiltered text
        // search next reaches them, finding MAT-101 from an accented lower-case term.
        Assert.Equal(2, (await service.BuscarMateriasAsync(carreraId: carreraId)).Count);
        Assert.Equal("MAT-101", Assert.Single(await service.BuscarMateriasAsync("matemática")).Codigo);

        var pensum = await service.ObtenerPensumProfesionalAsync(carreraId);
        // Ordered by semester, and a subject without prerequisites is shown as Sin prerrequisitos.
        Assert.Equal(["ADM-101:1:Sin prerrequisitos", "ADM-201:2:ADM-101"], pensum.Select(x => $"{x.Codigo}:{x.Semestre}:{x.Prerrequisitos}"));
        Assert.Equal("ADM-201", Assert.Single(await service.ObtenerPensumProfesionalAsync(carreraId, 2)).Codigo);
        var resumen = await service.ObtenerResumenPensumAsync(carreraId);
        // Two subjects, 3 + 4 = 7 credits, semesters 1 and 2, and only ADM-201 with a
        // prerequisite.
        Assert.Equal((2, 7, 2, 1), (resumen.Materias, resumen.Creditos, resumen.Semestres, resumen.MateriasConPrerrequisitos));
        // The count over all careers is also 1, so none of the subjects already present has
        // prerequisites.
        Assert.Equal(1, (await service.ObtenerResumenMateriasAsync()).ConPrerrequisitos);

        // A prerequisite in the same or a later semester is refused; once ADM-101 moves after
        // ADM-201, making ADM-201 its prerequisite would close a cycle.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarPrerrequisitosMateriaAsync(basica.MateriaId, [avanzada.MateriaId]));
        // Edits the subject by MateriaId, changing only its semester from 1 to 3, so ADM-201 in
        // semester 2 now passes the semester rule.
        await service.GuardarMateriaProfesionalAsync(new MateriaGuardarDto { MateriaId = basica.MateriaId, Codigo = "ADM-101", Nombre = basica.Nombre, Creditos = 3, CarreraId = carreraId, SemestreRecomendado = 3 });
        var ciclo = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarPrerrequisitosMateriaAsync(basica.MateriaId, [avanzada.MateriaId]));
        Assert.Contains("ciclo", ciclo.Message);
    }

    [Fact]
    public async Task Periodo_Saved_ActivatingLeavesOneActive_ListFilled()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new AcademicoService(context);

        // Both dates lie in 2030, and the new period is counted under Programados.
        var periodo = await service.GuardarPeriodoProfesionalAsync(new PeriodoGuardarDto { Nombre = "2030-1", FechaInicio = new DateTime(2030, 1, 10), FechaFin = new DateTime(2030, 5, 30) });
        Assert.Equal(1, (await service.ObtenerResumenPeriodosAsync()).Programados);

        await service.ActivarPeriodoAsync(periodo.PeriodoAcademicoId);
        // A fresh context reads the stored rows; SingleAsync would throw if Periodo Actual had
        // stayed active as well.
        await using (var check = db.NewContext())
            Assert.Equal("2030-1", (await check.PeriodosAcademicos.SingleAsync(x => x.Activo)).Nombre);

        var lista = await service.BuscarPeriodosAsync();
        // The new period comes first, and Periodo Actual is now inactive.
        Assert.Equal(["2030-1:Activo", "Periodo Actual:Inactivo"], lista.Select(x => $"{x.Nombre}:{x.Estado}"));
        Assert.Equal("2030-1", Assert.Single(await service.BuscarPeriodosAsync("2030")).Nombre);
        Assert.Equal("2030-1", (await service.ObtenerResumenPeriodosAsync()).PeriodoActivo);

        // A repeated name is refused even with other dates, and the next call refuses an end date
        // that comes before the start date.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarPeriodoProfesionalAsync(new PeriodoGuardarDto { Nombre = "2030-1", FechaInicio = new DateTime(2031, 1, 1), FechaFin = new DateTime(2031, 5, 1) }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarPeriodoProfesionalAsync(new PeriodoGuardarDto { Nombre = "2031-1", FechaInicio = new DateTime(2031, 5, 1), FechaFin = new DateTime(2031, 1, 1) }));
        // An accented name is matched by its accented word and, saved a second time, refused as a
        // duplicate.
        await service.GuardarPeriodoProfesionalAsync(new PeriodoGuardarDto { Nombre = "Verano académico", FechaInicio = new DateTime(2031, 6, 1), FechaFin = new DateTime(2031, 8, 1) });
        Assert.Single(await service.BuscarPeriodosAsync("académico"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarPeriodoProfesionalAsync(new PeriodoGuardarDto { Nombre = "Verano académico", FechaInicio = new DateTime(2032, 6, 1), FechaFin = new DateTime(2032, 8, 1) }));
    }

    [Fact]
    public async Task Estudiante_Saved360_FoundFiltered_DetailSummary_ChangesState()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new AcademicoService(context);
        // The career already in the database is the only one; the listing below shows it as
        // Carrera general.
        var carreraId = (await service.ObtenerCarrerasAsync()).Single().CarreraId;

        var ana = await NuevoEstudianteAsync(service, carreraId);
        await NuevoEstudianteAsync(service, carreraId, "Luis", "002-7654321-0");
        // The first student gets sequence 00001 under the current year, so the database starts
        // with no students.
        Assert.Equal($"UC-{DateTime.Today:yyyy}-00001", ana.Matricula);

        var encontrado = Assert.Single(await service.BuscarEstudiantesAsync("maría", "Todos", carreraId));
        Assert.Equal(("Ana María Pérez Gómez", "001-1234567-8", "Carrera general", 0), (encontrado.NombreCompleto, encontrado.Documento, encontrado.Carrera, encontrado.Inscripciones));

        var detalle = await service.ObtenerEstudianteDetalleAsync(ana.EstudianteId);
        Assert.Equal((ana.Matricula, "Carrera general", "Activo"), (detalle!.Matricula, detalle.Carrera, detalle.EstadoAcademico));
        // An unknown id gives null rather than an exception.
        Assert.Null(await service.ObtenerEstudianteDetalleAsync(999));

        // The state is given in lower case; the filtered search below finds it stored as Inactivo.
        await service.CambiarEstadoEstudianteAsync(ana.EstudianteId, "inactivo");
        var resumen = await service.ObtenerResumenEstudiantesAsync();
        // Two students in all: Luis is still active and Ana is now inactive.
        Assert.Equal((2, 1, 1, 2), (resumen.Total, resumen.Activos, resumen.Inactivos, resumen.NuevosEsteMes));
        Assert.Equal("Inactivo", Assert.Single(await service.BuscarEstudiantesAsync(null, "Inactivo")).EstadoAcademico);
        Assert.Equal(1, (await service.ObtenerDashboardAsync()).EstudiantesActivos);

        // A blank name is refused with a message naming the field; a repeated document and an
        // unknown state are refused as well.
        var sinNombres = await Assert.ThrowsAsync<InvalidOperationException>(() => NuevoEstudianteAsync(service, carreraId, " ", "003"));
        Assert.Contains("nombres", sinNombres.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => NuevoEstudianteAsync(service, carreraId, "Pedro", "001-1234567-8"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CambiarEstadoEstudianteAsync(ana.EstudianteId, "Expulsado"));
    }

    [Fact]
    public async Task Configuracion_ReadSaved_Usuario_SavedWithPasswordListedDeactivated()
    {
        using var db = await TestDb.CreateAsync();
        // Everything is saved in this context and read back in a second one below, so the later
        // assertions see only what reached the database.
        await using (var context = db.NewContext())
        {
            var service = new AcademicoService(context);
            var config = await service.ObtenerConfiguracionAsync();
            config.CostoPorCredito = 3100m;
            await service.GuardarConfiguracionAsync(config);

            // The login is sent with spaces around it and listed later as admin; the stored hash
            // verifies against the plain password.
            var admin = await service.GuardarUsuarioAsync(new Usuario { NombreCompleto = "Administrador", UsuarioLogin = " admin " }, "Clave12345");
            Assert.True(BCrypt.Net.BCrypt.Verify("Clave12345", admin.PasswordHash));
            var cajero = await service.GuardarUsuarioAsync(new Usuario { NombreCompleto = "Cajero", UsuarioLogin = "cajero" }, "Caja2025abc");

            // A new user with no password, one with a six-character password, and a login that
            // differs from admin only in case are all refused.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarUsuarioAsync(new Usuario { NombreCompleto = "Otro", UsuarioLogin = "otro" }));
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarUsuarioAsync(new Usuario { NombreCompleto = "Otro", UsuarioLogin = "otro" }, "corta1"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarUsuarioAsync(new Usuario { NombreCompleto = "Otro", UsuarioLogin = "ADMIN" }, "Clave12345"));

            // Removing an account deactivates it: the listing below still shows cajero, as
            // inactive.
            await service.EliminarUsuarioAsync(cajero.UsuarioId);
            // The last active account cannot be deactivated.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.EliminarUsuarioAsync(admin.UsuarioId));
            // Saving the last active account with Activo set to false is refused, just as removing
            // it is.
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarUsuarioAsync(new Usuario { UsuarioId = admin.UsuarioId, NombreCompleto = "Administrador", UsuarioLogin = "admin", Activo = false }));
            // The case-insensitive comparison also covers accented letters: josé blocks José.
            await service.GuardarUsuarioAsync(new Usuario { NombreCompleto = "José", UsuarioLogin = "josé" }, "Clave12345");
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarUsuarioAsync(new Usuario { NombreCompleto = "Otro", UsuarioLogin = "José" }, "Clave12345"));
        }

        await using (var context = db.NewContext())
        {
            var service = new AcademicoService(context);
            Assert.Equal(3100m, (await service.ObtenerConfiguracionAsync()).CostoPorCredito);
            Assert.Equal(["admin:True", "cajero:False", "josé:True"], (await service.ObtenerUsuariosAsync()).Select(x => $"{x.UsuarioLogin}:{x.Activo}"));
        }
    }

    [Fact]
    public async Task Pensum_CsvXlsxPdf_ReadAndValidated_ImportStoresPrerequisites()
    {
        using var db = await TestDb.CreateAsync();
        var reader = new PensumImportService(new PensumPdfImportService());

        // All three formats must give the same five items in file order; FIS-210's missing credits
        // read as 0 and mark that row invalid, while the other four pass.
        foreach (var extension in new[] { ".csv", ".xlsx", ".pdf" })
        {
            var items = await reader.LeerYValidarAsync(EscribirPensum(db.Root, extension));
            Assert.Equal(
                ["1|MAT-110|Calculo Diferencial|4||Correcto", "1|FIS-110|Fisica General|3||Correcto", "2|MAT-210|Calculo Integral|4|MAT-110|Correcto",
                 "3|MAT-310|Ecuaciones Diferenciales|3|MAT-210, FIS-110|Correcto", "2|FIS-210|Fisica Moderna|0||Créditos inválidos"],
                items.Select(x => $"{x.Semestre}|{x.Codigo}|{x.Materia}|{x.Creditos}|{x.Prerrequisito}|{x.Observacion}"));
        }

        // Only the four valid rows are kept for the import.
        var validos = (await reader.LeerYValidarAsync(EscribirPensum(db.Root, ".csv"))).Where(x => x.EsValido).ToList();
        await using var context = db.NewContext();
        var service = new AcademicoService(context);
        var carreraId = await NuevaCarreraAsync(service, "FIS");

        // The import returns how many subjects it stored.
        Assert.Equal(4, await service.ImportarPensumAsync(validos, carreraId));
        var pensum = await service.ObtenerPensumProfesionalAsync(carreraId);
        // MAT-310's prerequisites come back in a different order from the file's, so the pensum
        // builds this list from the stored links and does not echo the imported text.
        Assert.Equal("FIS-110, MAT-210", pensum.Single(x => x.Codigo == "MAT-310").Prerrequisitos);
        // 14 is 4 + 3 + 4 + 3 from the four imported subjects; FIS-210 was left out.
        Assert.Equal(14, (await service.ObtenerCarrerasAsync()).Single(x => x.CarreraId == carreraId).TotalCreditos);

        // An invalid row, or a prerequisite the career lacks, stops the import with its reason.
        var todos = await reader.LeerYValidarAsync(EscribirPensum(db.Root, ".xlsx"));
        // The XLSX rows include the invalid FIS-210, so the whole import is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ImportarPensumAsync(todos, carreraId));
        var desconocido = new PensumImportItemDto { Semestre = 4, Codigo = "MAT-410", Materia = "Análisis", Creditos = 3, Prerrequisito = "QUI-999" };
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ImportarPensumAsync([desconocido], carreraId));
        Assert.Contains("QUI-999", error.Message);
        // Still four subjects, so neither refused import stored anything.
        Assert.Equal(4, (await service.ObtenerPensumProfesionalAsync(carreraId)).Count);
    }

    [Fact]
    public async Task Pensum_TemplateWrittenAndReadsBackEmpty_UnsupportedFileRefused()
    {
        using var db = await TestDb.CreateAsync();
        var reader = new PensumImportService(new PensumPdfImportService());
        var plantilla = Path.Combine(db.Root, "Plantilla-Pensum-GARVERIA.xlsx");

        // The template is written into the test's folder and then read back by the same reader.
        await reader.CrearPlantillaExcelAsync(plantilla);

        using (var workbook = new XLWorkbook(plantilla))
            Assert.Equal(Header, Enumerable.Range(1, 5).Select(c => workbook.Worksheet(1).Cell(1, c).GetString()));
        // The template holds only the header, so reading it gives no items and no error.
        Assert.Empty(await reader.LeerYValidarAsync(plantilla));

        var otro = Path.Combine(db.Root, "pensum.txt");
        File.WriteAllText(otro, "x");
        // A .txt file is refused outright.
        await Assert.ThrowsAsync<InvalidOperationException>(() => reader.LeerYValidarAsync(otro));
    }

    [Fact]
    public async Task RutaAcademica_ListsSubjectsAndWhatCanBeTakenNext()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new AcademicoService(context);
        var carreraId = await NuevaCarreraAsync(service, "DER");
        var intro = await NuevaMateriaAsync(service, carreraId, "DER-101", 1);
        await NuevaMateriaAsync(service, carreraId, "DER-102", 1);
        var civil = await NuevaMateriaAsync(service, carreraId, "DER-201", 2);
        // Four subjects of 3 credits each, 12 in all; DER-201 needs DER-101 and DER-301 needs
        // DER-201.
        var penal = await NuevaMateriaAsync(service, carreraId, "DER-301", 3);
        await service.GuardarPrerrequisitosMateriaAsync(civil.MateriaId, [intro.MateriaId]);
        await service.GuardarPrerrequisitosMateriaAsync(penal.MateriaId, [civil.MateriaId]);
        var estudiante = await NuevoEstudianteAsync(service, carreraId);
        // The approved record is added straight through the context, in the first listed period,
        // and saved before the route is read.
        context.HistorialMaterias.Add(new HistorialMateria { EstudianteId = estudiante.EstudianteId, MateriaId = intro.MateriaId, PeriodoAcademicoId = (await service.ObtenerPeriodosAsync()).First().PeriodoAcademicoId, Estado = "Aprobada", Creditos = 3 });
        await context.SaveChangesAsync();

        await using var rutaContext = db.NewContext();
        // The route is read through a new context, so it sees only the stored history; no student
        // is passed in, yet TienePerfil shows that a student was found.
        var ruta = await new RutaAcademicaService(rutaContext).ObtenerRutaAsync(limiteCreditos: 6);

        Assert.True(ruta.TienePerfil);
        // DER-102 has no prerequisites and DER-201's only one is approved, so both are available;
        // DER-301 still waits on DER-201.
        Assert.Equal(["DER-101:Aprobada", "DER-102:Disponible", "DER-201:Disponible", "DER-301:Bloqueada"], ruta.Materias.Select(x => $"{x.Codigo}:{x.Estado}"));
        Assert.Equal("DER-201", ruta.Materias.Single(x => x.Codigo == "DER-301").PrerrequisitosPendientes);
        // With a 6-credit limit, both available 3-credit subjects fit.
        Assert.Equal(["DER-102", "DER-201"], ruta.Recomendadas.Select(x => x.Codigo));
        // Progress is 3 approved credits out of 12, which is 25 percent; the next subject is the
        // first recommended one.
        Assert.Equal(("DER-102", 6, 3, 25.0m), (ruta.ProximaMateriaCodigo, ruta.CreditosRecomendados, ruta.CreditosAprobados, ruta.ProgresoPorcentaje));
    }
}
