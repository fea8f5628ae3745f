/*
 * Covers the personal workspace, diagnostics, grading, academic documents, backups and
 * localisation, each test starting from its own fresh test database. Grading tests share
 * SeedEnrolledStudentAsync, which gives a student one history row per subject of the seeded
 * career, and StateAsync, which rereads a row through a new context. Services run on the test's
 * own context, and checks of stored state open a new context so they bypass the tracked entities.
 * Backups go to the folders named by BackupStoragePaths, and restores are staged and refused
 * without touching the live database.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Data.Runtime;
using GarveRia.Services.DTOs;
using GarveRia.Services.Implementations;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GarveRia.Tests;

public class PersonalTests
{
    /// <summary>
    /// The session has to be started for grade changes; a bare UserSessionContext is used elsewhere
    /// as the signed-out case.
    /// </summary>
    private static UserSessionContext SignedIn()
    {
        var session = new UserSessionContext();
        session.Start(1, "admin", "Administradora");
        return session;
    }

    /// <summary>A student of the seeded career enrolled ("Inscrita") in the active period in every seeded subject.</summary>
    private static async Task<(Estudiante Student, Dictionary<string, int> HistoryIds)> SeedEnrolledStudentAsync(AppDbContext context)
    {
        // The first career by id, with its active period, is the one the seeded subjects ESP-101,
        // INF-101 and MAT-101 belong to.
        var carrera = await context.Carreras.OrderBy(x => x.CarreraId).FirstAsync();
        var periodo = await context.PeriodosAcademicos.FirstAsync(x => x.Activo);
        var student = new Estudiante { Matricula = "A-1", Nombres = "Ana", Apellidos = "Uno", CarreraId = carrera.CarreraId };
        context.Estudiantes.Add(student);
        // Saved before the history rows are built, because they need the student's generated id.
        await context.SaveChangesAsync();
        var rows = await context.Materias.Where(x => x.CarreraId == carrera.CarreraId)
            .Select(x => new HistorialMateria { EstudianteId = student.EstudianteId, MateriaId = x.MateriaId, PeriodoAcademicoId = periodo.PeriodoAcademicoId })
            .ToListAsync();
        context.HistorialMaterias.AddRange(rows);
        await context.SaveChangesAsync();
        // Keyed by subject code so tests can write ids["ESP-101"]; ToDictionaryAsync throws if two
        // rows share a code.
        var ids = await context.HistorialMaterias.Include(x => x.Materia).Where(x => x.EstudianteId == student.EstudianteId)
            .ToDictionaryAsync(x => x.Materia!.Codigo, x => x.HistorialMateriaId);
        return (student, ids);
    }

    [Fact]
    public async Task Workspace_EmptyProfileThenSavedStudentFeedsDashboardCareerSemestersAndFinances()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new PersonalWorkspaceService(context, new RutaAcademicaService(context));

        // A fresh database has no personal student, so the profile, the stored id and the
        // dashboard all report that nothing exists yet.
        Assert.False((await service.ObtenerPerfilAsync()).Existe);
        Assert.Null(await service.ObtenerEstudiantePersonalIdAsync());
        Assert.False((await service.ObtenerDashboardAsync()).TienePerfil);

        var career = Assert.Single(await service.ObtenerCarrerasAsync());
        // The matrícula is given padded and lower-case; the saved profile returns it as "A-1",
        // trimmed and upper-cased.
        var profile = new PersonalProfileSaveDto { Matricula = " a-1 ", Nombres = "Ana", Apellidos = "Uno", CarreraId = career.Id, FechaIngreso = DateTime.Today };
        var saved = await service.GuardarPerfilAsync(profile);
        Assert.True(saved.Existe);
        Assert.Equal(("A-1", "Carrera general"), (saved.Matricula, saved.Carrera));
        // Saving also records the student as the personal profile in the single settings row.
        Assert.Equal(saved.EstudianteId, (await context.ConfiguracionesSistema.AsNoTracking().SingleAsync()).PerfilPersonalEstudianteId);
        Assert.Equal(saved.EstudianteId, await service.ObtenerEstudiantePersonalIdAsync());

        // ESP-101 (3 cr) passed with 12 quality points, MAT-101 (4 cr) in course this period,
        // one invoice of 10,000 due in 10 days with 4,000 paid.
        var periodo = await context.PeriodosAcademicos.FirstAsync(x => x.Activo);
        var materias = await context.Materias.ToDictionaryAsync(x => x.Codigo, x => x.MateriaId);
        context.HistorialMaterias.AddRange(
            new HistorialMateria { EstudianteId = saved.EstudianteId, MateriaId = materias["ESP-101"], PeriodoAcademicoId = periodo.PeriodoAcademicoId, Estado = "Aprobada", Creditos = 3, PuntosCalidad = 12m, Calificacion = 95m },
            new HistorialMateria { EstudianteId = saved.EstudianteId, MateriaId = materias["MAT-101"], PeriodoAcademicoId = periodo.PeriodoAcademicoId, Estado = "Inscrita", Creditos = 4 });
        // The payment below is added directly rather than through a service, so the balance is set
        // by hand to 10,000 − 4,000 = 6,000 to match it.
        var factura = new Factura { NumeroFactura = "F-1", EstudianteId = saved.EstudianteId, FechaVencimiento = DateTime.Today.AddDays(10), Subtotal = 10000m, Total = 10000m, BalancePendiente = 6000m };
        context.Facturas.Add(factura);
        await context.SaveChangesAsync();
        context.Pagos.Add(new Pago { FacturaId = factura.FacturaId, NumeroRecibo = "R-1", Monto = 4000m });
        await context.SaveChangesAsync();

        var dashboard = await service.ObtenerDashboardAsync();
        // MAT-101 is the one subject in course (4 credits); ESP-101 gives 3 approved credits; 3 of
        // the career's 10 credits is 30.0%.
        Assert.Equal((true, "Ana", 1, 4, 3, 10, 30.0m), (dashboard.TienePerfil, dashboard.Nombre, dashboard.MateriasActuales, dashboard.CreditosActuales, dashboard.CreditosAprobados, dashboard.CreditosTotales, dashboard.ProgresoPorcentaje));
        Assert.Equal((6000m, DateTime.Today.AddDays(10), 6000m, "Factura F-1"), (dashboard.BalancePendiente, dashboard.ProximoVencimiento, dashboard.ProximoMonto, dashboard.ProximoConcepto));
        Assert.Equal("MAT-101", Assert.Single(dashboard.Materias).Codigo);
        // INF-101 is suggested next, being the only seeded subject neither passed nor in course.
        Assert.Equal("INF-101", dashboard.ProximaMateriaCodigo);

        var carrera = await service.ObtenerCarreraAsync();
        Assert.Equal((3, 1, 3, 10), (carrera.MateriasTotales, carrera.MateriasAprobadas, carrera.CreditosAprobados, carrera.CreditosTotales));
        // Sorted by code: ESP-101 passed, INF-101 not yet taken, MAT-101 in course.
        Assert.Equal(["Aprobada", "Pendiente", "En curso"], carrera.Materias.OrderBy(x => x.Codigo).Select(x => x.Estado).ToArray());

        var semestres = await service.ObtenerSemestresAsync();
        var semestre = Assert.Single(semestres.Semestres);
        // Both rows fall in the one active period, so there is a single semester with 2 subjects
        // and 3 + 4 = 7 credits; its index 12 / 3 = 4.00 counts only the graded subject.
        Assert.Equal(("Actual", 2, 7, 4.00m), (semestre.Estado, semestre.Materias, semestre.Creditos, semestre.Indice));
        Assert.Equal("MAT-101", Assert.Single(semestres.MateriasActualesDetalle).Codigo);

        var finanzas = await service.ObtenerFinanzasAsync();
        Assert.Equal((10000m, 4000m, 6000m, 1, "Factura F-1"), (finanzas.TotalFacturado, finanzas.TotalPagado, finanzas.BalancePendiente, finanzas.FacturasPendientes, finanzas.ProximoConcepto));
        // The invoice shows as a charge and the payment as a payment; sorting keeps the check
        // independent of date order.
        Assert.Equal(["Cargo", "Pago"], finanzas.MovimientosRecientes.Select(x => x.Tipo).Order().ToArray());

        // An agreement in arrears ("Mora") still counts: its overdue instalment is the next due.
        context.AcuerdosPago.Add(new AcuerdoPago { NumeroAcuerdo = "AC-1", EstudianteId = saved.EstudianteId, FacturaId = factura.FacturaId, Estado = "Mora",
            Cuotas = { new AcuerdoPagoCuota { NumeroCuota = 1, FechaVencimiento = DateTime.Today.AddDays(-3), Monto = 2000m, Estado = "Vencida" } } });
        await context.SaveChangesAsync();
        // The overdue instalment takes over as the next item due, even though the agreement is in
        // arrears rather than current.
        Assert.Equal("Cuota 1 de acuerdo", (await service.ObtenerFinanzasAsync()).ProximoConcepto);
    }

    [Fact]
    public async Task Workspace_ProfileRefusesEmptyNameInactiveCareerAndTakenMatricula()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new PersonalWorkspaceService(context, new RutaAcademicaService(context));
        var carreraId = (await service.ObtenerCarrerasAsync())[0].Id;
        PersonalProfileSaveDto Profile(string matricula, string nombres, int career) =>
            new() { Matricula = matricula, Nombres = nombres, Apellidos = "Uno", CarreraId = career, FechaIngreso = DateTime.Today };

        // A name of spaces only is refused with this exact message.
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarPerfilAsync(Profile("A-1", "  ", carreraId)));
        Assert.Equal("Indica tu nombre.", empty.Message);
        // A career id that does not exist is refused, and neither refusal leaves a student behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarPerfilAsync(Profile("A-1", "Ana", carreraId + 99)));
        Assert.False(await context.Estudiantes.AnyAsync());

        context.Estudiantes.Add(new Estudiante { Matricula = "B-2", Nombres = "Beto", Apellidos = "Dos", CarreraId = carreraId });
        await context.SaveChangesAsync();
        // The existing student becomes the personal profile, so a new matrícula held by nobody
        // else updates it, while one taken by another student is refused.
        var updated = await service.GuardarPerfilAsync(Profile("C-3", "Beto", carreraId));
        // The only student, B-2, is taken as the profile and renamed to C-3, so the count stays at
        // 1.
        Assert.Equal(("C-3", 1), (updated.Matricula, await context.Estudiantes.CountAsync()));
        context.Estudiantes.Add(new Estudiante { Matricula = "D-4", Nombres = "Dora", Apellidos = "Cuatro", CarreraId = carreraId });
        await context.SaveChangesAsync();
        // D-4 belongs to Dora, so saving it for the profile student is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarPerfilAsync(Profile("D-4", "Beto", carreraId)));
    }

    [Fact]
    public async Task Diagnostics_FreshDatabasePassesEveryCheck_PrerequisiteCycleIsAnError()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new ProductionDiagnosticsService(context, new PersonalBackupService(context), new RutaAcademicaService(context));

        var report = await service.RunAsync();
        // The message lists every item, so a failure shows which area did not pass.
        Assert.True(report.IsProductionReady, string.Join("; ", report.Items.Select(x => $"{x.Area}: {x.Status} {x.Detail}")));
        Assert.Equal(0, report.ErrorCount);
        // Exactly these four areas report Correcto on a fresh database.
        Assert.Equal(["Almacenamiento local", "Base de datos", "Integridad SQLite", "Migraciones"],
            report.Items.Where(x => x.Status == "Correcto").Select(x => x.Area).Order().ToArray());

        var carreraId = await context.Carreras.Select(x => x.CarreraId).FirstAsync();
        context.Estudiantes.Add(new Estudiante { Matricula = "A-1", Nombres = "Ana", Apellidos = "Uno", CarreraId = carreraId });
        var ids = await context.Materias.OrderBy(x => x.Codigo).Select(x => x.MateriaId).ToListAsync();
        // The first two subjects by code are made prerequisites of each other, a two-subject
        // cycle.
        context.MateriaPrerrequisitos.AddRange(
            new MateriaPrerrequisito { MateriaId = ids[0], PrerrequisitoMateriaId = ids[1] },
            new MateriaPrerrequisito { MateriaId = ids[1], PrerrequisitoMateriaId = ids[0] });
        await context.SaveChangesAsync();

        var cyclic = await service.RunAsync();
        Assert.False(cyclic.IsProductionReady);
        // The cycle shows up as an error in the Prerrequisitos area, and its detail mentions the
        // cycle.
        Assert.Contains(cyclic.Items, x => x is { Area: "Prerrequisitos", Status: "Error" } && x.Detail.Contains("ciclo"));
    }

    [Fact]
    public async Task Grades_SaveWithScale_RecalculateIndex_SpecialStates_ListAndSummaryFollow()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var (student, ids) = await SeedEnrolledStudentAsync(context);
        var service = new HistorialAcademicoService(context, SignedIn());

        // ESP-101 has 3 credits: 87 is B+, 3.50 x 3 = 10.50 points.
        var first = await service.GuardarCalificacionAsync(new CalificacionGuardarDto { HistorialMateriaId = ids["ESP-101"], Calificacion = 87m });
        Assert.Equal(("Aprobada", "B+", 3.50m, 3), (first.Estado, first.Literal, first.IndiceAcumulado, first.CreditosAprobados));
        // MAT-101 has 4 credits: 65 is D (1.00) and failed; index (10.50 + 4.00) / 7 = 2.07.
        var second = await service.GuardarCalificacionAsync(new CalificacionGuardarDto { HistorialMateriaId = ids["MAT-101"], Calificacion = 65m });
        Assert.Equal(("Reprobada", "D", 2.07m, 3), (second.Estado, second.Literal, second.IndiceAcumulado, second.CreditosAprobados));

        await service.MarcarIncompletaAsync(ids["INF-101"], "Falta el proyecto");
        // An incomplete subject gets the literal I.
        Assert.Equal(("Incompleta", "I"), await StateAsync(db, ids["INF-101"]));
        await service.MarcarRetiradaAsync(ids["INF-101"], "Retiro voluntario");
        // A withdrawn subject gets the literal R.
        Assert.Equal(("Retirada", "R"), await StateAsync(db, ids["INF-101"]));
        await service.RestaurarEnCursoAsync(ids["INF-101"], "Retiro revertido");
        // Restoring clears the literal and puts the subject back in course.
        Assert.Equal(("En curso", ""), await StateAsync(db, ids["INF-101"]));

        var detail = await service.ObtenerDetalleEstudianteAsync(student.EstudianteId);
        Assert.NotNull(detail);
        // CreditosCursados counts only the graded subjects, 3 + 4 = 7; INF-101, back in course,
        // adds nothing.
        Assert.Equal((2.07m, 3, 10, 7), (detail.IndiceAcumulado, detail.CreditosAprobados, detail.TotalCreditosCarrera, detail.CreditosCursados));
        Assert.Equal(10.50m, detail.Materias.Single(x => x.Codigo == "ESP-101").PuntosCalidad);
        // With one period, the period index equals the cumulative 2.07.
        Assert.Equal(2.07m, Assert.Single(detail.Periodos).IndicePeriodo);

        var listed = Assert.Single(await service.BuscarEstudiantesAsync("A-1"));
        // Progress is 3 approved credits of the career's 10, so 30.00%.
        Assert.Equal((2.07m, 3, 10, 30.00m), (listed.IndiceAcumulado, listed.CreditosAprobados, listed.TotalCreditosCarrera, listed.ProgresoPorcentaje));
        var summary = await service.ObtenerResumenGeneralAsync();
        // INF-101 is the one pending grade; one subject passed and one failed; the average over
        // the single student is 2.07.
        Assert.Equal((1, 1, 1, 1, 2.07m), (summary.EstudiantesConHistorial, summary.CalificacionesPendientes, summary.MateriasAprobadas, summary.MateriasReprobadas, summary.IndicePromedio));

        // A stale stored index is rebuilt from the graded rows.
        await context.Estudiantes.ExecuteUpdateAsync(x => x.SetProperty(y => y.IndiceAcademico, 0m));
        await using (var fresh = db.NewContext())
            await new HistorialAcademicoService(fresh, SignedIn()).RecalcularIndicesAsync();
        await using var check = db.NewContext();
        Assert.Equal(2.07m, (await check.Estudiantes.SingleAsync()).IndiceAcademico);
    }

    [Fact]
    public async Task Grades_RefuseUnsignedOutOfRangeShortReasonsUncorrectedFinalsAndWithdrawn()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var (_, ids) = await SeedEnrolledStudentAsync(context);

        // A session that was never started is refused both grading and withdrawal.
        var anonymous = new HistorialAcademicoService(context, new UserSessionContext());
        await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.GuardarCalificacionAsync(new CalificacionGuardarDto { HistorialMateriaId = ids["ESP-101"], Calificacion = 80m }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.MarcarRetiradaAsync(ids["ESP-101"], "Motivo válido"));

        var service = new HistorialAcademicoService(context, SignedIn());
        // 100.01 lies just above the highest accepted grade of 100.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarCalificacionAsync(new CalificacionGuardarDto { HistorialMateriaId = ids["ESP-101"], Calificacion = 100.01m }));
        // " abc " trims to three characters, and "abcd" on the next line has four; both fall below
        // the five-character minimum.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.MarcarRetiradaAsync(ids["ESP-101"], " abc "));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RestaurarEnCursoAsync(ids["ESP-101"], "abcd"));

        // Correcting a final grade needs a reason of five characters.
        await service.GuardarCalificacionAsync(new CalificacionGuardarDto { HistorialMateriaId = ids["ESP-101"], Calificacion = 59m });
        // 59 is a final grade, so changing it needs a reason of at least five characters; "typo"
        // has four.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarCalificacionAsync(new CalificacionGuardarDto { HistorialMateriaId = ids["ESP-101"], Calificacion = 90m, MotivoCorreccion = "typo" }));
        var corrected = await service.GuardarCalificacionAsync(new CalificacionGuardarDto { HistorialMateriaId = ids["ESP-101"], Calificacion = 90m, MotivoCorreccion = "Error de digitación" });
        Assert.Equal(("Aprobada", "A"), (corrected.Estado, corrected.Literal));

        // A withdrawn subject takes no grade until it is restored.
        await service.MarcarRetiradaAsync(ids["MAT-101"], "Retiro voluntario");
        // A withdrawn subject refuses a grade, and the row keeps its Retirada state and R literal.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GuardarCalificacionAsync(new CalificacionGuardarDto { HistorialMateriaId = ids["MAT-101"], Calificacion = 80m }));
        Assert.Equal(("Retirada", "R"), await StateAsync(db, ids["MAT-101"]));
    }

    [Fact]
    public async Task Documents_AcademicRecordAndPeriodReportPdfsAreWrittenAndReadBack()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var (student, ids) = await SeedEnrolledStudentAsync(context);
        var history = new HistorialAcademicoService(context, SignedIn());
        await history.GuardarCalificacionAsync(new CalificacionGuardarDto { HistorialMateriaId = ids["ESP-101"], Calificacion = 87m });
        // Withdrawing MAT-101 leaves ESP-101 the only graded subject, so the period index in the
        // report is its 3.50.
        await history.MarcarRetiradaAsync(ids["MAT-101"], "Retiro voluntario");
        var detail = (await history.ObtenerDetalleEstudianteAsync(student.EstudianteId))!;
        var documents = new HistorialDocumentoService();

        var record = Path.Combine(db.Root, "docs", "record.pdf");
        documents.GenerarRecordAcademicoPdf(detail, record);
        var text = PdfText(record);
        // The grade is checked in the current culture's N2 format, because the PDF prints it that
        // way.
        foreach (var expected in new[] { "Récord académico", "Ana Uno", "ESP-101", "B+", 87m.ToString("N2"), "Retirada", "Periodo Actual", "Resumen por período", "Página 1 de 1" })
            Assert.Contains(expected, text);

        var report = Path.Combine(db.Root, "docs", "periodo.pdf");
        var periodoId = detail.Materias[0].PeriodoAcademicoId;
        documents.GenerarReportePeriodoPdf(detail, periodoId, report);
        text = PdfText(report);
        foreach (var expected in new[] { "Reporte de calificaciones", "Período: Periodo Actual", "INF-101", "Índice del período", 3.5m.ToString("N2") })
            Assert.Contains(expected, text);

        // A period the student never took writes nothing.
        var none = Path.Combine(db.Root, "none", "x.pdf");
        // An unknown period throws before anything is written, so the target folder is never
        // created.
        Assert.Throws<InvalidOperationException>(() => documents.GenerarReportePeriodoPdf(detail, periodoId + 99, none));
        Assert.False(Directory.Exists(Path.GetDirectoryName(none)));
    }

    /// <summary>
    /// Joins pages with line breaks but keeps all spacing, so expected strings must appear exactly
    /// as extracted, unlike the whitespace-free match in the finance tests.
    /// </summary>
    private static string PdfText(string path)
    {
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
        return string.Join("\n", pdf.GetPages().Select(page => UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page)));
    }

    /// <summary>
    /// Rereads the row through a new context so the result reflects what was saved, not a tracked
    /// copy.
    /// </summary>
    private static async Task<(string, string)> StateAsync(TestDb db, int historialMateriaId)
    {
        await using var context = db.NewContext();
        var row = await context.HistorialMaterias.SingleAsync(x => x.HistorialMateriaId == historialMateriaId);
        return (row.Estado, row.CalificacionLiteral);
    }

    [Fact]
    public async Task Backup_WritesZipWithManifestAndDatabaseHash_AndStatusShowsIt()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new PersonalBackupService(context);

        // The target is given without an extension, and the service adds .ucbackup to it.
        var result = await service.CreateBackupAsync(Path.Combine(BackupStoragePaths.BackupDirectory, "mio"));
        Assert.True(result.Success, result.Message);
        Assert.Equal(Path.Combine(BackupStoragePaths.BackupDirectory, "mio.ucbackup"), result.FilePath);

        using (var zip = ZipFile.OpenRead(result.FilePath))
        {
            using var manifest = JsonDocument.Parse(zip.GetEntry("manifest.json")!.Open());
            Assert.Equal("GARVERIA", manifest.RootElement.GetProperty("Product").GetString());
            Assert.Equal("SQLite", manifest.RootElement.GetProperty("Provider").GetString());
            await using var database = zip.GetEntry("database/garveria.db")!.Open();
            // The manifest stores the SHA-256 of the packed database as hex, matching the
            // upper-case form that Convert.ToHexString produces.
            Assert.Equal(Convert.ToHexString(await SHA256.HashDataAsync(database)), manifest.RootElement.GetProperty("DatabaseSha256").GetString());
            Assert.NotNull(zip.GetEntry("LEEME.txt"));
        }

        var status = await service.GetStatusAsync();
        // The status counts the one backup, points at the test database file, and takes its
        // last-backup time from the package's write time.
        Assert.Equal((1, true, db.DbPath), (status.BackupCount, status.BackupAvailable, status.DatabaseLocation));
        Assert.Equal(File.GetLastWriteTimeUtc(result.FilePath), status.LastBackupUtc);
    }

    [Fact]
    public async Task AutomaticBackup_TakenOncePerIntervalAndPrunedToFive()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new PersonalBackupService(context);
        var folder = BackupStoragePaths.AutomaticBackupDirectory;

        // Calling twice in a row still leaves one package, because the second call falls inside
        // the interval.
        await service.EnsureAutomaticBackupAsync();
        await service.EnsureAutomaticBackupAsync();
        var first = Assert.Single(Directory.GetFiles(folder, "*.ucbackup"));

        // Six older packages, the newest 8 days old: the next start takes a new one and keeps five.
        for (int i = 0; i < 6; i++)
        {
            // Write times run from 8 days old (the 20200101 name, i = 0) to 13 days old (20200106,
            // i = 5).
            var old = Path.Combine(folder, $"GARVERIA-Automatico-2020010{i + 1}-000000.ucbackup");
            File.Copy(first, old);
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-8 - i));
        }
        // With the real package gone, the newest one is 8 days old, which is old enough to trigger
        // a new automatic backup.
        File.Delete(first);
        await service.EnsureAutomaticBackupAsync();

        var kept = Directory.GetFiles(folder, "*.ucbackup").Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(5, kept.Length);
        // Seven packages exist after the new one; keeping five drops the two oldest by write time,
        // the 20200105 and 20200106 names.
        Assert.DoesNotContain("GARVERIA-Automatico-20200105-000000.ucbackup", kept);
        Assert.DoesNotContain("GARVERIA-Automatico-20200106-000000.ucbackup", kept);
        Assert.Contains(kept, x => !x!.StartsWith("GARVERIA-Automatico-2020"));
    }

    [Fact]
    public async Task Restore_RefusesDamagedAndForeign_AndWithoutDpapiEndsInItsMessageLeavingDatabase()
    {
        using var db = await TestDb.CreateAsync();
        await using var context = db.NewContext();
        var service = new PersonalBackupService(context);
        var valid = (await service.CreateBackupAsync(Path.Combine(db.Root, "valid.ucbackup"))).FilePath;

        var damaged = Path.Combine(db.Root, "damaged.ucbackup");
        File.Copy(valid, damaged);
        using (var zip = ZipFile.Open(damaged, ZipArchiveMode.Update))
        {
            var bytes = new MemoryStream();
            using (var entry = zip.GetEntry("database/garveria.db")!.Open()) entry.CopyTo(bytes);
            zip.GetEntry("database/garveria.db")!.Delete();
            var altered = bytes.ToArray();
            // Flipping every bit of the last byte changes the database content, so its hash no
            // longer matches the manifest.
            altered[^1] ^= 0xFF;
            using var write = zip.CreateEntry("database/garveria.db").Open();
            write.Write(altered);
        }
        var foreign = Path.Combine(db.Root, "foreign.ucbackup");
        File.Copy(valid, foreign);
        using (var zip = ZipFile.Open(foreign, ZipArchiveMode.Update))
        {
            zip.GetEntry("manifest.json")!.Delete();
            using var write = new StreamWriter(zip.CreateEntry("manifest.json").Open());
            // Only the product name differs from a valid manifest, which is enough for the package
            // to be refused as foreign.
            write.Write("""{"Product":"OTRO","FormatVersion":"1","Provider":"SQLite","DatabaseSha256":"00"}""");
        }
        var garbage = Path.Combine(db.Root, "garbage.ucbackup");
        File.WriteAllText(garbage, "no es un zip");

        var refusals = new[] { damaged, foreign, garbage, Path.Combine(db.Root, "missing.ucbackup") };
        foreach (var path in refusals)
        {
            var refused = await service.ValidateAndStageRestoreAsync(path);
            // Every bad input, whether damaged, foreign, not a zip, or missing, must fail without
            // asking for a restart.
            Assert.False(refused.Success || refused.RestartRequired, path);
        }
        Assert.Contains("integridad", (await service.ValidateAndStageRestoreAsync(damaged)).Message);
        Assert.Contains("no pertenece a GARVERIA", (await service.ValidateAndStageRestoreAsync(foreign)).Message);

        // Data written after the backup must survive a restore that cannot be staged.
        var carreraId = await context.Carreras.Select(x => x.CarreraId).FirstAsync();
        context.Estudiantes.Add(new Estudiante { Matricula = "DESPUES", Nombres = "Ana", Apellidos = "Uno", CarreraId = carreraId });
        await context.SaveChangesAsync();

        // On Windows this assertion fails the test, because the branch covered here is the one
        // taken without DPAPI.
        Assert.False(OperatingSystem.IsWindows(), "This test covers the branch without Windows DPAPI.");
        var staged = await service.ValidateAndStageRestoreAsync(valid);
        Assert.False(staged.Success || staged.RestartRequired);
        Assert.Contains("Windows DPAPI", staged.Message);
        // A refused restore leaves no pending-restore file, so the next start will not replace the
        // database.
        Assert.False(File.Exists(BackupStoragePaths.PendingRestorePath));
        await using var check = db.NewContext();
        Assert.True(await check.Estudiantes.AnyAsync(x => x.Matricula == "DESPUES"));
    }

    [Fact]
    public void Languages_EnglishTranslatesKeys_UnknownCodeFallsBackToSpanish()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            var service = new LocalizationService();
            var changes = 0;
            service.LanguageChanged += (_, _) => changes++;

            // "en-US" is reduced to the language "en"; the keys Dashboard and Ajustes translate to
            // Home and Settings.
            service.SetLanguage("en-US");
            Assert.Equal(("en", "Home", "Settings"), (service.CurrentLanguage, service.T("Dashboard"), service.T("Ajustes")));
            // An unsupported code falls back to Spanish, and this switch also raises
            // LanguageChanged, giving 2 changes in total.
            service.SetLanguage("de");
            Assert.Equal(("es", "Inicio"), (service.CurrentLanguage, service.T("Dashboard")));
            Assert.Equal(2, changes);
        }
        finally
        {
            // The process-wide defaults are cleared and the captured culture is put back, so
            // whatever culture a language switch set does not carry into other tests.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
            CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = culture;
        }
    }
}
