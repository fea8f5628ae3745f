/*
 * Drives enrolment, invoicing, cash-desk and PDF services end to end against a prepared test
 * database. Each test builds an Escenario, whose factory methods hand every service its own new
 * context, and whose one signed-in session is shared by the finance services. The usual path is:
 * enrol in two subjects to create a 15,000 invoice, open the cash desk, take or void payments
 * against that invoice, then close the desk or render documents. Assertions read back through
 * fresh contexts, so they check what was saved rather than what a service still tracks.
 */
using GarveRia.Data.Entities;
using GarveRia.Data.Runtime;
using GarveRia.Services.DTOs;
using GarveRia.Services.Implementations;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Xunit;

namespace GarveRia.Tests;

public class InscripcionFinanzasTests
{
    /// <summary>
    /// A prepared database with a signed-in cashier, the seeded active period and settings
    /// (2500 per credit, 24 credits at most), a career whose ISW-201 needs ISW-101, and a student.
    /// </summary>
    private sealed class Escenario : IDisposable
    {
        public required TestDb Db { get; init; }
        public UserSessionContext Session { get; } = new();
        /// <summary>
        /// Identity values copied from the saved entities after the first SaveChangesAsync, so
        /// tests can refer to subjects and the student without querying.
        /// </summary>
        public int EstudianteId, Isw101, Isw102, Isw201;

        public static async Task<Escenario> CreateAsync()
        {
            var db = await TestDb.CreateAsync();
            await using var context = db.NewContext();
            // The password hash is never checked here; the user only has to exist so the session
            // can carry a real id and display name.
            var usuario = new Usuario { NombreCompleto = "Cajera Prueba", UsuarioLogin = "cajera", PasswordHash = "x" };
            var carrera = new Carrera { Codigo = "ISW", Nombre = "Ingeniería de Software", TotalCreditos = 10 };
            var isw101 = new Materia { Codigo = "ISW-101", Nombre = "Programación I", Creditos = 3, Carrera = carrera, SemestreRecomendado = 1 };
            var isw102 = new Materia { Codigo = "ISW-102", Nombre = "Lógica", Creditos = 3, Carrera = carrera, SemestreRecomendado = 1 };
            var isw201 = new Materia { Codigo = "ISW-201", Nombre = "Programación II", Creditos = 4, Carrera = carrera, SemestreRecomendado = 2 };
            // The prerequisite is linked through navigation properties, so one SaveChangesAsync
            // inserts the career, the subjects and the link in a valid order.
            isw201.Prerrequisitos.Add(new MateriaPrerrequisito { PrerrequisitoMateria = isw101 });
            var estudiante = new Estudiante { Matricula = "2024-0001", Nombres = "Ana", Apellidos = "Pérez", Documento = "001-1234567-8", Carrera = carrera };
            context.AddRange(usuario, isw101, isw102, isw201, estudiante);
            await context.SaveChangesAsync();

            var escenario = new Escenario
            {
                Db = db, EstudianteId = estudiante.EstudianteId,
                Isw101 = isw101.MateriaId, Isw102 = isw102.MateriaId, Isw201 = isw201.MateriaId
            };
            // The session is started only after saving, because it needs the database-assigned
            // UsuarioId; the cashier name it carries later shows up as AbiertaPor.
            escenario.Session.Start(usuario.UsuarioId, usuario.UsuarioLogin, usuario.NombreCompleto);
            return escenario;
        }

        /// <summary>
        /// A new context per service instance means each call sees what earlier services committed,
        /// not their in-memory state.
        /// </summary>
        public InscripcionService Inscripciones() => new(Db.NewContext());
        public FinanzasService Finanzas() => new(Db.NewContext(), Session);

        /// <summary>Enrols the student in ISW-101 and ISW-102: 6 credits, 15,000 billed.</summary>
        public async Task<InscripcionResultadoDto> InscribirAsync()
        {
            var service = Inscripciones();
            // Preparation is called first to learn the active period id, which CrearAsync requires
            // in the request. Worked total: 3 + 3 credits = 6, and 6 × 2500 = 15,000.
            var preparacion = await service.PrepararAsync(EstudianteId);
            return await service.CrearAsync(new InscripcionCrearDto
            {
                EstudianteId = EstudianteId,
                PeriodoAcademicoId = preparacion.PeriodoAcademicoId,
                MateriaIds = [Isw101, Isw102]
            });
        }

        public void Dispose() => Db.Dispose();
    }

    [Fact]
    public async Task Inscripcion_ListsPreparesCreatesListsSummarisesAndDetails()
    {
        using var e = await Escenario.CreateAsync();
        var service = e.Inscripciones();

        // The padded, lower-case term still finds "Ana", so the search trims and ignores case.
        var elegibles = await service.BuscarEstudiantesAsync(" ana ");
        Assert.False(Assert.Single(elegibles).TieneInscripcionPeriodoActivo);

        var preparacion = await service.PrepararAsync(e.EstudianteId);
        Assert.True(preparacion.PuedeCrear);
        Assert.Equal(24, preparacion.CreditosMaximos);
        Assert.Equal(2500m, preparacion.CostoPorCredito);
        // ISW-201 is listed but blocked because ISW-101 has not been passed; ISW-101 itself has no
        // prerequisite and can be taken.
        var isw201 = preparacion.Materias.Single(x => x.MateriaId == e.Isw201);
        Assert.False(isw201.PuedeInscribir);
        Assert.False(isw201.PrerrequisitosCumplidos);
        Assert.True(preparacion.Materias.Single(x => x.MateriaId == e.Isw101).PuedeInscribir);

        var creada = await e.InscribirAsync();
        Assert.Equal(6, creada.TotalCreditos);
        Assert.Equal(15000m, creada.Total);
        // The invoice number is F-, the current year and month, and a four-digit counter, which
        // starts at 0001 for the first invoice in a fresh database.
        Assert.Matches($"^F-{DateTime.Now:yyyyMM}-0001$", creada.NumeroFactura);
        await using (var context = e.Db.NewContext())
        {
            var factura = await context.Facturas.SingleAsync(x => x.FacturaId == creada.FacturaId);
            // A new invoice is fully unpaid: the pending balance equals the total, and the invoice
            // points back to the enrolment it bills.
            Assert.Equal((15000m, 15000m, "Pendiente", creada.InscripcionId), (factura.Total, factura.BalancePendiente, factura.Estado, factura.InscripcionId!.Value));
        }

        var lista = Assert.Single(await service.ObtenerInscripcionesAsync("2024-0001", "Todos"));
        Assert.Equal((2, 15000m, 15000m, creada.NumeroFactura), (lista.TotalMaterias, lista.TotalFacturado, lista.BalancePendiente, lista.NumeroFactura));

        var resumen = await service.ObtenerResumenProfesionalAsync();
        // One enrolment for one student with 6 credits, so every count in the summary is 1 and the
        // billed total is the single 15,000 invoice.
        Assert.Equal((1, 1, 6, 15000m), (resumen.InscripcionesActivas, resumen.EstudiantesInscritos, resumen.CreditosInscritos, resumen.TotalFacturado));

        var detalle = await service.ObtenerDetalleAsync(creada.InscripcionId);
        Assert.Equal(("001-1234567-8", creada.NumeroFactura, creada.FacturaId), (detalle.Documento, detalle.NumeroFactura, detalle.FacturaId));
        Assert.Equal((15000m, 15000m, 15000m), (detalle.Subtotal, detalle.Total, detalle.BalancePendiente));
        Assert.NotEqual(default, detalle.PeriodoFin);
        Assert.Equal(["ISW-101", "ISW-102"], detalle.Materias.Select(x => x.Codigo));
        // PuedeAnular is true while no payment has been applied; the next test shows it turning
        // false after a payment.
        Assert.True(detalle.PuedeAnular);

        // A null term returns every student; after enrolling, the same student now reports an
        // enrolment in the active period.
        Assert.True(Assert.Single(await service.BuscarEstudiantesAsync(null), x => x.EstudianteId == e.EstudianteId).TieneInscripcionPeriodoActivo);
    }

    [Fact]
    public async Task Inscripcion_RefusesMissingPrerequisiteAndVoidWithPayment()
    {
        using var e = await Escenario.CreateAsync();
        var service = e.Inscripciones();
        var periodoId = (await service.PrepararAsync(e.EstudianteId)).PeriodoAcademicoId;

        // Enrolling in ISW-201 alone is refused, and the message names the missing prerequisite
        // ISW-101.
        var sinRequisito = await Assert.ThrowsAsync<InvalidOperationException>(() => service.CrearAsync(
            new InscripcionCrearDto { EstudianteId = e.EstudianteId, PeriodoAcademicoId = periodoId, MateriaIds = [e.Isw201] }));
        Assert.Contains("ISW-101", sinRequisito.Message);

        var creada = await e.InscribirAsync();
        var finanzas = e.Finanzas();
        // The cash desk must be open before any payment is taken; the starting fund of 0 does not
        // affect this test.
        await finanzas.AbrirCajaAsync(new CajaAperturaDto { MontoInicial = 0 });
        var pago = await finanzas.RegistrarPagoAsync(new PagoRegistrarDto { FacturaId = creada.FacturaId, Monto = 1000m });

        // A single applied payment of 1,000 is enough to block voiding the enrolment, both in the
        // detail flag and in AnularInscripcionAsync.
        Assert.False((await service.ObtenerDetalleAsync(creada.InscripcionId)).PuedeAnular);
        await Assert.ThrowsAsync<InvalidOperationException>(() => e.Inscripciones().AnularInscripcionAsync(creada.InscripcionId));

        // Once the payment is voided the enrolment can go, and its invoice with it.
        await finanzas.AnularPagoAsync(pago.PagoId, "Pago duplicado");
        // The payment is voided first; only then does the enrolment void succeed, and it also
        // voids the invoice and every subject-history row of the enrolment.
        await e.Inscripciones().AnularInscripcionAsync(creada.InscripcionId, "Retiro del estudiante");
        await using var context = e.Db.NewContext();
        Assert.Equal("Anulada", (await context.Inscripciones.SingleAsync()).Estado);
        var factura = await context.Facturas.SingleAsync();
        // A voided invoice keeps no pending balance, so the 15,000 no longer counts as owed.
        Assert.Equal(("Anulada", 0m), (factura.Estado, factura.BalancePendiente));
        Assert.All(await context.HistorialMaterias.ToListAsync(), x => Assert.Equal("Anulada", x.Estado));
        // An empty search text with the state Confirmada finds nothing, because the only enrolment
        // is now Anulada.
        Assert.Empty(await e.Inscripciones().ObtenerInscripcionesAsync("", "Confirmada"));
    }

    [Fact]
    public async Task Caja_OpensTakesPaymentsVoidsMovesAndCloses()
    {
        using var e = await Escenario.CreateAsync();
        var creada = await e.InscribirAsync();
        var service = e.Finanzas();

        // Without an open cash session the payment is refused, and the message asks for the desk
        // to be opened.
        var sinCaja = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.RegistrarPagoAsync(new PagoRegistrarDto { FacturaId = creada.FacturaId, Monto = 100m }));
        Assert.Contains("abrir la caja", sinCaja.Message);

        var caja = await service.AbrirCajaAsync(new CajaAperturaDto { MontoInicial = 1000m });
        Assert.Equal(("Abierta", "Cajera Prueba"), (caja.Estado, caja.AbiertaPor));

        var efectivo = await service.RegistrarPagoAsync(new PagoRegistrarDto { FacturaId = creada.FacturaId, Monto = 5000m });
        // Receipt numbers use the current date and a four-digit counter; the first receipt in a
        // fresh database is 0001.
        Assert.Equal($"REC-{DateTime.Now:yyyyMMdd}-0001", efectivo.NumeroRecibo);
        // 15,000 − 5,000 = 10,000 still owed, so the invoice moves to Parcial.
        Assert.Equal(10000m, efectivo.NuevoBalance);
        Assert.Equal("Parcial", (await e.Db.NewContext().Facturas.SingleAsync()).Estado);

        // A non-cash payment needs a reference, which is given here; it clears the remaining
        // 10,000 and the invoice becomes Pagada.
        var transferencia = await service.RegistrarPagoAsync(new PagoRegistrarDto
        {
            FacturaId = creada.FacturaId, Monto = 10000m, TipoPago = "transferencia", Referencia = "TRX-77"
        });
        Assert.Equal(0m, transferencia.NuevoBalance);
        Assert.Equal("Pagada", (await e.Db.NewContext().Facturas.SingleAsync()).Estado);

        // Voiding the transfer returns its 10,000 to the balance and drops the invoice back to
        // Parcial; the payment row stays, marked Anulado.
        await service.AnularPagoAsync(transferencia.PagoId, "Transferencia rechazada");
        var factura = await e.Db.NewContext().Facturas.SingleAsync();
        Assert.Equal((10000m, "Parcial"), (factura.BalancePendiente, factura.Estado));
        Assert.Equal("Anulado", Assert.Single(await service.BuscarPagosAsync(transferencia.NumeroRecibo)).Estado);

        var egreso = await service.RegistrarMovimientoCajaAsync(new MovimientoCajaCrearDto { Tipo = "Egreso", Concepto = "Compra de papel", Monto = 200m });
        // Expenses are stored as negative amounts, so movement totals can be summed directly.
        Assert.Equal(-200m, egreso.Monto);

        // Expected cash: 1000 fund + 5000 cash payment - 200 expense; the voided transfer is not cash.
        var cerrada = await service.CerrarCajaAsync(new CajaCierreDto { CajaSesionId = caja.CajaSesionId, MontoContado = 5700m });
        // Difference = counted − expected = 5,700 − 5,800 = −100; TotalCobrado counts only the
        // 5,000 cash payment that was not voided.
        Assert.Equal(("Cerrada", 5800m, -100m, 5000m), (cerrada.Estado, cerrada.EfectivoEsperado, cerrada.Diferencia, cerrada.TotalCobrado));
        Assert.Null(await service.ObtenerCajaAbiertaAsync());
        // The voided transfer still leaves two movements, its payment and its void, ahead of the
        // expense, in id order.
        Assert.Equal(["Pago", "Pago", "Anulación", "Egreso"], (await service.ObtenerMovimientosCajaAsync(caja.CajaSesionId)).OrderBy(x => x.MovimientoCajaId).Select(x => x.Tipo));
    }

    [Fact]
    public async Task Pagos_RefuseOverBalanceNonCashWithoutReferenceAndShortVoidReason()
    {
        using var e = await Escenario.CreateAsync();
        var creada = await e.InscribirAsync();
        var service = e.Finanzas();
        // An empty opening request is enough here; these checks do not depend on the starting
        // fund.
        await service.AbrirCajaAsync(new CajaAperturaDto());

        // One cent over the 15,000 balance is already refused.
        var excedido = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.RegistrarPagoAsync(new PagoRegistrarDto { FacturaId = creada.FacturaId, Monto = 15000.01m }));
        Assert.Contains("supera el balance", excedido.Message);
        // A card payment without a reference is refused, as for the transfer in the cash-desk
        // test.
        var sinReferencia = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.RegistrarPagoAsync(new PagoRegistrarDto { FacturaId = creada.FacturaId, Monto = 100m, TipoPago = "Tarjeta" }));
        Assert.Contains("referencia", sinReferencia.Message);

        var pago = await service.RegistrarPagoAsync(new PagoRegistrarDto { FacturaId = creada.FacturaId, Monto = 100m });
        // " abc " is five characters long, but the refusal shows the reason is trimmed to three
        // before the five-character minimum is checked.
        var motivoCorto = await Assert.ThrowsAsync<InvalidOperationException>(() => service.AnularPagoAsync(pago.PagoId, " abc "));
        Assert.Contains("5 caracteres", motivoCorto.Message);
        // 15,000 − 100 = 14,900 confirms the refused void left the payment applied.
        Assert.Equal(14900m, (await e.Db.NewContext().Facturas.SingleAsync()).BalancePendiente);
    }

    [Fact]
    public async Task Facturas_SearchedByTextAndStateSummarisedAndDetailedWithPayments()
    {
        using var e = await Escenario.CreateAsync();
        var creada = await e.InscribirAsync();
        var service = e.Finanzas();
        await service.AbrirCajaAsync(new CajaAperturaDto());
        var pago = await service.RegistrarPagoAsync(new PagoRegistrarDto { FacturaId = creada.FacturaId, Monto = 4000m, Observacion = "Primer abono" });

        // The lower-case, accented term finds the student's surname Pérez; the list also reports
        // 4,000 paid and 15,000 − 4,000 = 11,000 pending.
        var porTexto = Assert.Single(await service.BuscarFacturasAsync("pérez", "Todos"));
        Assert.Equal((creada.NumeroFactura, 4000m, 11000m, "Parcial"), (porTexto.NumeroFactura, porTexto.Pagado, porTexto.BalancePendiente, porTexto.EstadoVisual));
        // The state filter ignores case, and a null text matches every invoice.
        Assert.Single(await service.BuscarFacturasAsync(null, "parcial"));
        Assert.Empty(await service.BuscarFacturasAsync(null, "Pagada"));
        Assert.Empty(await service.BuscarFacturasAsync("nadie", null));

        var resumen = await service.ObtenerResumenFacturasAsync();
        // One partly paid invoice counts as pending, and none counts as paid.
        Assert.Equal((15000m, 4000m, 11000m, 1, 0), (resumen.TotalFacturado, resumen.TotalCobrado, resumen.BalancePendiente, resumen.FacturasPendientes, resumen.FacturasPagadas));

        var detalle = (await service.ObtenerFacturaDetalleAsync(creada.FacturaId))!;
        Assert.Equal((6, 4000m, 11000m, "Parcial"), (detalle.TotalCreditos, detalle.TotalPagado, detalle.BalancePendiente, detalle.Estado));
        Assert.Equal(2, detalle.Materias.Count);
        var aplicado = Assert.Single(detalle.Pagos);
        Assert.Equal((pago.NumeroRecibo, "Aplicado", "Primer abono"), (aplicado.NumeroRecibo, aplicado.Estado, aplicado.Observacion));
        // An unknown invoice id yields null rather than an exception, hence the null-forgiving
        // operator on the earlier call.
        Assert.Null(await service.ObtenerFacturaDetalleAsync(999));
    }

    [Fact]
    public async Task Documentos_ReceiptInvoicePaymentAndCashClosingPdfsCarryNumbersAndTotals()
    {
        using var e = await Escenario.CreateAsync();
        var creada = await e.InscribirAsync();
        var finanzas = e.Finanzas();
        // Expected cash is 500 + 4,000 = 4,500; counting 4,450 leaves a difference of −50, both
        // checked in the closing PDF.
        var caja = await finanzas.AbrirCajaAsync(new CajaAperturaDto { MontoInicial = 500m });
        var pago = await finanzas.RegistrarPagoAsync(new PagoRegistrarDto { FacturaId = creada.FacturaId, Monto = 4000m });
        var cerrada = await finanzas.CerrarCajaAsync(new CajaCierreDto { CajaSesionId = caja.CajaSesionId, MontoContado = 4450m });
        var documentos = new FinanzasDocumentoService();
        // PDFs are written under the test database's root folder, in a docs subfolder.
        var carpeta = Path.Combine(e.Db.Root, "docs");

        var comprobante = Path.Combine(carpeta, "inscripcion.pdf");
        var detalle = await e.Inscripciones().ObtenerDetalleAsync(creada.InscripcionId);
        new InscripcionComprobanteService().GenerarPdf(detalle, comprobante);
        // The enrolment receipt formats money with the current culture's currency format, while
        // the finance documents below print "RD$ " followed by the number.
        AssertPdf(comprobante, $"Inscripción #{creada.InscripcionId}", "Ana Pérez", "001-1234567-8", "ISW-102", creada.NumeroFactura, 15000m.ToString("C2"), 11000m.ToString("C2"));

        var factura = (await finanzas.ObtenerFacturaDetalleAsync(creada.FacturaId))!;
        var facturaPdf = Path.Combine(carpeta, "factura.pdf");
        documentos.GenerarFacturaPdf(factura, facturaPdf);
        // The invoice PDF lists subjects and applied payments, so the receipt number appears
        // alongside the 15,000 total and the 11,000 balance.
        AssertPdf(facturaPdf, creada.NumeroFactura, "Programación I", "Ana Pérez", "Página 1 de 1", pago.NumeroRecibo, $"RD$ {15000m:N2}", $"RD$ {11000m:N2}");

        var reciboPdf = Path.Combine(carpeta, "recibo.pdf");
        // The receipt is built from the single payment in the invoice detail plus the invoice
        // itself, so it carries both numbers.
        documentos.GenerarReciboPdf(Assert.Single(factura.Pagos), factura, reciboPdf);
        AssertPdf(reciboPdf, pago.NumeroRecibo, creada.NumeroFactura, $"RD$ {4000m:N2}");

        var cierrePdf = Path.Combine(carpeta, "cierre.pdf");
        documentos.GenerarCierreCajaPdf(cerrada, await finanzas.ObtenerMovimientosCajaAsync(caja.CajaSesionId), cierrePdf);
        AssertPdf(cierrePdf, $"Caja #{caja.CajaSesionId}", pago.NumeroRecibo, $"RD$ {4500m:N2}", $"RD$ {-50m:N2}");
    }

    /// <summary>
    /// Reads every page in content order and strips all whitespace from both the extracted text and
    /// each expected string, so line breaks and spacing added by the layout cannot fail a match.
    /// </summary>
    private static void AssertPdf(string path, params string[] expected)
    {
        using var pdf = PdfDocument.Open(path);
        var text = string.Concat(pdf.GetPages().Select(p => ContentOrderTextExtractor.GetText(p)));
        static string Compact(string value) => string.Concat(value.Where(c => !char.IsWhiteSpace(c)));
        Assert.All(expected, x => Assert.Contains(Compact(x), Compact(text)));
    }
}
