/*
 * Builds a collections view of student receivables and records collection work against it. The
 * read methods first call PrepararCarteraAsync, which calls the credit service and then brings
 * payment agreements up to date with invoice payments, so reads can save changes. They then load
 * invoices with payments, credit installments and agreements and work out balances in memory.
 * Overdue amounts follow one order for each invoice: an active credit's installments, else an
 * active agreement's installments, else the invoice's own due date. The write methods require a
 * session user and add a system log entry in the same save as the record they create or change.
 */
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using Microsoft.EntityFrameworkCore;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

/// <summary>
/// Every method shares one AppDbContext, so agreements loaded tracked during synchronization stay
/// tracked for the rest of that call.
/// </summary>
public sealed class CobranzaService(
    AppDbContext context,
    GarveRia.Data.Runtime.UserSessionContext session,
    ICreditoService creditoService) : ICobranzaService
{
    /// <summary>
    /// Allowed contact types; ValidateManagement matches the trimmed value exactly and
    /// case-sensitively against this list.
    /// </summary>
    private static readonly string[] TiposContacto =
    [
        "Llamada", "Correo", "WhatsApp", "SMS", "Presencial", "Carta"
    ];

    /// <summary>
    /// Allowed management results, checked the same exact, case-sensitive way after trimming.
    /// </summary>
    private static readonly string[] ResultadosGestion =
    [
        "Contactado", "No contactado", "Compromiso de pago",
        "Acuerdo formalizado", "Requiere seguimiento", "Sin respuesta"
    ];

    /// <summary>
    /// Accepted agreement frequencies; AddFrequency maps "Semanal" and "Quincenal" explicitly and
    /// treats anything else, including "Mensual", as monthly.
    /// </summary>
    private static readonly string[] Frecuencias = ["Semanal", "Quincenal", "Mensual"];
    /// <summary>
    /// Credit states that block a new agreement; this includes "Solicitado", which the "Activo or
    /// Mora" checks elsewhere do not count as an active credit.
    /// </summary>
    private static readonly string[] EstadosCreditoActivos = ["Solicitado", "Activo", "Mora"];

    /// <summary>
    /// Portfolio totals come from the per-student rows, while the 30-day figure needs a second pass
    /// over every non-voided invoice because the rows do not keep due dates.
    /// </summary>
    public async Task<CarteraResumenDto> ObtenerResumenAsync()
    {
        await PrepararCarteraAsync();
        var rows = await ConstruirCarteraAsync();
        var today = DateTime.Today;
        // The window is inclusive at both ends: with today on 1 March, anything due from 1 March
        // through 31 March counts.
        var limit = today.AddDays(30);
        var invoices = await context.Facturas.AsNoTracking()
            .Include(x => x.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.CreditosEstudiantiles).ThenInclude(x => x.Cuotas)
            .Include(x => x.AcuerdosPago).ThenInclude(x => x.Cuotas)
            .Where(x => x.Estado != "Anulada").AsSplitQuery().ToListAsync();
        decimal dueSoon = 0;
        foreach (var invoice in invoices)
        {
            var balance = InvoiceBalance(invoice);
            // Settled invoices are skipped, so leftover installment amounts on a fully paid
            // invoice never count as due soon.
            if (balance <= 0) continue;
            var credit = invoice.CreditosEstudiantiles.FirstOrDefault(x => x.Estado is "Activo" or "Mora");
            var agreement = invoice.AcuerdosPago.FirstOrDefault(x => x.Estado is "Activo" or "Mora");
            // Only the first active credit or agreement is used; credit installments use the full
            // installment balance (capital, interest and late fee), agreement installments use
            // amount minus amount paid, and the invoice due date applies only when neither exists.
            if (credit is not null)
                dueSoon += credit.Cuotas.Where(x => x.FechaVencimiento.Date >= today && x.FechaVencimiento.Date <= limit)
                    .Sum(InstallmentBalance);
            else if (agreement is not null)
                dueSoon += agreement.Cuotas.Where(x => x.FechaVencimiento.Date >= today && x.FechaVencimiento.Date <= limit)
                    .Sum(x => Math.Max(0, x.Monto - x.MontoPagado));
            else if (invoice.FechaVencimiento.Date >= today && invoice.FechaVencimiento.Date <= limit) dueSoon += balance;
        }

        // Students with a positive balance; only their latest management counts toward pending
        // follow-ups and broken commitments.
        var studentsWithDebt = rows.Where(x => x.BalancePendiente > 0).Select(x => x.EstudianteId).ToHashSet();
        // Every management record is loaded, then grouped in memory to keep one per student, the
        // newest by date with the higher id breaking ties.
        var managements = (await context.GestionesCobranza.AsNoTracking().ToListAsync())
            .GroupBy(x => x.EstudianteId)
            .Select(x => x.OrderByDescending(y => y.FechaGestion).ThenByDescending(y => y.GestionCobranzaId).First())
            .Where(x => studentsWithDebt.Contains(x.EstudianteId))
            .ToList();

        return new CarteraResumenDto
        {
            TotalCartera = rows.Sum(x => x.BalancePendiente),
            TotalVencido = rows.Sum(x => x.BalanceVencido),
            PorVencerTreintaDias = decimal.Round(dueSoon, 2),
            EstudiantesConDeuda = rows.Count(x => x.BalancePendiente > 0),
            EstudiantesEnMora = rows.Count(x => x.BalanceVencido > 0),
            GestionesPendientes = managements.Count(x => x.ProximaGestionFecha is { } d && d.Date <= today),
            CompromisosVencidos = managements.Count(x => x.FechaCompromisoPago is { } d && d.Date < today && x.MontoCompromisoPago > 0)
        };
    }

    /// <summary>
    /// Filtering runs in memory over the full portfolio built by ConstruirCarteraAsync, not in the
    /// database.
    /// </summary>
    public async Task<List<CarteraEstudianteDto>> BuscarCarteraAsync(string? filtro = null, string? nivelRiesgo = null)
    {
        await PrepararCarteraAsync();
        IEnumerable<CarteraEstudianteDto> rows = await ConstruirCarteraAsync();
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The trimmed search text is a case-insensitive substring match against enrollment
            // number, name, program, phone or email.
            var search = filtro.Trim();
            rows = rows.Where(x => x.Matricula.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Estudiante.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Carrera.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Telefono.Contains(search, StringComparison.OrdinalIgnoreCase)
                || x.Email.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(nivelRiesgo) && !nivelRiesgo.Equals("Todos", StringComparison.OrdinalIgnoreCase))
            rows = rows.Where(x => x.NivelRiesgo.Equals(nivelRiesgo, StringComparison.OrdinalIgnoreCase));

        // Rows with the largest overdue balance come first, then the longest delay, then name; at
        // most 1000 rows are returned.
        return rows.OrderByDescending(x => x.BalanceVencido).ThenByDescending(x => x.DiasMoraMaximos)
            .ThenBy(x => x.Estudiante).Take(1000).ToList();
    }

    /// <summary>
    /// Returns null when the student does not exist; otherwise builds invoice rows, credit
    /// installment rows and a dated ledger with a running balance from one loaded student graph.
    /// </summary>
    public async Task<EstadoCuentaDetalleDto?> ObtenerEstadoCuentaAsync(int estudianteId)
    {
        await PrepararCarteraAsync();
        var student = await context.Estudiantes.AsNoTracking()
            .Include(x => x.Carrera)
            .Include(x => x.Facturas).ThenInclude(x => x.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.Facturas).ThenInclude(x => x.CreditosEstudiantiles).ThenInclude(x => x.Cuotas)
            .Include(x => x.Facturas).ThenInclude(x => x.AplicacionesBeneficios)
            .Include(x => x.Facturas).ThenInclude(x => x.AcuerdosPago).ThenInclude(x => x.Cuotas)
            .Include(x => x.Facturas).ThenInclude(x => x.AcuerdosPago).ThenInclude(x => x.UsuarioCreador)
            .Include(x => x.GestionesCobranza).ThenInclude(x => x.Factura)
            .Include(x => x.GestionesCobranza).ThenInclude(x => x.Usuario)
            .AsSplitQuery()
            .FirstOrDefaultAsync(x => x.EstudianteId == estudianteId);
        if (student is null) return null;

        var today = DateTime.Today;
        // Order ranks same-day ledger entries: 0 for the charge, 1 for benefits and discounts, 2
        // for payments, so a payment made on the invoice date appears after its charge.
        var movements = new List<(DateTime Date, int Order, EstadoCuentaMovimientoDto Row)>();
        var invoices = new List<EstadoCuentaFacturaDto>();
        var installments = new List<EstadoCuentaCuotaCreditoDto>();
        decimal overdue = 0;
        int maxDays = 0;

        foreach (var invoice in student.Facturas.Where(x => x.Estado != "Anulada").OrderBy(x => x.Fecha))
        {
            // Voided payments (those with an Anulacion) are left out of both the paid amount and
            // the ledger.
            var paid = invoice.Pagos.Where(x => x.Anulacion is null).Sum(x => x.Monto);
            var balance = Math.Max(0, invoice.Total - paid);
            // The ledger charge is the pre-discount amount and the discount not already recorded
            // as an applied benefit is shown separately. Example: Total 9000, Descuento 1000,
            // applied benefit 600 gives a charge of 10000, a benefit of 600 and a discount of 400,
            // netting back to 9000.
            var gross = Math.Max(0, invoice.Total + invoice.Descuento);
            var appliedBenefit = invoice.AplicacionesBeneficios.Where(x => x.Estado == "Aplicada").Sum(x => x.MontoAplicado);
            var discount = Math.Max(0, invoice.Descuento - appliedBenefit);
            var credit = invoice.CreditosEstudiantiles.FirstOrDefault(x => x.Estado is "Activo" or "Mora");
            var agreement = invoice.AcuerdosPago.FirstOrDefault(x => x.Estado is "Activo" or "Mora");
            bool hasAgreement = agreement is not null;
            int invoiceDays = 0;
            decimal invoiceOverdue = 0;

            if (credit is not null)
            {
                // Every installment of the active credit is listed, including paid ones, but only
                // those with a balance and a past due date add to overdue and delay.
                foreach (var installment in credit.Cuotas.OrderBy(x => x.NumeroCuota))
                {
                    decimal installmentBalance = InstallmentBalance(installment);
                    // An installment due ten days ago with 150 still owed yields 10 days and adds
                    // 150 to the invoice's overdue amount; a paid or not yet due installment
                    // yields 0.
                    int days = installmentBalance > 0 && installment.FechaVencimiento.Date < today ? (today - installment.FechaVencimiento.Date).Days : 0;
                    if (days > 0) invoiceOverdue += installmentBalance;
                    invoiceDays = Math.Max(invoiceDays, days);
                    installments.Add(new EstadoCuentaCuotaCreditoDto
                    {
                        CreditoCuotaId = installment.CreditoCuotaId,
                        NumeroCredito = credit.NumeroCredito,
                        NumeroCuota = installment.NumeroCuota,
                        FechaVencimiento = installment.FechaVencimiento,
                        Monto = installment.MontoCuota,
                        Pagado = installment.CapitalPagado + installment.InteresPagado + installment.MoraPagada,
                        Mora = Math.Max(0, installment.MoraGenerada - installment.MoraPagada),
                        Balance = installmentBalance,
                        Estado = ResolveInstallmentState(installment, today)
                    });
                }
            }
            else if (agreement is not null)
            {
                // Agreement installments raise overdue and delay only; they are not added to the
                // installment list, which holds credit installments alone.
                foreach (var installment in agreement.Cuotas)
                {
                    var installmentBalance = Math.Max(0, installment.Monto - installment.MontoPagado);
                    if (installmentBalance <= 0) continue;
                    if (installment.FechaVencimiento.Date < today)
                    {
                        invoiceOverdue += installmentBalance;
                        invoiceDays = Math.Max(invoiceDays, (today - installment.FechaVencimiento.Date).Days);
                    }
                }
            }
            else if (balance > 0 && invoice.FechaVencimiento.Date < today)
            {
                invoiceDays = (today - invoice.FechaVencimiento.Date).Days;
                invoiceOverdue = balance;
            }

            // Student-level overdue is the sum across invoices, while the delay is the largest
            // single delay found.
            overdue += invoiceOverdue;
            maxDays = Math.Max(maxDays, invoiceDays);
            invoices.Add(new EstadoCuentaFacturaDto
            {
                FacturaId = invoice.FacturaId,
                NumeroFactura = invoice.NumeroFactura,
                Fecha = invoice.Fecha,
                FechaVencimiento = invoice.FechaVencimiento,
                Total = invoice.Total,
                Pagado = paid,
                Balance = balance,
                DiasMora = invoiceDays,
                Estado = ResolveInvoiceState(invoice, paid, invoiceDays),
                TieneCreditoActivo = credit is not null,
                TieneAcuerdoActivo = hasAgreement
            });

            // The charge is dated on the invoice date, and each benefit and payment keeps its own
            // date.
            movements.Add((invoice.Fecha, 0, new EstadoCuentaMovimientoDto { Fecha = invoice.Fecha, Tipo = "Factura", Documento = invoice.NumeroFactura, Descripcion = "Cargo académico y financiero", Cargo = gross }));
            foreach (var benefit in invoice.AplicacionesBeneficios.Where(x => x.Estado == "Aplicada"))
                movements.Add((benefit.Fecha, 1, new EstadoCuentaMovimientoDto { Fecha = benefit.Fecha, Tipo = "Beneficio", Documento = invoice.NumeroFactura, Descripcion = "Beca, descuento o convenio aplicado", Abono = benefit.MontoAplicado }));
            if (discount > 0) movements.Add((invoice.Fecha, 1, new EstadoCuentaMovimientoDto { Fecha = invoice.Fecha, Tipo = "Beneficio", Documento = invoice.NumeroFactura, Descripcion = "Descuento aplicado", Abono = discount }));
            foreach (var payment in invoice.Pagos.Where(x => x.Anulacion is null))
                movements.Add((payment.Fecha, 2, new EstadoCuentaMovimientoDto { Fecha = payment.Fecha, Tipo = "Pago", Documento = payment.NumeroRecibo, Descripcion = $"Pago {payment.TipoPago} · {invoice.NumeroFactura}", Abono = payment.Monto }));
        }

        decimal running = 0;
        // The running total is not clamped, only the displayed balance is. Example: charge 10000
        // then payment 12000 shows 0 but carries -2000, so a later charge of 5000 shows 3000.
        // ToList runs the side-effecting Select once, in sorted order.
        var detailedMovements = movements.OrderBy(x => x.Date).ThenBy(x => x.Order).ThenBy(x => x.Row.Documento)
            .Select(x => { running += x.Row.Cargo - x.Row.Abono; x.Row.Balance = Math.Max(0, decimal.Round(running, 2)); return x.Row; }).ToList();
        // Agreements are taken from every invoice of the student, including voided invoices, and
        // in every state, including cancelled, newest first.
        var agreements = student.Facturas.SelectMany(x => x.AcuerdosPago).OrderByDescending(x => x.FechaCreacion).Select(MapAgreement).ToList();
        var management = student.GestionesCobranza.OrderByDescending(x => x.FechaGestion).Select(MapManagement).ToList();

        return new EstadoCuentaDetalleDto
        {
            EstudianteId = student.EstudianteId,
            Matricula = student.Matricula,
            Estudiante = FullName(student),
            Documento = student.Documento,
            Carrera = student.Carrera?.Nombre ?? string.Empty,
            Telefono = student.Telefono,
            Email = student.Email,
            TotalCargos = detailedMovements.Sum(x => x.Cargo),
            TotalBeneficios = detailedMovements.Where(x => x.Tipo == "Beneficio").Sum(x => x.Abono),
            TotalPagado = detailedMovements.Where(x => x.Tipo == "Pago").Sum(x => x.Abono),
            BalancePendiente = invoices.Sum(x => x.Balance),
            BalanceVencido = decimal.Round(overdue, 2),
            NivelRiesgo = ResolveRisk(invoices.Sum(x => x.Balance), overdue, maxDays),
            Movimientos = detailedMovements,
            Facturas = invoices.OrderByDescending(x => x.Fecha).ToList(),
            CuotasCredito = installments.OrderBy(x => x.FechaVencimiento).ToList(),
            Gestiones = management,
            Acuerdos = agreements
        };
    }

    /// <summary>
    /// Alerts come from three sources: overdue credit installments or invoices, each student's
    /// latest management, and agreements marked "Mora" with "Vencida" installments.
    /// </summary>
    public async Task<List<AlertaCobranzaDto>> ObtenerAlertasAsync()
    {
        await PrepararCarteraAsync();
        var today = DateTime.Today;
        var alerts = new List<AlertaCobranzaDto>();
        var invoices = await context.Facturas.AsNoTracking()
            .Include(x => x.Estudiante).Include(x => x.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.CreditosEstudiantiles).ThenInclude(x => x.Cuotas)
            .Include(x => x.AcuerdosPago).ThenInclude(x => x.Cuotas)
            .Where(x => x.Estado != "Anulada").AsSplitQuery().ToListAsync();
        foreach (var invoice in invoices)
        {
            var balance = InvoiceBalance(invoice);
            // Invoices with nothing owed or without a loaded student produce no alert.
            if (balance <= 0 || invoice.Estudiante is null) continue;
            var credit = invoice.CreditosEstudiantiles.FirstOrDefault(x => x.Estado is "Activo" or "Mora");
            var agreement = invoice.AcuerdosPago.FirstOrDefault(x => x.Estado is "Activo" or "Mora");
            // One alert per past-due credit installment that still has a balance, prioritised by
            // its own delay.
            if (credit is not null)
            {
                foreach (var installment in credit.Cuotas.Where(x => InstallmentBalance(x) > 0 && x.FechaVencimiento.Date < today))
                {
                    var days = (today - installment.FechaVencimiento.Date).Days;
                    alerts.Add(NewAlert("Cuota vencida", Priority(days), invoice.Estudiante, installment.FechaVencimiento,
                        $"{credit.NumeroCredito} · Cuota {installment.NumeroCuota} · {days} días", InstallmentBalance(installment)));
                }
            }
            else if (agreement is null && invoice.FechaVencimiento.Date < today)
            {
                var days = (today - invoice.FechaVencimiento.Date).Days;
                alerts.Add(NewAlert("Factura vencida", Priority(days), invoice.Estudiante, invoice.FechaVencimiento,
                    $"{invoice.NumeroFactura} · {days} días de atraso", balance));
            }
        }

        // Latest management per student, the same way as in the summary, kept only when the
        // student has at least one invoice with a balance.
        var latest = (await context.GestionesCobranza.AsNoTracking().Include(x => x.Estudiante).ToListAsync())
            .GroupBy(x => x.EstudianteId).Select(x => x.OrderByDescending(y => y.FechaGestion).ThenByDescending(y => y.GestionCobranzaId).First())
            .Where(x => x.Estudiante is not null && invoices.Any(i => i.EstudianteId == x.EstudianteId && InvoiceBalance(i) > 0));
        foreach (var g in latest)
        {
            // A commitment whose date has passed and has a positive amount is always "Alta"; a
            // follow-up due today or earlier is "Media" with amount 0. One management can raise
            // both.
            if (g.FechaCompromisoPago is { } c && c.Date < today && g.MontoCompromisoPago > 0)
                alerts.Add(NewAlert("Compromiso vencido", "Alta", g.Estudiante!, c, g.Observaciones, g.MontoCompromisoPago.Value));
            if (g.ProximaGestionFecha is { } n && n.Date <= today)
                alerts.Add(NewAlert("Seguimiento pendiente", "Media", g.Estudiante!, n, g.Resultado, 0));
        }

        // Agreement and installment states read here are the ones SynchronizeAgreementsAsync has
        // just written through PrepararCarteraAsync.
        foreach (var agreement in (await context.AcuerdosPago.AsNoTracking().Include(x => x.Estudiante).Include(x => x.Cuotas).Where(x => x.Estado == "Mora").ToListAsync())
                 .Where(x => x.Estudiante is not null))
            foreach (var installment in agreement.Cuotas.Where(x => x.Estado == "Vencida"))
            {
                // The delay is at least 1, so an installment marked "Vencida" is never shown with
                // zero days.
                var days = Math.Max(1, (today - installment.FechaVencimiento.Date).Days);
                alerts.Add(NewAlert("Acuerdo incumplido", Priority(days), agreement.Estudiante!,
                    installment.FechaVencimiento, $"{agreement.NumeroAcuerdo} · Cuota {installment.NumeroCuota}",
                    Math.Max(0, installment.Monto - installment.MontoPagado)));
            }

        // Sorted by priority rank (unknown labels such as "Baja" rank last), then oldest date
        // first, keeping at most 250.
        return alerts.OrderBy(x => x.Prioridad switch { "Crítica" => 0, "Alta" => 1, "Media" => 2, _ => 3 })
            .ThenBy(x => x.Fecha).Take(250).ToList();
    }

    /// <summary>
    /// Normalization has to run before validation, because validation relies on trimmed text and on
    /// a zero commitment amount already turned into null.
    /// </summary>
    public async Task<GestionCobranzaDto> RegistrarGestionAsync(GestionCobranzaCrearDto solicitud)
    {
        var userId = RequireAuthenticatedUser();
        NormalizeManagement(solicitud);
        ValidateManagement(solicitud);
        var student = await context.Estudiantes.FirstOrDefaultAsync(x => x.EstudianteId == solicitud.EstudianteId)
            ?? throw new InvalidOperationException("El estudiante seleccionado ya no existe.");
        Factura? invoice = null;
        // An invoice is optional; when given, it must belong to the same student or the request
        // fails.
        if (solicitud.FacturaId is not null)
            invoice = await context.Facturas.FirstOrDefaultAsync(x => x.FacturaId == solicitud.FacturaId && x.EstudianteId == student.EstudianteId)
                ?? throw new InvalidOperationException("La factura seleccionada no pertenece al estudiante.");

        // The cap covers all non-voided invoices of the student, not only the selected one.
        // Example: with 4500.00 outstanding, a commitment of 5000 is rejected.
        var outstanding = await OutstandingForStudentAsync(student.EstudianteId);
        if (outstanding <= 0) throw new InvalidOperationException("El estudiante no tiene balance pendiente para gestionar.");
        if (solicitud.MontoCompromisoPago > outstanding)
            throw new InvalidOperationException($"El compromiso no puede superar el balance pendiente de RD$ {outstanding:N2}.");

        // Commitment and next-follow-up dates are stored without a time part; the management time
        // is local DateTime.Now.
        var entity = new GestionCobranza
        {
            EstudianteId = student.EstudianteId,
            FacturaId = invoice?.FacturaId,
            FechaGestion = DateTime.Now,
            TipoContacto = solicitud.TipoContacto,
            Resultado = solicitud.Resultado,
            FechaCompromisoPago = solicitud.FechaCompromisoPago?.Date,
            MontoCompromisoPago = solicitud.MontoCompromisoPago,
            ProximaGestionFecha = solicitud.ProximaGestionFecha?.Date,
            Observaciones = solicitud.Observaciones,
            UsuarioId = userId
        };
        // The management and its log entry are written in the same SaveChangesAsync call.
        context.GestionesCobranza.Add(entity);
        context.LogsSistema.Add(new LogSistema { Fecha = entity.FechaGestion, Modulo = "Cobranzas", Accion = "Registrar gestión", Detalle = $"{student.Matricula} · {entity.TipoContacto} · {entity.Resultado}" + (invoice is null ? string.Empty : " · " + invoice.NumeroFactura) });
        await context.SaveChangesAsync();
        // Navigation properties are set by hand after saving so the returned DTO shows the invoice
        // number and user name without reloading the entity. The user is read tracked: the saved
        // entity stays tracked, so an untracked copy would be attached by the next save.
        entity.Estudiante = student;
        entity.Factura = invoice;
        entity.Usuario = await context.Usuarios.FirstOrDefaultAsync(x => x.UsuarioId == userId);
        return MapManagement(entity);
    }

    /// <summary>
    /// Turns the whole current invoice balance into an installment plan, records a matching
    /// management and a log entry, and returns the plan reloaded from the database.
    /// </summary>
    public async Task<AcuerdoPagoDto> CrearAcuerdoAsync(AcuerdoPagoCrearDto solicitud)
    {
        var userId = RequireAuthenticatedUser();
        NormalizeAgreement(solicitud);
        ValidateAgreement(solicitud);
        // The checks, the agreement number lookup and the inserts all run inside one serializable
        // transaction that is only committed after the save succeeds.
        await using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        var invoice = await context.Facturas
            .Include(x => x.Estudiante)
            .Include(x => x.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.CreditosEstudiantiles)
            .Include(x => x.AcuerdosPago)
            .FirstOrDefaultAsync(x => x.FacturaId == solicitud.FacturaId && x.EstudianteId == solicitud.EstudianteId)
            ?? throw new InvalidOperationException("La factura seleccionada no pertenece al estudiante.");
        // A voided invoice, a credit that is requested or active, or an agreement already in
        // "Activo" or "Mora" each block creation.
        if (invoice.Estado == "Anulada") throw new InvalidOperationException("No se puede crear un acuerdo sobre una factura anulada.");
        if (invoice.CreditosEstudiantiles.Any(x => EstadosCreditoActivos.Contains(x.Estado)))
            throw new InvalidOperationException("La factura tiene una solicitud o crédito vigente. El cobro debe administrarse desde el módulo de Créditos.");
        if (invoice.AcuerdosPago.Any(x => x.Estado is "Activo" or "Mora"))
            throw new InvalidOperationException("La factura ya tiene un acuerdo de pago vigente.");

        // The current balance becomes the agreed amount, the balance at creation and the pending
        // balance; SynchronizeAgreementsAsync later measures payments as the drop from
        // BalanceFacturaAlCrear.
        var balance = InvoiceBalance(invoice);
        if (balance <= 0) throw new InvalidOperationException("La factura ya no tiene balance pendiente.");

        var now = DateTime.Now;
        var agreement = new AcuerdoPago
        {
            NumeroAcuerdo = await GenerateAgreementNumberAsync(now),
            EstudianteId = invoice.EstudianteId,
            FacturaId = invoice.FacturaId,
            FechaCreacion = now,
            FechaPrimeraCuota = solicitud.FechaPrimeraCuota.Date,
            Frecuencia = solicitud.Frecuencia,
            CantidadCuotas = solicitud.CantidadCuotas,
            MontoAcordado = balance,
            BalanceFacturaAlCrear = balance,
            SaldoPendiente = balance,
            Estado = "Activo",
            Observaciones = solicitud.Observaciones,
            UsuarioCreadorId = userId
        };

        // Installments are attached before the agreement is added, so one save inserts the whole
        // schedule.
        foreach (var installment in BuildAgreementSchedule(agreement))
            agreement.Cuotas.Add(installment);
        context.AcuerdosPago.Add(agreement);
        // The generated management records the first installment as a payment commitment and
        // schedules the follow-up for the same date.
        context.GestionesCobranza.Add(new GestionCobranza
        {
            EstudianteId = invoice.EstudianteId,
            FacturaId = invoice.FacturaId,
            FechaGestion = now,
            TipoContacto = "Presencial",
            Resultado = "Acuerdo formalizado",
            FechaCompromisoPago = agreement.FechaPrimeraCuota,
            MontoCompromisoPago = agreement.Cuotas.First().Monto,
            ProximaGestionFecha = agreement.FechaPrimeraCuota,
            Observaciones = ("Acuerdo " + agreement.NumeroAcuerdo + ". " + agreement.Observaciones).Trim(),
            UsuarioId = userId
        });
        context.LogsSistema.Add(new LogSistema
        {
            Fecha = now, Modulo = "Cobranzas", Accion = "Crear acuerdo",
            Detalle = $"{agreement.NumeroAcuerdo} · {invoice.NumeroFactura} · RD$ {balance:N2} · {agreement.CantidadCuotas} cuotas {agreement.Frecuencia.ToLowerInvariant()}"
        });
        // If the save throws, the transaction is disposed by the await using without being
        // committed.
        await context.SaveChangesAsync();
        await transaction.CommitAsync();
        // The agreement is read back untracked with its invoice, creator and installments so the
        // DTO shows the invoice number and creator name.
        var created = await context.AcuerdosPago.AsNoTracking().Include(x => x.Factura).Include(x => x.UsuarioCreador).Include(x => x.Cuotas)
            .FirstAsync(x => x.AcuerdoPagoId == agreement.AcuerdoPagoId);
        return MapAgreement(created);
    }

    /// <summary>
    /// The reason must have at least five characters after trimming; only "Cancelado" and "Pagado"
    /// agreements are refused, so "Activo" and "Mora" ones can be cancelled.
    /// </summary>
    public async Task CancelarAcuerdoAsync(int acuerdoPagoId, string motivo)
    {
        var userId = RequireAuthenticatedUser();
        motivo = (motivo ?? string.Empty).Trim();
        if (motivo.Length < 5) throw new InvalidOperationException("Indique un motivo de cancelación de al menos cinco caracteres.");
        var agreement = await context.AcuerdosPago.Include(x => x.Factura).FirstOrDefaultAsync(x => x.AcuerdoPagoId == acuerdoPagoId)
            ?? throw new InvalidOperationException("El acuerdo seleccionado ya no existe.");
        if (agreement.Estado is "Cancelado" or "Pagado") throw new InvalidOperationException("El acuerdo no se encuentra en un estado cancelable.");
        agreement.Estado = "Cancelado";
        agreement.FechaCancelacion = DateTime.Now;
        agreement.MotivoCancelacion = motivo;
        agreement.UsuarioCanceladorId = userId;
        context.LogsSistema.Add(new LogSistema { Fecha = DateTime.Now, Modulo = "Cobranzas", Accion = "Cancelar acuerdo", Detalle = $"{agreement.NumeroAcuerdo} · {agreement.Factura?.NumeroFactura} · {motivo}" });
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// The credit service runs first and its result is discarded, then agreements are synchronised;
    /// every read method calls this before loading data.
    /// </summary>
    private async Task PrepararCarteraAsync()
    {
        await creditoService.ObtenerResumenAsync();
        await SynchronizeAgreementsAsync();
    }

    /// <summary>
    /// Loads every student with the full invoice graph and builds one portfolio row each, using the
    /// same credit, agreement, invoice order as the statement of account.
    /// </summary>
    private async Task<List<CarteraEstudianteDto>> ConstruirCarteraAsync()
    {
        var today = DateTime.Today;
        var students = await context.Estudiantes.AsNoTracking()
            .Include(x => x.Carrera)
            .Include(x => x.Facturas).ThenInclude(x => x.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.Facturas).ThenInclude(x => x.CreditosEstudiantiles).ThenInclude(x => x.Cuotas)
            .Include(x => x.Facturas).ThenInclude(x => x.AcuerdosPago).ThenInclude(x => x.Cuotas)
            .Include(x => x.GestionesCobranza)
            .AsSplitQuery()
            .ToListAsync();

        var rows = new List<CarteraEstudianteDto>();
        foreach (var student in students)
        {
            var invoices = student.Facturas.Where(x => x.Estado != "Anulada").ToList();
            var totalInvoiced = invoices.Sum(x => x.Total);
            // Paid sums active payments on all non-voided invoices, so overpayments show here even
            // though each invoice balance is floored at zero.
            var paid = invoices.SelectMany(ActivePayments).Sum(x => x.Monto);
            decimal balance = 0, overdue = 0;
            int maxDays = 0;
            bool hasCredit = false, hasAgreement = false;

            foreach (var invoice in invoices)
            {
                var invoiceBalance = InvoiceBalance(invoice);
                balance += invoiceBalance;
                var credit = invoice.CreditosEstudiantiles.FirstOrDefault(x => x.Estado is "Activo" or "Mora");
                var agreement = invoice.AcuerdosPago.FirstOrDefault(x => x.Estado is "Activo" or "Mora");
                // Both flags are set before the settled-invoice check, so an active credit or
                // agreement on a paid invoice still marks the student.
                hasCredit |= credit is not null; hasAgreement |= agreement is not null;
                if (invoiceBalance <= 0) continue;
                if (credit is not null)
                {
                    foreach (var installment in credit.Cuotas)
                    {
                        var remaining = InstallmentBalance(installment);
                        // Only installments that still owe money and are past due add to overdue;
                        // the delay is the oldest such installment.
                        if (!(remaining > 0 && installment.FechaVencimiento.Date < today)) continue;
                        overdue += remaining; maxDays = Math.Max(maxDays, (today - installment.FechaVencimiento.Date).Days);
                    }
                    continue;
                }
                if (agreement is not null)
                {
                    foreach (var installment in agreement.Cuotas)
                    {
                        var remaining = Math.Max(0, installment.Monto - installment.MontoPagado);
                        if (!(remaining > 0 && installment.FechaVencimiento.Date < today)) continue;
                        overdue += remaining; maxDays = Math.Max(maxDays, (today - installment.FechaVencimiento.Date).Days);
                    }
                    continue;
                }
                if (invoice.FechaVencimiento.Date < today)
                {
                    overdue += invoiceBalance; maxDays = Math.Max(maxDays, (today - invoice.FechaVencimiento.Date).Days);
                }
            }
            // Students with no balance and no management history are left out of the portfolio
            // entirely.
            if (balance <= 0 && student.GestionesCobranza.Count == 0) continue;
            rows.Add(new CarteraEstudianteDto
            {
                EstudianteId = student.EstudianteId,
                Matricula = student.Matricula,
                Estudiante = FullName(student),
                Carrera = student.Carrera?.Nombre ?? string.Empty,
                Telefono = student.Telefono,
                Email = student.Email,
                TotalFacturado = decimal.Round(totalInvoiced, 2),
                TotalPagado = decimal.Round(paid, 2),
                BalancePendiente = decimal.Round(balance, 2),
                BalanceVencido = decimal.Round(overdue, 2),
                DiasMoraMaximos = maxDays,
                NivelRiesgo = ResolveRisk(balance, overdue, maxDays),
                UltimaGestion = student.GestionesCobranza.OrderByDescending(x => x.FechaGestion).Select(x => (DateTime?)x.FechaGestion).FirstOrDefault(),
                ProximaGestion = student.GestionesCobranza.Where(x => x.ProximaGestionFecha.HasValue).OrderByDescending(x => x.FechaGestion).Select(x => x.ProximaGestionFecha).FirstOrDefault(),
                TieneCreditoActivo = hasCredit,
                TieneAcuerdoActivo = hasAgreement
            });
        }
        return rows;
    }

    /// <summary>
    /// Recomputes agreement installments and states from the invoice balance. Every agreement not
    /// already cancelled is loaded tracked, including paid ones, so a later voided payment can move
    /// a "Pagado" agreement back to "Activo" or "Mora".
    /// </summary>
    private async Task SynchronizeAgreementsAsync()
    {
        var agreements = await context.AcuerdosPago
            .Include(x => x.Factura).ThenInclude(x => x!.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.Cuotas).Where(x => x.Estado != "Cancelado").AsSplitQuery().ToListAsync();
        var today = DateTime.Today;
        var changed = false;
        foreach (var agreement in agreements)
        {
            // An agreement whose invoice is missing or voided is cancelled automatically with a
            // fixed reason.
            if (agreement.Factura is null || agreement.Factura.Estado == "Anulada")
            {
                if (agreement.Estado != "Cancelado")
                {
                    agreement.Estado = "Cancelado";
                    agreement.FechaCancelacion = DateTime.Now;
                    agreement.MotivoCancelacion = "Cancelación automática por factura anulada.";
                    changed = true;
                }
                continue;
            }
            var invoiceBalance = InvoiceBalance(agreement.Factura);
            // Paid since creation is the drop in the invoice balance, clamped to 0..MontoAcordado,
            // so new charges or a rising balance never produce negative progress.
            var cumulativePaid = Math.Clamp(agreement.BalanceFacturaAlCrear - invoiceBalance, 0, agreement.MontoAcordado);
            var remainingCredit = cumulativePaid;
            // The paid amount fills installments in number order. Example: 3000 agreed as 3 ×
            // 1000, balance 3000 at creation and 1500 now: installment 1 "Pagada", installment 2
            // "Parcial" with 500, installment 3 "Vencida" if past due, otherwise "Pendiente".
            foreach (var installment in agreement.Cuotas.OrderBy(x => x.NumeroCuota))
            {
                var applied = Math.Min(installment.Monto, remainingCredit);
                remainingCredit -= applied;
                // Partial payment takes precedence over the due date, so a partly paid overdue
                // installment stays "Parcial" and does not by itself put the agreement in "Mora".
                var state = applied >= installment.Monto ? "Pagada" : applied > 0 ? "Parcial" : installment.FechaVencimiento.Date < today ? "Vencida" : "Pendiente";
                // Installments are written only when amount or state differ, which also stamps
                // FechaUltimaActualizacion.
                if (installment.MontoPagado != applied || installment.Estado != state)
                {
                    installment.MontoPagado = decimal.Round(applied, 2);
                    installment.Estado = state; installment.FechaUltimaActualizacion = DateTime.Now; changed = true;
                }
            }
            var balance = Math.Max(0, agreement.MontoAcordado - cumulativePaid);
            // "Pagado" when nothing remains, "Mora" when any installment is "Vencida", otherwise
            // "Activo".
            var desired = balance <= 0 ? "Pagado" : agreement.Cuotas.Any(x => x.Estado == "Vencida") ? "Mora" : "Activo";
            if (agreement.SaldoPendiente != balance || agreement.Estado != desired)
            {
                agreement.SaldoPendiente = decimal.Round(balance, 2); agreement.Estado = desired; changed = true;
            }
        }
        // A single save covers all changed agreements, and none is issued when nothing changed.
        if (changed) await context.SaveChangesAsync();
    }
    /// <summary>
    /// Outstanding is the sum of non-voided invoice balances for the student, regardless of any
    /// credit or agreement on them.
    /// </summary>
    private async Task<decimal> OutstandingForStudentAsync(int studentId)
    {
        var invoices = await context.Facturas.AsNoTracking().Include(x => x.Pagos).ThenInclude(x => x.Anulacion)
            .Where(x => x.EstudianteId == studentId && x.Estado != "Anulada").ToListAsync();
        return invoices.Sum(InvoiceBalance);
    }

    /// <summary>
    /// Numbers look like AC-yyyyMMdd-NNNN. The search starts at one more than the count of that
    /// day's numbers and steps up until it finds one not in use. Example: three numbers already
    /// today gives a first try of 0004.
    /// </summary>
    private async Task<string> GenerateAgreementNumberAsync(DateTime date)
    {
        var prefix = $"AC-{date:yyyyMMdd}-";
        var next = await context.AcuerdosPago.CountAsync(x => x.NumeroAcuerdo.StartsWith(prefix)) + 1;
        while (true)
        {
            var candidate = $"{prefix}{next:0000}";
            if (!await context.AcuerdosPago.AnyAsync(x => x.NumeroAcuerdo == candidate)) return candidate;
            next++;
        }
    }

    /// <summary>
    /// Each installment is the agreed amount divided equally and rounded to cents away from zero,
    /// and the last takes the remainder. Example: 1000 in 3 gives 333.33, 333.33, 333.34; 100.01 in
    /// 2 gives 50.01 and 50.00.
    /// </summary>
    private static List<AcuerdoPagoCuota> BuildAgreementSchedule(AcuerdoPago agreement)
    {
        var baseAmount = decimal.Round(agreement.MontoAcordado / agreement.CantidadCuotas, 2, MidpointRounding.AwayFromZero);
        decimal assigned = 0;
        var result = new List<AcuerdoPagoCuota>();
        for (int i = 1; i <= agreement.CantidadCuotas; i++)
        {
            // CantidadCuotas is validated to 2–24 before this runs, so the division above never
            // sees zero.
            var amount = i == agreement.CantidadCuotas ? decimal.Round(agreement.MontoAcordado - assigned, 2, MidpointRounding.AwayFromZero) : baseAmount;
            assigned += amount;
            result.Add(new AcuerdoPagoCuota { NumeroCuota = i, FechaVencimiento = AddFrequency(agreement.FechaPrimeraCuota, agreement.Frecuencia, i - 1), Monto = amount, MontoPagado = 0, Estado = "Pendiente" });
        }
        return result;
    }

    /// <summary>
    /// Each date is computed from the first date, so month-end clamping does not build up: 31
    /// January monthly gives the end of February, then 31 March. "Quincenal" means fixed 15-day
    /// steps.
    /// </summary>
    private static DateTime AddFrequency(DateTime firstDate, string frequency, int index) => frequency switch
    {
        "Semanal" => firstDate.AddDays(index * 7),
        "Quincenal" => firstDate.AddDays(index * 15),
        _ => firstDate.AddMonths(index)
    };

    /// <summary>
    /// A payment counts as active while it has no Anulacion record.
    /// </summary>
    private static IEnumerable<Pago> ActivePayments(Factura invoice) => invoice.Pagos.Where(x => x.Anulacion is null);
    /// <summary>
    /// A voided invoice owes 0; otherwise the total minus active payments, never below 0.
    /// </summary>
    private static decimal InvoiceBalance(Factura invoice) => invoice.Estado == "Anulada" ? 0 : Math.Max(0, invoice.Total - ActivePayments(invoice).Sum(x => x.Monto));
    /// <summary>
    /// Owed capital, interest and generated late fee minus what has been paid of each, floored at
    /// 0.
    /// </summary>
    private static decimal InstallmentBalance(CreditoCuota installment) => Math.Max(0, installment.Capital + installment.Interes + installment.MoraGenerada - installment.CapitalPagado - installment.InteresPagado - installment.MoraPagada);

    /// <summary>
    /// Paid wins, then overdue, then partial; unlike agreement installments, a partly paid overdue
    /// credit installment shows "Vencida".
    /// </summary>
    private static string ResolveInstallmentState(CreditoCuota installment, DateTime today)
    {
        if (InstallmentBalance(installment) <= 0) return "Pagada";
        if (installment.FechaVencimiento.Date < today.Date) return "Vencida";
        return installment.CapitalPagado + installment.InteresPagado + installment.MoraPagada > 0 ? "Parcial" : "Pendiente";
    }
    /// <summary>
    /// The caller supplies the delay from credit, agreement or invoice due date, so an invoice can
    /// be "Vencida" because of an installment even before its own due date.
    /// </summary>
    private static string ResolveInvoiceState(Factura invoice, decimal paid, int daysOverdue)
    {
        var balance = Math.Max(0, invoice.Total - paid);
        if (invoice.Estado == "Anulada") return "Anulada";
        if (balance <= 0) return "Pagada";
        if (daysOverdue > 0) return "Vencida";
        return paid > 0 ? "Parcial" : "Pendiente";
    }
    /// <summary>
    /// Example: balance 500 with nothing overdue is "Preventivo"; overdue with a 45-day delay is
    /// "Mora 31-60". A delay of exactly 30 days stays in "Mora 1-30".
    /// </summary>
    private static string ResolveRisk(decimal balance, decimal overdue, int days)
    {
        if (balance <= 0) return "Al día";
        if (overdue <= 0) return "Preventivo";
        return days switch { <= 30 => "Mora 1-30", <= 60 => "Mora 31-60", <= 90 => "Mora 61-90", _ => "Mora +90" };
    }
    /// <summary>
    /// 91 or more days is "Crítica", 61–90 "Alta", 31–60 "Media", 30 or fewer "Baja".
    /// </summary>
    private static string Priority(int days) => days switch { > 90 => "Crítica", > 60 => "Alta", > 30 => "Media", _ => "Baja" };
    private static AlertaCobranzaDto NewAlert(string type, string priority, Estudiante student, DateTime date, string description, decimal amount) => new() { Tipo = type, Prioridad = priority, EstudianteId = student.EstudianteId, Matricula = student.Matricula, Estudiante = FullName(student), Fecha = date, Descripcion = description, Monto = decimal.Round(amount, 2) };
    /// <summary>
    /// A management without an invoice shows "General", and one without a loaded user shows
    /// "Sistema".
    /// </summary>
    private static GestionCobranzaDto MapManagement(GestionCobranza entity) => new() { GestionCobranzaId = entity.GestionCobranzaId, FechaGestion = entity.FechaGestion, Factura = entity.Factura?.NumeroFactura ?? "General", TipoContacto = entity.TipoContacto, Resultado = entity.Resultado, FechaCompromisoPago = entity.FechaCompromisoPago, MontoCompromisoPago = entity.MontoCompromisoPago, ProximaGestionFecha = entity.ProximaGestionFecha, Observaciones = entity.Observaciones, Usuario = entity.Usuario?.NombreCompleto ?? "Sistema" };
    /// <summary>
    /// The covered amount is derived from the pending balance rather than from installment
    /// payments, and installments are listed in number order.
    /// </summary>
    private static AcuerdoPagoDto MapAgreement(AcuerdoPago entity) => new()
    {
        AcuerdoPagoId = entity.AcuerdoPagoId,
        NumeroAcuerdo = entity.NumeroAcuerdo,
        NumeroFactura = entity.Factura?.NumeroFactura ?? string.Empty,
        FechaCreacion = entity.FechaCreacion,
        FechaPrimeraCuota = entity.FechaPrimeraCuota,
        Frecuencia = entity.Frecuencia,
        CantidadCuotas = entity.CantidadCuotas,
        MontoAcordado = entity.MontoAcordado,
        MontoCubierto = Math.Max(0, entity.MontoAcordado - entity.SaldoPendiente),
        SaldoPendiente = entity.SaldoPendiente,
        Estado = entity.Estado,
        Observaciones = entity.Observaciones,
        CreadoPor = entity.UsuarioCreador?.NombreCompleto ?? "Sistema",
        Cuotas = entity.Cuotas.OrderBy(x => x.NumeroCuota).Select(x => new AcuerdoPagoCuotaDto
        {
            AcuerdoPagoCuotaId = x.AcuerdoPagoCuotaId,
            NumeroCuota = x.NumeroCuota,
            FechaVencimiento = x.FechaVencimiento,
            Monto = x.Monto,
            MontoPagado = x.MontoPagado,
            Balance = Math.Max(0, x.Monto - x.MontoPagado),
            Estado = x.Estado
        }).ToList()
    };
    /// <summary>
    /// A null or non-positive commitment amount becomes null, so a zero amount counts as no
    /// commitment.
    /// </summary>
    private static void NormalizeManagement(GestionCobranzaCrearDto dto)
    {
        dto.TipoContacto = (dto.TipoContacto ?? string.Empty).Trim(); dto.Resultado = (dto.Resultado ?? string.Empty).Trim();
        dto.Observaciones = (dto.Observaciones ?? string.Empty).Trim();
        dto.MontoCompromisoPago = dto.MontoCompromisoPago > 0 ? decimal.Round(dto.MontoCompromisoPago.Value, 2) : null;
    }
    /// <summary>
    /// Dates of today are allowed and only earlier ones are refused. Example: a commitment date
    /// with amount 0 fails the pairing check, because the amount was nulled during normalization.
    /// </summary>
    private static void ValidateManagement(GestionCobranzaCrearDto dto)
    {
        if (dto.EstudianteId <= 0) throw new InvalidOperationException("Seleccione un estudiante.");
        if (!TiposContacto.Contains(dto.TipoContacto)) throw new InvalidOperationException("El tipo de contacto no es válido.");
        if (!ResultadosGestion.Contains(dto.Resultado)) throw new InvalidOperationException("El resultado de la gestión no es válido.");
        if (dto.Observaciones.Length < 5) throw new InvalidOperationException("Describa la gestión realizada con al menos cinco caracteres.");
        if (dto.FechaCompromisoPago is not null && dto.FechaCompromisoPago.Value.Date < DateTime.Today)
            throw new InvalidOperationException("La fecha del compromiso no puede estar en el pasado.");
        if (dto.FechaCompromisoPago.HasValue != dto.MontoCompromisoPago.HasValue)
            throw new InvalidOperationException("La fecha y el monto del compromiso deben registrarse juntos.");
        if (dto.ProximaGestionFecha is not null && dto.ProximaGestionFecha.Value.Date < DateTime.Today)
            throw new InvalidOperationException("La próxima gestión no puede programarse en el pasado.");
    }
    /// <summary>
    /// Null frequency and observations become empty strings, so validation and the later lowercase
    /// log text do not meet null.
    /// </summary>
    private static void NormalizeAgreement(AcuerdoPagoCrearDto dto)
    {
        dto.Frecuencia = (dto.Frecuencia ?? string.Empty).Trim();
        dto.Observaciones = (dto.Observaciones ?? string.Empty).Trim();
    }
    /// <summary>
    /// Between 2 and 24 installments, and the first due date must be strictly after today.
    /// </summary>
    private static void ValidateAgreement(AcuerdoPagoCrearDto dto)
    {
        if (dto.EstudianteId <= 0 || dto.FacturaId <= 0) throw new InvalidOperationException("Seleccione un estudiante y una factura pendiente.");
        if (!Frecuencias.Contains(dto.Frecuencia)) throw new InvalidOperationException("La frecuencia del acuerdo no es válida.");
        if (dto.CantidadCuotas is < 2 or > 24) throw new InvalidOperationException("La cantidad de cuotas debe estar entre 2 y 24.");
        if (dto.FechaPrimeraCuota.Date <= DateTime.Today) throw new InvalidOperationException("La primera cuota debe tener una fecha posterior al día de hoy.");
    }
    /// <summary>
    /// Returns the session user id and fails when there is none.
    /// </summary>
    private int RequireAuthenticatedUser()
    {
        return session.UsuarioId ?? throw new InvalidOperationException("La sesión del usuario no está disponible. Inicie sesión nuevamente.");
    }
    /// <summary>
    /// Trimming avoids a stray space when either name part is empty.
    /// </summary>
    private static string FullName(Estudiante student) => (student.Nombres + " " + student.Apellidos).Trim();
}
