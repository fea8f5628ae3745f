/*
 * Integration tests that run the credit, scholarship and collections services against a database
 * from TestDb. They check state changes, money arithmetic and the PDF and Excel files the services
 * write. Each test builds a World first: a signed-in administrator, a student whose enrolment
 * produced an invoice, and an open cash session. Services come from World factory methods, each on
 * a new context that World disposes at the end. Elapsed time is simulated by editing rows
 * directly, and later reads use fresh services or no-tracking queries so they see what was saved.
 */
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Data.Runtime;
using GarveRia.Security.Services;
using GarveRia.Services.DTOs;
using GarveRia.Services.Implementations;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Xunit;

namespace GarveRia.Tests;

/// <summary>
/// Every test builds its own World and releases it through await using, so contexts and the
/// database are disposed even when an assertion fails.
/// </summary>
public class CreditoBecaCobranzaTests
{
    /// <summary>
    /// A prepared database with a signed-in administrator, an open cash session and a student whose
    /// 10,000 invoice comes from an enrolment. Each service gets its own context, as App's transient
    /// registrations do.
    /// </summary>
    private sealed class World : IAsyncDisposable
    {
        /// <summary>
        /// Contexts handed to services are kept here, because the services do not dispose them;
        /// DisposeAsync closes them. Contexts opened by ExecuteAsync and InvoiceAsync are not
        /// added, since those methods dispose their own.
        /// </summary>
        private readonly List<AppDbContext> _contexts = [];
        /// <summary>
        /// Assigned once, in the object initializer inside CreateAsync; the null! only satisfies
        /// nullable analysis until then.
        /// </summary>
        public TestDb Db { get; private set; } = null!;
        /// <summary>
        /// One session shared by every service this World builds. It is started with the
        /// administrator's login, so recorded actions name "Ana Admin", as the contact test
        /// expects.
        /// </summary>
        public UserSessionContext Session { get; } = new();
        public int EstudianteId { get; private set; }
        public int FacturaId { get; private set; }
        public string NumeroFactura { get; private set; } = string.Empty;

        /// <summary>
        /// Setup runs in a fixed order: administrator, login, catalogue and student, enrolment,
        /// then cash session. Later steps need the ids and session produced by earlier ones.
        /// </summary>
        public static async Task<World> CreateAsync()
        {
            var world = new World { Db = await TestDb.CreateAsync() };
            // This context is used only for the administrator and the seed rows, and is disposed
            // when CreateAsync returns.
            await using var context = world.Db.NewContext();
            var auth = new AuthService(context);
            await auth.CreateInitialAdministratorAsync("Ana Admin", "admin", "Clave-Segura-2025");
            var login = await auth.LoginAsync("admin", "Clave-Segura-2025");
            // The ! and .Value throw if the login returned no user id, so a failed login stops
            // setup here.
            world.Session.Start(login.UserId!.Value, login.UserName, login.FullName);

            // The catalogue is seeded; the invoice comes from an enrolment: 4 credits at 2,500.
            var carrera = new Carrera { Codigo = "ADM", Nombre = "Administración", TotalCreditos = 4 };
            // Carrera is not added separately: adding the Materia and the Estudiante through EF
            // Core also tracks the Carrera they both reference, so it is inserted once and shared.
            var materia = new Materia { Codigo = "ADM-101", Nombre = "Contabilidad I", Creditos = 4, Carrera = carrera, SemestreRecomendado = 1 };
            var student = new Estudiante { Matricula = "2025-0001", Nombres = "Beto", Apellidos = "Pérez", Documento = "001-1234567-8", Telefono = "809-555-0101", Email = "beto@example.com", Carrera = carrera };
            context.AddRange(materia, student);
            // Saving here fills in the generated EstudianteId and MateriaId that the enrolment
            // calls below need.
            await context.SaveChangesAsync();
            var inscripciones = new InscripcionService(world.NewContext());
            // PrepararAsync supplies the academic period that CrearAsync needs for the enrolment.
            var preparacion = await inscripciones.PrepararAsync(student.EstudianteId);
            // The enrolment produces the invoice. Its id and number are kept for the tests, which
            // never create an invoice themselves.
            var inscripcion = await inscripciones.CrearAsync(new InscripcionCrearDto { EstudianteId = student.EstudianteId, PeriodoAcademicoId = preparacion.PeriodoAcademicoId, MateriaIds = [materia.MateriaId] });
            // The cash session is opened once here, before any test records a payment.
            await world.Finanzas().AbrirCajaAsync(new CajaAperturaDto { MontoInicial = 0 });
            world.EstudianteId = student.EstudianteId;
            world.FacturaId = inscripcion.FacturaId;
            world.NumeroFactura = inscripcion.NumeroFactura;
            return world;
        }

        public AppDbContext NewContext()
        {
            var context = Db.NewContext();
            _contexts.Add(context);
            return context;
        }

        /// <summary>
        /// Each call builds a new service on a new context. Two calls to Creditos() therefore share
        /// no tracked entities, and a later read reloads from the database.
        /// </summary>
        public FinanzasService Finanzas() => new(NewContext(), Session);
        public CreditoService Creditos() => new(NewContext(), Session);
        public BecaService Becas() => new(NewContext(), Session);
        /// <summary>
        /// The collections service gets its own CreditoService, which also has a separate context.
        /// </summary>
        public CobranzaService Cobranza() => new(NewContext(), Session, Creditos());

        /// <summary>
        /// Stands for the passing of time: moves a due date into the past.
        /// </summary>
        public async Task ExecuteAsync(Func<AppDbContext, Task> change)
        {
            // This short-lived context is not registered in _contexts. The delegate edits tracked
            // entities, and SaveChangesAsync afterwards writes them back. The tests use this to
            // push due dates into the past.
            await using var context = Db.NewContext();
            await change(context);
            await context.SaveChangesAsync();
        }

        public async Task<Factura> InvoiceAsync()
        {
            await using var context = Db.NewContext();
            // AsNoTracking on a fresh context returns the stored totals as the services last saved
            // them. SingleAsync throws if the id matches no invoice.
            return await context.Facturas.AsNoTracking().SingleAsync(x => x.FacturaId == FacturaId);
        }

        public async ValueTask DisposeAsync()
        {
            // Service contexts are disposed before the database they point at.
            foreach (var context in _contexts) await context.DisposeAsync();
            Db.Dispose();
        }
    }

    /// <summary>
    /// Shared request: 12 months at 12 % a year, a 3 % monthly late rate, and the first installment
    /// due one month from today.
    /// </summary>
    private static CreditoSolicitudCrearDto Solicitud(int facturaId) => new()
    {
        FacturaId = facturaId, PlazoMeses = 12, TasaInteresAnual = 12m, TasaMoraMensual = 3m, FechaPrimeraCuota = DateTime.Today.AddMonths(1)
    };

    [Fact]
    public async Task Credito_OfferedRequestedApprovedPaidInOrderVoided_AndDocumentsWritten()
    {
        await using var w = await World.CreateAsync();

        // Before any request, exactly one invoice is offered, with its whole 10,000 balance
        // available.
        var offered = Assert.Single(await w.Creditos().ObtenerFacturasDisponiblesAsync());
        Assert.Equal((w.FacturaId, 10000m), (offered.FacturaId, offered.BalanceDisponible));

        var created = await w.Creditos().CrearSolicitudAsync(Solicitud(w.FacturaId));
        Assert.Equal("Solicitado", created.Estado);
        // Once a request exists, the invoice is no longer offered, so it cannot be financed twice.
        Assert.Empty(await w.Creditos().ObtenerFacturasDisponiblesAsync());

        await w.Creditos().AprobarAsync(created.CreditoEstudiantilId);
        var credit = (await w.Creditos().ObtenerDetalleAsync(created.CreditoEstudiantilId))!;
        Assert.Equal("Activo", credit.Estado);
        // Approval builds the schedule. Capital across the 12 installments adds up to exactly the
        // financed 10,000, so any rounding is absorbed somewhere in the installments.
        Assert.Equal(12, credit.Cuotas.Count);
        Assert.Equal(10000m, credit.Cuotas.Sum(x => x.Capital));
        Assert.Equal(credit.InteresTotal, credit.Cuotas.Sum(x => x.Interes));
        Assert.True(credit.InteresTotal > 0);
        Assert.Equal(credit.MontoFinanciado + credit.InteresTotal, credit.Cuotas.Sum(x => x.MontoCuota));
        Assert.Equal(credit.MontoTotalCredito, credit.SaldoPendiente);
        // Approval adds the credit's interest to the invoice total.
        Assert.Equal(10000m + credit.InteresTotal, (await w.InvoiceAsync()).Total);

        // Fifteen days after the first due date: 3 % a month on the unpaid installment.
        await w.ExecuteAsync(async c => (await c.CreditoCuotas.SingleAsync(x => x.CreditoEstudiantilId == credit.CreditoEstudiantilId && x.NumeroCuota == 1)).FechaVencimiento = DateTime.Today.AddDays(-15));
        credit = (await w.Creditos().ObtenerDetalleAsync(credit.CreditoEstudiantilId))!;
        var first = credit.Cuotas[0];
        // The late fee is 3 % a month pro-rated by day and rounded to cents. For an installment of
        // 888.49, 888.49 × 0.03 × 15 / 30 = 13.32735, which rounds to 13.33.
        var mora = decimal.Round(first.MontoCuota * 0.03m * 15 / 30, 2, MidpointRounding.AwayFromZero);
        // One overdue installment is enough for the credit to read as Mora.
        Assert.Equal(("Mora", mora), (credit.Estado, first.MoraPendiente));

        // Late fee, then interest, then only 100.00 of capital.
        var saldoAntes = credit.SaldoPendiente;
        // The amount is sized so that installment 1 takes the late fee, then its interest, then
        // exactly 100 of capital. This exposes the allocation order.
        var pago = await w.Creditos().RegistrarPagoAsync(new CreditoPagoRegistrarDto { CreditoEstudiantilId = credit.CreditoEstudiantilId, Monto = mora + first.Interes + 100m, TipoPago = "efectivo" });
        // The whole payment, late fee included, comes off the pending balance reported before the
        // payment.
        Assert.Equal(saldoAntes - pago.Monto, pago.NuevoSaldo);
        credit = (await w.Creditos().ObtenerDetalleAsync(credit.CreditoEstudiantilId))!;
        Assert.Equal((mora, first.Interes, 100m), (credit.Cuotas[0].MoraPagada, credit.Cuotas[0].InteresPagado, credit.Cuotas[0].CapitalPagado));
        // Nothing reaches installment 2, so a partial payment stays on the oldest installment.
        Assert.Equal(0m, credit.Cuotas[1].InteresPagado);
        var applied = Assert.Single(credit.Pagos);
        Assert.Equal(("Aplicado", mora, first.Interes, 100m), (applied.Estado, applied.Mora, applied.Interes, applied.Capital));
        await using (var c = w.Db.NewContext())
            Assert.Equal(pago.Monto, await c.MovimientosCaja.Where(x => x.PagoId == pago.PagoId).SumAsync(x => x.Monto));

        // Voiding needs a reason and should undo every allocation checked below.
        await w.Creditos().AnularPagoAsync(pago.PagoId, "Recibo emitido por error");
        credit = (await w.Creditos().ObtenerDetalleAsync(credit.CreditoEstudiantilId))!;
        Assert.Equal("Anulado", Assert.Single(credit.Pagos).Estado);
        Assert.Equal((0m, 0m, 0m), (credit.Cuotas[0].MoraPagada, credit.Cuotas[0].InteresPagado, credit.Cuotas[0].CapitalPagado));
        Assert.Equal(saldoAntes, credit.SaldoPendiente);
        var invoice = await w.InvoiceAsync();
        // After the void, the invoice is pending again with its balance equal to its total, which
        // still includes the credit interest.
        Assert.Equal(("Pendiente", invoice.Total), (invoice.Estado, invoice.BalancePendiente));

        var documentos = new CreditoDocumentoService();
        var contrato = Path.Combine(w.Db.Root, "Documentos", "contrato.pdf");
        documentos.GenerarContratoPdf(credit, contrato);
        // Amounts are expected in "RD$ {0:N2}" form under the current culture. "Página 1 de 1"
        // shows that the contract fits on a single page.
        AssertPdf(contrato, "Contrato de financiamiento estudiantil", credit.NumeroCredito, "Beto Pérez", "001-1234567-8", w.NumeroFactura, $"RD$ {credit.InteresTotal:N2}", "Página 1 de 1");
        var tabla = Path.Combine(w.Db.Root, "Documentos", "amortizacion.pdf");
        documentos.GenerarTablaAmortizacionPdf(credit, tabla);
        // The table is checked through its last installment's date and amount and the pending
        // balance.
        AssertPdf(tabla, "Tabla de amortización", credit.NumeroCredito, credit.Cuotas[^1].FechaVencimiento.ToString("dd/MM/yyyy"), $"RD$ {credit.Cuotas[^1].MontoCuota:N2}", $"RD$ {credit.SaldoPendiente:N2}");
    }

    [Fact]
    public async Task Credito_RejectedAndCancelledWithReason_AndRulesHold()
    {
        await using var w = await World.CreateAsync();
        var creditos = w.Creditos();

        var rejected = await creditos.CrearSolicitudAsync(Solicitud(w.FacturaId));
        // A padded two-letter reason is refused before the request is rejected with a proper
        // reason.
        await Assert.ThrowsAsync<InvalidOperationException>(() => creditos.RechazarAsync(rejected.CreditoEstudiantilId, " no "));
        await creditos.RechazarAsync(rejected.CreditoEstudiantilId, "Documentación incompleta");
        var detail = (await w.Creditos().ObtenerDetalleAsync(rejected.CreditoEstudiantilId))!;
        Assert.Equal(("Rechazado", "Documentación incompleta"), (detail.Estado, detail.MotivoRechazo));
        // A rejected request cannot be approved afterwards.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Creditos().AprobarAsync(rejected.CreditoEstudiantilId));

        // A rejected request frees the invoice; an approved credit cancelled returns its interest.
        var second = await w.Creditos().CrearSolicitudAsync(Solicitud(w.FacturaId));
        // While a request is open, a second one on the same invoice is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Creditos().CrearSolicitudAsync(Solicitud(w.FacturaId)));
        await w.Creditos().AprobarAsync(second.CreditoEstudiantilId);
        // The test expects this 500 transfer on the newly approved credit to be refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Creditos().RegistrarPagoAsync(new CreditoPagoRegistrarDto { CreditoEstudiantilId = second.CreditoEstudiantilId, Monto = 500m, TipoPago = "Transferencia" }));
        // Cancelling needs a longer reason than "abc".
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Creditos().CancelarAsync(second.CreditoEstudiantilId, "abc"));
        // Fifteen days overdue: the late fee accrues, and leaves the summary with the cancelled credit.
        await w.ExecuteAsync(async c => (await c.CreditoCuotas.SingleAsync(x => x.CreditoEstudiantilId == second.CreditoEstudiantilId && x.NumeroCuota == 1)).FechaVencimiento = DateTime.Today.AddDays(-15));
        // The summary counts the accrued late fee while the credit is still active.
        Assert.True((await w.Creditos().ObtenerResumenAsync()).MoraPendiente > 0);
        await w.Creditos().CancelarAsync(second.CreditoEstudiantilId, "El estudiante pagará de contado");
        detail = (await w.Creditos().ObtenerDetalleAsync(second.CreditoEstudiantilId))!;
        Assert.Equal(("Cancelado", "El estudiante pagará de contado"), (detail.Estado, detail.MotivoCancelacion));
        var invoice = await w.InvoiceAsync();
        // Cancelling removes the interest from the invoice: its total returns to 10,000, and the
        // whole amount is pending.
        Assert.Equal((10000m, 10000m, "Pendiente"), (invoice.Total, invoice.BalancePendiente, invoice.Estado));

        var resumen = await w.Creditos().ObtenerResumenAsync();
        // With the credit cancelled, the summary shows no pending requests, no active credits and
        // no late fees.
        Assert.Equal((0, 0, 0m), (resumen.SolicitudesPendientes, resumen.CreditosActivos, resumen.MoraPendiente));
    }

    [Fact]
    public async Task Beca_ProgramsAssignedApprovedAppliedAndReverted_LimitsHold()
    {
        await using var w = await World.CreateAsync();
        // Percentage programme: 25 % of the invoice. No approval flag is set here, and the
        // assignment below starts as Pendiente.
        var porcentaje = await w.Becas().GuardarProgramaAsync(new BecaProgramaGuardarDto { Nombre = "Beca de excelencia", Modalidad = "Porcentaje", Porcentaje = 25m });
        // Fixed-amount discount of 1,000 that skips approval.
        var fijo = await w.Becas().GuardarProgramaAsync(new BecaProgramaGuardarDto { Nombre = "Descuento hermanos", TipoBeneficio = "Descuento", Modalidad = "Monto fijo", MontoFijo = 1000m, RequiereAprobacion = false });
        Assert.StartsWith($"BEN-{DateTime.Today.Year}-", porcentaje.Codigo);
        var listed = await w.Becas().BuscarProgramasAsync(estado: "Vigentes");
        // Valor holds the percentage for one programme and the fixed amount for the other.
        Assert.Equal([("Beca de excelencia", 25m), ("Descuento hermanos", 1000m)], listed.OrderBy(x => x.Nombre).Select(x => (x.Nombre, x.Valor)));

        // Students are found by document and offered only once per programme.
        var student = Assert.Single(await w.Becas().BuscarEstudiantesAsync("1234567", porcentaje.BecaDescuentoId));
        var asignacion = await w.Becas().CrearAsignacionAsync(new BecaAsignacionCrearDto { BecaDescuentoId = porcentaje.BecaDescuentoId, EstudianteId = student.EstudianteId });
        Assert.Equal("Pendiente", asignacion.Estado);
        Assert.Empty(await w.Becas().BuscarEstudiantesAsync(programaId: porcentaje.BecaDescuentoId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Becas().CrearAsignacionAsync(new BecaAsignacionCrearDto { BecaDescuentoId = porcentaje.BecaDescuentoId, EstudianteId = student.EstudianteId }));
        // A pending assignment has no eligible invoices until it is approved.
        Assert.Empty(await w.Becas().ObtenerFacturasElegiblesAsync(asignacion.BecaAsignacionId));

        await w.Becas().AprobarAsync(asignacion.BecaAsignacionId);
        var elegible = Assert.Single(await w.Becas().ObtenerFacturasElegiblesAsync(asignacion.BecaAsignacionId));
        // 25 % of 10,000 gives the estimated benefit of 2,500.
        Assert.Equal(2500m, elegible.BeneficioEstimado);
        var aplicado = await w.Becas().AplicarAsync(asignacion.BecaAsignacionId, w.FacturaId);
        // The discount reduces both the invoice total and its pending balance: 10,000 − 2,500 =
        // 7,500.
        Assert.Equal((2500m, 7500m, 7500m), (aplicado.MontoAplicado, aplicado.NuevoTotalFactura, aplicado.NuevoBalance));
        Assert.Equal(2500m, (await w.InvoiceAsync()).Descuento);
        // One use per student by default.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Becas().AplicarAsync(asignacion.BecaAsignacionId, w.FacturaId));
        // An assignment whose application is still active cannot be cancelled. The same call
        // succeeds further down, once the application has been reverted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Becas().CancelarAsync(asignacion.BecaAsignacionId, "Ya no aplica"));

        // The fixed amount needs no approval.
        var hermanos = await w.Becas().CrearAsignacionAsync(new BecaAsignacionCrearDto { BecaDescuentoId = fijo.BecaDescuentoId, EstudianteId = student.EstudianteId, MotivoSolicitud = "Hermano inscrito" });
        Assert.Equal("Aprobada", hermanos.Estado);
        // The fixed discount stacks on the first one: 7,500 − 1,000 = 6,500.
        Assert.Equal(6500m, (await w.Becas().AplicarAsync(hermanos.BecaAsignacionId, w.FacturaId)).NuevoBalance);

        // A reversal needs a longer reason than "no".
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Becas().RevertirAplicacionAsync(aplicado.BecaAplicacionId, "no"));
        await w.Becas().RevertirAplicacionAsync(aplicado.BecaAplicacionId, "Aplicada por error");
        var invoice = await w.InvoiceAsync();
        // Reverting gives back the 2,500, leaving only the 1,000 discount on a 9,000 total.
        Assert.Equal((1000m, 9000m, 9000m), (invoice.Descuento, invoice.Total, invoice.BalancePendiente));
        var detalle = (await w.Becas().ObtenerDetalleAsync(asignacion.BecaAsignacionId))!;
        Assert.Equal(("Revertida", "Aplicada por error"), (detalle.Aplicaciones[0].Estado, detalle.Aplicaciones[0].MotivoReversion));

        await w.Becas().CancelarAsync(asignacion.BecaAsignacionId, "Cambio de carrera");
        // After cancellation, the student can be assigned to the same programme again.
        var again = await w.Becas().CrearAsignacionAsync(new BecaAsignacionCrearDto { BecaDescuentoId = porcentaje.BecaDescuentoId, EstudianteId = student.EstudianteId });
        await w.Becas().RechazarAsync(again.BecaAsignacionId, "Índice insuficiente");
        var estados = (await w.Becas().BuscarAsignacionesAsync()).ToDictionary(x => x.BecaAsignacionId, x => x.Estado);
        Assert.Equal(("Cancelada", "Rechazada", "Aprobada"), (estados[asignacion.BecaAsignacionId], estados[again.BecaAsignacionId], estados[hermanos.BecaAsignacionId]));
        var resumen = await w.Becas().ObtenerResumenAsync();
        // The reverted application counts neither as active nor as granted, so only the 1,000
        // discount remains.
        Assert.Equal((2, 1, 1000m), (resumen.ProgramasActivos, resumen.AplicacionesActivas, resumen.TotalOtorgado));
    }

    [Fact]
    public async Task Cobranza_PortfolioAlertsStatementContactAgreement_AndDocumentsWritten()
    {
        await using var w = await World.CreateAsync();
        var programa = await w.Becas().GuardarProgramaAsync(new BecaProgramaGuardarDto { Nombre = "Convenio empresa", TipoBeneficio = "Convenio", Modalidad = "Monto fijo", MontoFijo = 1000m, RequiereAprobacion = false });
        var asignacion = await w.Becas().CrearAsignacionAsync(new BecaAsignacionCrearDto { BecaDescuentoId = programa.BecaDescuentoId, EstudianteId = w.EstudianteId });
        // The 1,000 agreement brings the invoice to 9,000. The payment of 2,000 then leaves 7,000.
        await w.Becas().AplicarAsync(asignacion.BecaAsignacionId, w.FacturaId);
        await w.Finanzas().RegistrarPagoAsync(new PagoRegistrarDto { FacturaId = w.FacturaId, Monto = 2000m });
        // Ten days past due.
        await w.ExecuteAsync(async c => (await c.Facturas.SingleAsync(x => x.FacturaId == w.FacturaId)).FechaVencimiento = DateTime.Today.AddDays(-10));

        // Ten days overdue places the student's single row in the "Mora 1-30" bucket, with all
        // 7,000 counted as overdue.
        var fila = Assert.Single(await w.Cobranza().BuscarCarteraAsync());
        Assert.Equal((w.EstudianteId, 7000m, 7000m, 10, "Mora 1-30"), (fila.EstudianteId, fila.BalancePendiente, fila.BalanceVencido, fila.DiasMoraMaximos, fila.NivelRiesgo));
        Assert.Empty(await w.Cobranza().BuscarCarteraAsync(nivelRiesgo: "Preventivo"));
        var resumen = await w.Cobranza().ObtenerResumenAsync();
        Assert.Equal((7000m, 7000m, 1, 1), (resumen.TotalCartera, resumen.TotalVencido, resumen.EstudiantesConDeuda, resumen.EstudiantesEnMora));
        // A single invoice ten days late raises one alert, at low priority.
        var alerta = Assert.Single(await w.Cobranza().ObtenerAlertasAsync());
        Assert.Equal(("Factura vencida", "Baja", 7000m), (alerta.Tipo, alerta.Prioridad, alerta.Monto));

        var estado = (await w.Cobranza().ObtenerEstadoCuentaAsync(w.EstudianteId))!;
        // The statement lists the charge, the benefit and the payment in that order. It keeps a
        // running balance: 10,000 → 9,000 → 7,000.
        Assert.Equal(["Factura", "Beneficio", "Pago"], estado.Movimientos.Select(x => x.Tipo));
        Assert.Equal([10000m, 9000m, 7000m], estado.Movimientos.Select(x => x.Balance));
        Assert.Equal((10000m, 1000m, 2000m, 7000m), (estado.TotalCargos, estado.TotalBeneficios, estado.TotalPagado, estado.BalancePendiente));

        // This contact has no FacturaId and is refused. The Contacto helper in the last test sets
        // FacturaId and is accepted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Cobranza().RegistrarGestionAsync(new GestionCobranzaCrearDto { EstudianteId = w.EstudianteId, TipoContacto = "Llamada", Resultado = "Contactado", Observaciones = "ok", }));
        var gestion = await w.Cobranza().RegistrarGestionAsync(new GestionCobranzaCrearDto
        {
            EstudianteId = w.EstudianteId, FacturaId = w.FacturaId, TipoContacto = "Llamada", Resultado = "Compromiso de pago",
            FechaCompromisoPago = DateTime.Today.AddDays(5), MontoCompromisoPago = 3000m, Observaciones = "Pagará la próxima semana"
        });
        // The returned contact shows the invoice number and the session user's full name.
        Assert.Equal((w.NumeroFactura, "Ana Admin"), (gestion.Factura, gestion.Usuario));

        var acuerdo = await w.Cobranza().CrearAcuerdoAsync(new AcuerdoPagoCrearDto { EstudianteId = w.EstudianteId, FacturaId = w.FacturaId, FechaPrimeraCuota = DateTime.Today.AddDays(7), Frecuencia = "Mensual", CantidadCuotas = 3 });
        Assert.Equal((7000m, "Activo"), (acuerdo.MontoAcordado, acuerdo.Estado));
        // 7,000 split into 3 gives 2,333.33 twice, and the last installment takes the remaining
        // cent: 7,000 − 4,666.66 = 2,333.34.
        Assert.Equal([2333.33m, 2333.33m, 2333.34m], acuerdo.Cuotas.Select(x => x.Monto));
        // Monthly installments fall on the first date plus one month per installment, so the third
        // is two months after the first.
        Assert.Equal(DateTime.Today.AddDays(7).AddMonths(2), acuerdo.Cuotas[2].FechaVencimiento);
        // The agreement now carries the schedule: the invoice is no longer overdue by its own date.
        Assert.Empty(await w.Cobranza().ObtenerAlertasAsync());
        estado = (await w.Cobranza().ObtenerEstadoCuentaAsync(w.EstudianteId))!;
        // Two entries: the commitment call and one more that appears when the agreement is
        // created. The last test shows the same extra entry.
        Assert.Equal(2, estado.Gestiones.Count);
        Assert.True(Assert.Single(estado.Facturas).TieneAcuerdoActivo);
        // A second agreement on an invoice that already has an active one is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Cobranza().CrearAcuerdoAsync(new AcuerdoPagoCrearDto { EstudianteId = w.EstudianteId, FacturaId = w.FacturaId, FechaPrimeraCuota = DateTime.Today.AddDays(7), CantidadCuotas = 3 }));

        var documentos = new CobranzaDocumentoService();
        var estadoPdf = Path.Combine(w.Db.Root, "Cobranza", "estado.pdf");
        documentos.GenerarEstadoCuentaPdf(estado, estadoPdf);
        // The statement PDF is expected to show the balance after the benefit, the current balance
        // and the "Preventivo" level that the agreement brings.
        AssertPdf(estadoPdf, "Estado de cuenta", "2025-0001", "Beto Pérez", w.NumeroFactura, "Beca, descuento o convenio aplicado", $"RD$ {9000m:N2}", $"RD$ {7000m:N2}", "Preventivo");
        var acuerdoPdf = Path.Combine(w.Db.Root, "Cobranza", "acuerdo.pdf");
        documentos.GenerarAcuerdoPagoPdf(estado, Assert.Single(estado.Acuerdos), acuerdoPdf);
        AssertPdf(acuerdoPdf, "Acuerdo de pago", acuerdo.NumeroAcuerdo, w.NumeroFactura, acuerdo.Cuotas[2].FechaVencimiento.ToString("dd/MM/yyyy"), $"RD$ {2333.34m:N2}");
        var carteraXlsx = Path.Combine(w.Db.Root, "Cobranza", "cartera.xlsx");
        documentos.GenerarCarteraExcel(await w.Cobranza().BuscarCarteraAsync(), carteraXlsx);
        using (var workbook = new XLWorkbook(carteraXlsx))
        {
            var sheet = workbook.Worksheet("Cartera");
            // Row 1 holds the headers and row 2 the student's data. Columns 8, 11 and 15 carry the
            // balance, the risk level and the "Sí" flag.
            Assert.Equal(("Matrícula", "2025-0001", 7000m, "Preventivo", "Sí"), (sheet.Cell(1, 1).GetString(), sheet.Cell(2, 1).GetString(), sheet.Cell(2, 8).GetValue<decimal>(), sheet.Cell(2, 11).GetString(), sheet.Cell(2, 15).GetString()));
            // The third row is empty because the portfolio has one student.
            Assert.True(sheet.Cell(3, 1).IsEmpty());
        }

        // Cancelling an agreement also needs a longer reason than "no".
        await Assert.ThrowsAsync<InvalidOperationException>(() => w.Cobranza().CancelarAcuerdoAsync(acuerdo.AcuerdoPagoId, "no"));
        await w.Cobranza().CancelarAcuerdoAsync(acuerdo.AcuerdoPagoId, "El estudiante pidió financiamiento");
        estado = (await w.Cobranza().ObtenerEstadoCuentaAsync(w.EstudianteId))!;
        Assert.Equal("Cancelado", Assert.Single(estado.Acuerdos).Estado);

        // A commitment whose date has passed raises no alert once the student owes nothing.
        await w.ExecuteAsync(async c =>
        {
            // Every recorded commitment is moved to yesterday so that it counts as missed.
            foreach (var g in await c.GestionesCobranza.ToListAsync()) (g.FechaCompromisoPago, g.MontoCompromisoPago) = (DateTime.Today.AddDays(-1), 3000m);
        });
        Assert.Contains(await w.Cobranza().ObtenerAlertasAsync(), x => x.Tipo == "Compromiso vencido");
        // Paying the remaining 7,000 clears the debt, and with it the missed-commitment alert.
        await w.Finanzas().RegistrarPagoAsync(new PagoRegistrarDto { FacturaId = w.FacturaId, Monto = 7000m });
        Assert.Empty(await w.Cobranza().ObtenerAlertasAsync());
    }

    [Fact]
    public async Task Cobranza_OneServiceForThePageVisit_SavesEveryContactAndAgreement()
    {
        await using var w = await World.CreateAsync();
        // EstadoCuentaPage holds one service, so one context, for the whole visit.
        var cobranza = w.Cobranza();
        GestionCobranzaCrearDto Contacto(string observaciones) => new() { EstudianteId = w.EstudianteId, FacturaId = w.FacturaId, TipoContacto = "Llamada", Resultado = "Contactado", Observaciones = observaciones };

        var primera = await cobranza.RegistrarGestionAsync(Contacto("Primera llamada"));
        var segunda = await cobranza.RegistrarGestionAsync(Contacto("Segunda llamada"));
        Assert.Equal((w.NumeroFactura, "Ana Admin"), (segunda.Factura, segunda.Usuario));
        var acuerdo = await cobranza.CrearAcuerdoAsync(new AcuerdoPagoCrearDto { EstudianteId = w.EstudianteId, FacturaId = w.FacturaId, FechaPrimeraCuota = DateTime.Today.AddDays(7), Frecuencia = "Mensual", CantidadCuotas = 2 });

        var estado = (await w.Cobranza().ObtenerEstadoCuentaAsync(w.EstudianteId))!;
        // Three entries: the two calls and the one added when the agreement is created.
        Assert.Equal(3, estado.Gestiones.Count);
        Assert.Contains(estado.Gestiones, x => x.GestionCobranzaId == primera.GestionCobranzaId && x.Observaciones == "Primera llamada");
        Assert.Equal(acuerdo.AcuerdoPagoId, Assert.Single(estado.Acuerdos).AcuerdoPagoId);
    }

    private static void AssertPdf(string path, params string[] expected)
    {
        using var pdf = PdfDocument.Open(path);
        // Text from every page is joined in content order, so an expected string is found wherever
        // the layout puts it.
        var text = string.Concat(pdf.GetPages().Select(p => ContentOrderTextExtractor.GetText(p)));
        // Whitespace is stripped from both the expected strings and the page text, so line breaks
        // and spacing inside the PDF do not break the match.
        static string Compact(string value) => string.Concat(value.Where(c => !char.IsWhiteSpace(c)));
        Assert.All(expected, x => Assert.Contains(Compact(x), Compact(text)));
    }
}
