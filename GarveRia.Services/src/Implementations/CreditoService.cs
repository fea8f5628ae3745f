/*
 * Manages student financing of unpaid invoices through its life cycle: a request, then approval
 * with an amortization table, then payments, voided payments, rejection or cancellation. Each
 * write path checks the session user, validates and normalizes its input, and wraps its checks and
 * writes in one serializable transaction where several rows change together, adding a system log
 * entry each time. The read paths first call ActualizarMorasAsync, so late fees accrued up to
 * today are stored before anything is listed. Late fees, installment states and credit balances
 * are always recomputed by the shared helpers AplicarMoraAcumulada and ActualizarEstadoCredito.
 * Interest and late fees are also pushed onto the linked invoice's totals and taken back off on
 * cancellation.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Data.Runtime;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.Services.Infrastructure;

namespace GarveRia.Services.Implementations;

public sealed class CreditoService : ICreditoService
{
    /// <summary>
    /// Canonical payment method names; NormalizarPago matches the user's text against these
    /// case-insensitively and stores the spelling from this list.
    /// </summary>
    private static readonly string[] MetodosPago = ["Efectivo", "Tarjeta", "Transferencia", "Cheque", "Otro"];
    /// <summary>
    /// Credit states that count as an open request or live credit; an invoice with a credit in any
    /// of these states cannot be financed again.
    /// </summary>
    private static readonly string[] EstadosActivos = ["Solicitado", "Activo", "Mora"];
    private readonly AppDbContext _context;
    private readonly UserSessionContext _session;

    public CreditoService(AppDbContext context, UserSessionContext session)
    {
        _context = context;
        _session = session;
    }

    /// <summary>
    /// Returns up to 500 of the newest non-voided invoices with a positive stored balance, leaving
    /// out any that already carry a live credit or a payment agreement in "Activo" or "Mora". The
    /// available balance is recomputed from the invoice total minus non-voided payments, not taken
    /// from BalancePendiente. Because Take(500) runs before the in-memory filters, fewer than 500
    /// rows may come back even when more invoices qualify.
    /// </summary>
    public async Task<List<CreditoFacturaDisponibleDto>> ObtenerFacturasDisponiblesAsync(string? filtro = null)
    {
        // Stores fresh late fees first, because accruing them changes invoice totals and balances
        // read below.
        await ActualizarMorasAsync();

        var query = _context.Facturas.AsNoTracking()
            .Include(x => x.Estudiante)!.ThenInclude(x => x!.Carrera)
            .Include(x => x.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.CreditosEstudiantiles)
            .Include(x => x.AcuerdosPago)
            .Where(x => x.Estado != "Anulada" && x.BalancePendiente > 0);

        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The term is passed through SqliteText.Upper and matched against upper-cased invoice
            // number, enrollment number and student names, so matching ignores letter case.
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x => x.NumeroFactura.ToUpper().Contains(search) ||
                                     x.Estudiante != null && (x.Estudiante.Matricula.ToUpper().Contains(search) ||
                                     x.Estudiante.Nombres.ToUpper().Contains(search) || x.Estudiante.Apellidos.ToUpper().Contains(search)));
        }

        var invoices = await query.OrderByDescending(x => x.Fecha).Take(500).ToListAsync();

        // These exclusions run in memory over the included collections, after the query has been
        // cut to 500 rows.
        return invoices
            .Where(x => !x.CreditosEstudiantiles.Any(c => EstadosActivos.Contains(c.Estado)) &&
                        !x.AcuerdosPago.Any(a => a.Estado is "Activo" or "Mora"))
            .Select(x =>
            {
                // Example: total 1,000 with non-voided payments of 300 and 200 gives Abonado 500
                // and BalanceDisponible 500; voided payments are ignored.
                var paid = x.Pagos.Where(p => p.Anulacion == null).Sum(p => p.Monto);
                return new CreditoFacturaDisponibleDto
                {
                    FacturaId = x.FacturaId, EstudianteId = x.EstudianteId, NumeroFactura = x.NumeroFactura,
                    Matricula = x.Estudiante?.Matricula ?? string.Empty, Estudiante = x.Estudiante is null ? "Estudiante no disponible" : NombreCompleto(x.Estudiante),
                    Carrera = x.Estudiante?.Carrera?.Nombre ?? string.Empty, TotalFactura = x.Total, Abonado = paid, BalanceDisponible = Math.Max(0, x.Total - paid)
                };
            })
            .Where(x => x.BalanceDisponible > 0)
            .ToList();
    }

    /// <summary>
    /// Creates a credit in "Solicitado" state for the remaining balance of an invoice; no
    /// installments are created and the invoice is not changed until AprobarAsync. The checks on
    /// invoice state, student status, existing credits and agreements, and the insert all run
    /// inside one serializable transaction, so they commit together or not at all. Returns the new
    /// credit reloaded as a list row.
    /// </summary>
    public async Task<CreditoListaDto> CrearSolicitudAsync(CreditoSolicitudCrearDto solicitud)
    {
        var userId = RequireAuthenticatedUser();
        NormalizarSolicitud(solicitud);
        await using var transaction = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        var invoice = await _context.Facturas
            .Include(x => x.Estudiante)
            .Include(x => x.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.CreditosEstudiantiles)
            .Include(x => x.AcuerdosPago)
            .FirstOrDefaultAsync(x => x.FacturaId == solicitud.FacturaId) ?? throw new InvalidOperationException("La factura seleccionada ya no existe.");

        // The student must exist and have academic status "Activo", compared without regard to
        // case.
        if (invoice.Estado == "Anulada") throw new InvalidOperationException("No se puede financiar una factura anulada.");
        if (invoice.Estudiante is null || !invoice.Estudiante.EstadoAcademico.Equals("Activo", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("El estudiante debe estar activo para solicitar financiamiento.");
        if (invoice.CreditosEstudiantiles.Any(x => EstadosActivos.Contains(x.Estado)))
            throw new InvalidOperationException("Esta factura ya tiene una solicitud o un crédito vigente.");
        if (invoice.AcuerdosPago.Any(x => x.Estado is "Activo" or "Mora"))
            throw new InvalidOperationException("La factura tiene un acuerdo de pago vigente. Debe cancelarlo antes de solicitar financiamiento.");

        // The amount to finance is the invoice total minus non-voided payments, floored at zero; a
        // fully paid invoice is refused on the next line.
        var paid = invoice.Pagos.Where(x => x.Anulacion == null).Sum(x => x.Monto);
        var balance = Math.Max(0, invoice.Total - paid);
        if (balance <= 0) throw new InvalidOperationException("La factura ya está pagada y no tiene balance para financiar.");

        var now = DateTime.Now;
        // MontoFinanciado, CapitalPendiente and SaldoPendiente all start at this balance; interest
        // is added only when the credit is approved.
        var credit = new CreditoEstudiantil
        {
            NumeroCredito = await GenerarNumeroCreditoAsync(now), EstudianteId = invoice.EstudianteId, FacturaId = invoice.FacturaId,
            FechaSolicitud = now, FechaPrimeraCuota = solicitud.FechaPrimeraCuota.Date, PlazoMeses = solicitud.PlazoMeses,
            TasaInteresAnual = solicitud.TasaInteresAnual, TasaMoraMensual = solicitud.TasaMoraMensual, MontoOriginalFactura = invoice.Total,
            AbonadoAntesFinanciar = paid, MontoFinanciado = balance, CapitalPendiente = balance, SaldoPendiente = balance,
            Estado = "Solicitado", Observaciones = solicitud.Observaciones, UsuarioCreadorId = userId, FechaCreacion = now
        };
        _context.CreditosEstudiantiles.Add(credit);
        _context.LogsSistema.Add(new LogSistema { Fecha = now, Modulo = "Créditos", Accion = "Solicitar", Detalle = $"{credit.NumeroCredito} · Factura {invoice.NumeroFactura} · RD$ {balance:N2} · {credit.PlazoMeses} meses" });

        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
        // Reloads after commit so the returned row carries the generated id and the student and
        // invoice data from the database.
        return await ObtenerListaPorIdAsync(credit.CreditoEstudiantilId) ?? throw new InvalidOperationException("La solicitud fue creada, pero no pudo recargarse.");
    }

    public async Task<List<CreditoListaDto>> BuscarCreditosAsync(string? filtro = null, string? estado = null)
    {
        await ActualizarMorasAsync();
        var query = _context.CreditosEstudiantiles.AsNoTracking()
            .Include(x => x.Estudiante).Include(x => x.Factura).Include(x => x.Cuotas)
            .AsQueryable();
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x => x.NumeroCredito.ToUpper().Contains(search) || x.Factura != null && x.Factura.NumeroFactura.ToUpper().Contains(search) ||
                                     x.Estudiante != null && (x.Estudiante.Matricula.ToUpper().Contains(search) || x.Estudiante.Nombres.ToUpper().Contains(search) || x.Estudiante.Apellidos.ToUpper().Contains(search)));
        }
        if (!string.IsNullOrWhiteSpace(estado) && !estado.Equals("Todos", StringComparison.OrdinalIgnoreCase))
            query = query.Where(x => x.Estado == estado);

        var credits = await query.OrderByDescending(x => x.FechaSolicitud).Take(1000).ToListAsync();
        return credits.Select(MapList).ToList();
    }

    /// <summary>
    /// Builds dashboard totals over every credit, loaded into memory after late fees are stored.
    /// Financed capital counts "Activo", "Mora" and "Pagado" credits; the outstanding portfolio and
    /// pending late fees count only "Activo" and "Mora".
    /// </summary>
    public async Task<CreditoResumenDto> ObtenerResumenAsync()
    {
        await ActualizarMorasAsync();
        var credits = await _context.CreditosEstudiantiles.AsNoTracking().Include(x => x.Cuotas).ToListAsync();
        return new CreditoResumenDto
        {
            SolicitudesPendientes = credits.Count(x => x.Estado == "Solicitado"), CreditosActivos = credits.Count(x => x.Estado == "Activo"),
            CreditosEnMora = credits.Count(x => x.Estado == "Mora"), CreditosPagados = credits.Count(x => x.Estado == "Pagado"),
            CapitalFinanciado = credits.Where(x => x.Estado is "Activo" or "Mora" or "Pagado").Sum(x => x.MontoFinanciado),
            CarteraPendiente = credits.Where(x => x.Estado is "Activo" or "Mora").Sum(x => x.SaldoPendiente),
            MoraPendiente = credits.Where(x => x.Estado is "Activo" or "Mora").SelectMany(x => x.Cuotas).Sum(x => Math.Max(0, x.MoraGenerada - x.MoraPagada))
        };
    }

    /// <summary>
    /// Stores fresh late fees for this one credit only, then loads it untracked with student,
    /// program, invoice, users, installments and payment applications; returns null when the id
    /// does not exist.
    /// </summary>
    public async Task<CreditoDetalleDto?> ObtenerDetalleAsync(int creditoId)
    {
        await ActualizarMorasAsync(creditoId);
        var credit = await _context.CreditosEstudiantiles.AsNoTracking()
            .Include(x => x.Estudiante).ThenInclude(x => x!.Carrera)
            .Include(x => x.Factura)
            .Include(x => x.UsuarioCreador)
            .Include(x => x.UsuarioAprobador)
            .Include(x => x.Cuotas)
            .Include(x => x.AplicacionesPago).ThenInclude(x => x.Pago).ThenInclude(x => x!.Anulacion)
            .FirstOrDefaultAsync(x => x.CreditoEstudiantilId == creditoId);
        return credit is null ? null : MapDetail(credit);
    }

    /// <summary>
    /// Turns a pending request into an active credit: it builds the amortization table, fills the
    /// credit's amounts and adds the interest to the invoice, all in one serializable transaction.
    /// Only "Solicitado" credits without installments, with a usable invoice, no live payment
    /// agreement and a first due date after today are accepted.
    /// </summary>
    public async Task AprobarAsync(int creditoId)
    {
        var userId = RequireAuthenticatedUser();
        await using var transaction = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        var credit = await _context.CreditosEstudiantiles
            .Include(x => x.Factura).ThenInclude(x => x!.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.Factura).ThenInclude(x => x!.AcuerdosPago)
            .Include(x => x.Cuotas)
            .FirstOrDefaultAsync(x => x.CreditoEstudiantilId == creditoId) ?? throw new InvalidOperationException("La solicitud seleccionada ya no existe.");

        if (credit.Estado != "Solicitado") throw new InvalidOperationException("Solo se pueden aprobar solicitudes pendientes.");
        if (credit.Factura is null || credit.Factura.Estado == "Anulada") throw new InvalidOperationException("La factura asociada no está disponible para financiamiento.");
        if (credit.Factura.AcuerdosPago.Any(x => x.Estado is "Activo" or "Mora"))
            throw new InvalidOperationException("La factura tiene un acuerdo de pago vigente. Debe cancelarlo antes de aprobar el financiamiento.");
        // Rechecked here because the date was only validated against the day the request was made,
        // and approval can happen later.
        if (credit.FechaPrimeraCuota.Date <= DateTime.Today) throw new InvalidOperationException("La primera cuota debe tener una fecha posterior al día de hoy.");
        if (credit.Cuotas.Count > 0) throw new InvalidOperationException("La solicitud ya contiene una tabla de amortización.");

        // The principal is recomputed from current payments, since the invoice may have received
        // payments after the request was made.
        var paid = credit.Factura.Pagos.Where(x => x.Anulacion == null).Sum(x => x.Monto);
        var principal = Math.Max(0, credit.Factura.Total - paid);
        if (principal <= 0) throw new InvalidOperationException("La factura fue pagada antes de aprobar el crédito.");

        // Example: principal 1,000 at 12% over 2 months gives installments 507.51 and 507.51,
        // interest 10.00 plus 5.02, so interest is 15.02 and total 1,015.02.
        var installments = CrearTablaAmortizacion(credit, principal);
        var interest = installments.Sum(x => x.Interes);
        var total = installments.Sum(x => x.MontoCuota);
        var now = DateTime.Now;

        credit.MontoOriginalFactura = credit.Factura.Total;
        credit.AbonadoAntesFinanciar = paid;
        credit.MontoFinanciado = principal;
        credit.InteresTotal = interest;
        credit.MontoTotalCredito = total;
        // The first installment's amount is shown as the monthly payment; the last installment can
        // differ by rounding.
        credit.CuotaMensual = installments.FirstOrDefault()?.MontoCuota ?? total;
        credit.CapitalPendiente = principal;
        // The credit balance starts at principal plus interest, while CapitalPendiente holds
        // principal only.
        credit.SaldoPendiente = total;
        credit.FechaAprobacion = now;
        credit.UsuarioAprobadorId = userId;
        credit.Estado = "Activo";
        credit.FechaActualizacion = now;
        foreach (var installment in installments) credit.Cuotas.Add(installment);

        // The invoice absorbs the credit's interest, so its total and balance rise by the same
        // amount, rounded to cents away from zero; CancelarAsync subtracts it again.
        credit.Factura.Total = decimal.Round(credit.Factura.Total + interest, 2, MidpointRounding.AwayFromZero);
        credit.Factura.BalancePendiente = decimal.Round(credit.Factura.BalancePendiente + interest, 2, MidpointRounding.AwayFromZero);
        // The invoice is marked "Parcial" when payments existed before financing and "Pendiente"
        // otherwise.
        credit.Factura.Estado = paid > 0 ? "Parcial" : "Pendiente";
        _context.LogsSistema.Add(new LogSistema { Fecha = now, Modulo = "Créditos", Accion = "Aprobar", Detalle = $"{credit.NumeroCredito} · Capital RD$ {principal:N2} · Interés RD$ {interest:N2} · {credit.PlazoMeses} cuotas" });
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Rejects a pending request with a trimmed reason of 5 to 500 characters; only "Solicitado"
    /// credits are accepted and the invoice is not touched, so no transaction is opened.
    /// </summary>
    public async Task RechazarAsync(int creditoId, string motivo)
    {
        RequireAuthenticatedUser();
        motivo = ValidarMotivo(motivo, "rechazo");
        var credit = await _context.CreditosEstudiantiles.FirstOrDefaultAsync(x => x.CreditoEstudiantilId == creditoId)
                     ?? throw new InvalidOperationException("La solicitud seleccionada ya no existe.");
        if (credit.Estado != "Solicitado") throw new InvalidOperationException("Solo se pueden rechazar solicitudes pendientes.");
        credit.Estado = "Rechazado"; credit.MotivoRechazo = motivo; credit.FechaActualizacion = DateTime.Now;
        _context.LogsSistema.Add(new LogSistema { Fecha = DateTime.Now, Modulo = "Créditos", Accion = "Rechazar", Detalle = $"{credit.NumeroCredito} · {motivo}" });
        await _context.SaveChangesAsync();
    }

    /// <summary>
    /// Cancels a request or live credit that has no non-voided payment applied, inside one
    /// serializable transaction. For "Activo" or "Mora" credits it first takes the credit's
    /// interest and late fees back off the invoice, then recomputes the invoice balance and state
    /// from its own payments.
    /// </summary>
    public async Task CancelarAsync(int creditoId, string motivo)
    {
        RequireAuthenticatedUser();
        motivo = ValidarMotivo(motivo, "cancelación");
        await using var transaction = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        var credit = await _context.CreditosEstudiantiles
            .Include(x => x.Factura).ThenInclude(x => x!.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.Cuotas)
            .Include(x => x.AplicacionesPago).ThenInclude(x => x.Pago).ThenInclude(x => x!.Anulacion)
            .FirstOrDefaultAsync(x => x.CreditoEstudiantilId == creditoId) ?? throw new InvalidOperationException("El crédito seleccionado ya no existe.");

        // "Pagado", "Rechazado" and "Cancelado" are final; "Solicitado", "Activo" and "Mora" can
        // be cancelled.
        if (credit.Estado is "Pagado" or "Rechazado" or "Cancelado") throw new InvalidOperationException("El crédito no se encuentra en un estado cancelable.");
        if (credit.AplicacionesPago.Any(x => x.Pago != null && x.Pago.Anulacion == null))
            throw new InvalidOperationException("No se puede cancelar un crédito con pagos aplicados. Debe completar el proceso financiero correspondiente.");

        // A "Solicitado" credit never changed the invoice, so only approved credits need their
        // interest and late fees removed.
        if (credit.Estado is "Activo" or "Mora" && credit.Factura is not null)
        {
            // Sums all late fees generated on the installments, as AplicarMoraAcumulada added each
            // increment to the invoice's Mora, Total and BalancePendiente.
            var moraGenerated = credit.Cuotas.Sum(x => x.MoraGenerada);
            credit.Factura.Mora = Math.Max(0, credit.Factura.Mora - moraGenerated);
            credit.Factura.Total = Math.Max(0, credit.Factura.Total - credit.InteresTotal - moraGenerated);
            var paid = credit.Factura.Pagos.Where(x => x.Anulacion == null).Sum(x => x.Monto);
            credit.Factura.BalancePendiente = Math.Max(0, credit.Factura.Total - paid);
            // An invoice with no balance left becomes "Pagada", one with payments "Parcial",
            // otherwise "Pendiente".
            credit.Factura.Estado = credit.Factura.BalancePendiente <= 0 ? "Pagada" : paid > 0 ? "Parcial" : "Pendiente";
        }

        credit.Estado = "Cancelado";
        credit.MotivoCancelacion = motivo;
        credit.FechaCancelacion = DateTime.Now;
        credit.FechaActualizacion = DateTime.Now;
        _context.LogsSistema.Add(new LogSistema { Fecha = DateTime.Now, Modulo = "Créditos", Accion = "Cancelar", Detalle = $"{credit.NumeroCredito} · {motivo}" });
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Records a payment against an active or overdue credit and spreads it over installments in
    /// order, inside one serializable transaction. It needs an open cash session, accrues today's
    /// late fees before checking the amount, writes a Pago, one application row per installment
    /// touched, a cash movement and a log entry, and returns the receipt and new balance.
    /// </summary>
    public async Task<CreditoPagoResultadoDto> RegistrarPagoAsync(CreditoPagoRegistrarDto solicitud)
    {
        var userId = RequireAuthenticatedUser();
        NormalizarPago(solicitud);
        await using var transaction = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        // Uses the most recently opened cash session among those in state "Abierta".
        var cashSession = await _context.CajasSesiones
            .Where(x => x.Estado == "Abierta")
            .OrderByDescending(x => x.FechaApertura)
            .FirstOrDefaultAsync() ?? throw new InvalidOperationException("Debe abrir la caja antes de registrar pagos de créditos.");

        var credit = await _context.CreditosEstudiantiles
            .Include(x => x.Factura).ThenInclude(x => x!.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.Cuotas)
            .FirstOrDefaultAsync(x => x.CreditoEstudiantilId == solicitud.CreditoEstudiantilId) ?? throw new InvalidOperationException("El crédito seleccionado ya no existe.");

        if (credit.Estado is not ("Activo" or "Mora")) throw new InvalidOperationException("Solo se pueden registrar pagos a créditos activos o en mora.");
        if (credit.Factura is null) throw new InvalidOperationException("No se encontró la factura asociada al crédito.");
        // Late fees are brought up to today before comparing the amount, so the payment limit
        // includes them.
        AplicarMoraAcumulada(credit, credit.Factura, DateTime.Today);
        ActualizarEstadoCredito(credit);
        // An amount above the credit balance is refused, which keeps the distribution below from
        // being left with an undistributed remainder.
        if (solicitud.Monto > credit.SaldoPendiente)
            throw new InvalidOperationException($"El pago supera el saldo del crédito: RD$ {credit.SaldoPendiente:N2}.");

        var now = DateTime.Now;
        var payment = new Pago
        {
            FacturaId = credit.FacturaId, Factura = credit.Factura, Fecha = now, Monto = decimal.Round(solicitud.Monto, 2, MidpointRounding.AwayFromZero),
            TipoPago = solicitud.TipoPago, NumeroRecibo = await GenerarNumeroReciboAsync(now), Observacion = solicitud.Observacion
        };
        _context.Pagos.Add(payment);
        // Saved early so the payment receives its PagoId, which the application rows and the cash
        // movement below need.
        await _context.SaveChangesAsync();

        var pending = payment.Monto;
        // Walks installments by number and fills each one in the order late fee, then interest,
        // then capital before moving on. Example: paying 100 into an installment with late fee 5,
        // interest 10 and capital 497.51 pending applies 5, 10 and 85 and stops with nothing left.
        foreach (var installment in credit.Cuotas.OrderBy(x => x.NumeroCuota))
        {
            if (pending <= 0) break;
            var moraPending = Math.Max(0, installment.MoraGenerada - installment.MoraPagada);
            var interestPending = Math.Max(0, installment.Interes - installment.InteresPagado);
            var capitalPending = Math.Max(0, installment.Capital - installment.CapitalPagado);
            // Installments that are already fully paid are skipped without writing an application
            // row.
            if (moraPending + interestPending + capitalPending <= 0) continue;

            var mora = Math.Min(pending, moraPending); pending -= mora;
            var interest = Math.Min(pending, interestPending); pending -= interest;
            var capital = Math.Min(pending, capitalPending); pending -= capital;
            var appliedTotal = mora + interest + capital;
            if (appliedTotal <= 0) continue;

            installment.MoraPagada += mora;
            installment.InteresPagado += interest;
            installment.CapitalPagado += capital;
            installment.FechaUltimoPago = now;
            _context.CreditoPagoAplicaciones.Add(new CreditoPagoAplicacion
            {
                CreditoEstudiantilId = credit.CreditoEstudiantilId, CreditoCuotaId = installment.CreditoCuotaId, PagoId = payment.PagoId,
                Fecha = now, MontoCapital = capital, MontoInteres = interest, MontoMora = mora, MontoTotal = appliedTotal
            });
        }
        // A remainder of more than 0.009 aborts the operation; leaving the using block without
        // CommitAsync rolls the transaction back, including the saved payment.
        if (pending > 0.009m) throw new InvalidOperationException("No fue posible distribuir completamente el pago en la tabla de amortización.");

        ActualizarEstadoCredito(credit);
        // The Pago added above is attached to this invoice through its navigation, so it is
        // counted here alongside earlier non-voided payments.
        var paid = credit.Factura.Pagos.Where(x => x.Anulacion == null).Sum(x => x.Monto);
        credit.Factura.BalancePendiente = Math.Max(0, credit.Factura.Total - paid);
        // The invoice becomes "Pagada" when nothing remains and "Parcial" otherwise, as it has at
        // least this payment.
        credit.Factura.Estado = credit.Factura.BalancePendiente <= 0 ? "Pagada" : "Parcial";
        _context.MovimientosCaja.Add(new MovimientoCaja
        {
            CajaSesionId = cashSession.CajaSesionId, PagoId = payment.PagoId, Fecha = now, Tipo = "Pago", Concepto = "Pago crédito " + credit.NumeroCredito + " · " + payment.NumeroRecibo,
            Monto = payment.Monto, MetodoPago = payment.TipoPago, Referencia = solicitud.Referencia, Observacion = solicitud.Observacion, UsuarioId = userId
        });
        _context.LogsSistema.Add(new LogSistema { Fecha = now, Modulo = "Créditos", Accion = "Pagar", Detalle = $"{credit.NumeroCredito} · {payment.NumeroRecibo} · RD$ {payment.Monto:N2} · Saldo RD$ {credit.SaldoPendiente:N2}" });
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
        return new CreditoPagoResultadoDto { PagoId = payment.PagoId, NumeroRecibo = payment.NumeroRecibo, NumeroCredito = credit.NumeroCredito, Monto = payment.Monto, NuevoSaldo = credit.SaldoPendiente, EstadoCredito = credit.Estado };
    }

    /// <summary>
    /// Voids a credit payment inside one serializable transaction: it undoes the amounts the
    /// payment put on each installment, records the annulment and a negative cash movement, then
    /// recomputes the credit and the invoice. Payments must be voided newest first, so only the
    /// latest non-voided payment of a credit can be voided.
    /// </summary>
    public async Task AnularPagoAsync(int pagoId, string motivo)
    {
        var userId = RequireAuthenticatedUser();
        motivo = ValidarMotivo(motivo, "anulación");
        await using var transaction = await _context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);

        var cashSession = await _context.CajasSesiones
            .Where(x => x.Estado == "Abierta")
            .OrderByDescending(x => x.FechaApertura)
            .FirstOrDefaultAsync() ?? throw new InvalidOperationException("Debe abrir la caja antes de anular pagos de créditos.");

        var payment = await _context.Pagos
            .Include(x => x.Factura).ThenInclude(x => x!.Pagos).ThenInclude(x => x.Anulacion)
            .Include(x => x.AplicacionesCredito).ThenInclude(x => x.CreditoCuota)
            .Include(x => x.AplicacionesCredito).ThenInclude(x => x.CreditoEstudiantil).ThenInclude(x => x!.Cuotas)
            .Include(x => x.Anulacion)
            .FirstOrDefaultAsync(x => x.PagoId == pagoId) ?? throw new InvalidOperationException("El pago seleccionado ya no existe.");

        if (payment.Anulacion != null) throw new InvalidOperationException("Este pago ya fue anulado.");
        // Only payments with credit application rows belong to this module; ordinary invoice
        // payments are refused.
        if (payment.AplicacionesCredito.Count == 0) throw new InvalidOperationException("El pago seleccionado no pertenece al módulo de créditos.");
        var credit = payment.AplicacionesCredito.First().CreditoEstudiantil ?? throw new InvalidOperationException("No se encontró el crédito asociado al pago.");

        // A later payment is one with a later date, or the same date and a higher PagoId, that has
        // not been voided; that tie-break keeps the order total even when two payments share a
        // timestamp.
        var hasLaterPayments = await _context.CreditoPagoAplicaciones
            .AsNoTracking()
            .Include(x => x.Pago).ThenInclude(x => x!.Anulacion)
            .Where(x => x.CreditoEstudiantilId == credit.CreditoEstudiantilId && x.PagoId != pagoId && x.Pago != null && x.Pago.Anulacion == null && (x.Pago.Fecha > payment.Fecha || (x.Pago.Fecha == payment.Fecha && x.PagoId > pagoId)))
            .AnyAsync();
        if (hasLaterPayments) throw new InvalidOperationException("Para conservar la secuencia de amortización, primero debe anular los pagos posteriores de este crédito.");

        foreach (var application in payment.AplicacionesCredito)
        {
            var installment = application.CreditoCuota ?? throw new InvalidOperationException("No se encontró una cuota asociada al pago.");
            // Each paid amount is reduced by what this payment applied and floored at zero; the
            // last-payment date is cleared because the earlier one is not kept.
            installment.CapitalPagado = Math.Max(0, installment.CapitalPagado - application.MontoCapital);
            installment.InteresPagado = Math.Max(0, installment.InteresPagado - application.MontoInteres);
            installment.MoraPagada = Math.Max(0, installment.MoraPagada - application.MontoMora);
            installment.FechaUltimoPago = null;
        }
        _context.PagosAnulaciones.Add(new PagoAnulacion { PagoId = payment.PagoId, Fecha = DateTime.Now, Motivo = motivo, UsuarioId = userId });
        // The cash movement carries the negative amount, so it offsets the original payment in the
        // open session's totals.
        _context.MovimientosCaja.Add(new MovimientoCaja
        {
            CajaSesionId = cashSession.CajaSesionId, PagoId = payment.PagoId, Fecha = DateTime.Now, Tipo = "Anulación", Concepto = "Anulación pago crédito " + credit.NumeroCredito + " · " + payment.NumeroRecibo,
            Monto = -payment.Monto, MetodoPago = payment.TipoPago, Referencia = payment.NumeroRecibo, Observacion = motivo, UsuarioId = userId
        });
        // The credit's installments are the same tracked instances as the application's
        // CreditoCuota, so the recalculation sees the reversed amounts.
        ActualizarEstadoCredito(credit);
        if (payment.Factura is not null && payment.Factura.Estado != "Anulada")
        {
            // Sums the other non-voided payments and excludes the voided one by id.
            var paid = payment.Factura.Pagos.Where(x => x.PagoId != payment.PagoId && x.Anulacion == null).Sum(x => x.Monto);
            payment.Factura.BalancePendiente = Math.Max(0, payment.Factura.Total - paid);
            // The invoice goes back to "Parcial" when other payments remain and "Pendiente" when
            // none remain; a voided invoice is left as it is.
            payment.Factura.Estado = paid > 0 ? "Parcial" : "Pendiente";
        }
        _context.LogsSistema.Add(new LogSistema { Fecha = DateTime.Now, Modulo = "Créditos", Accion = "Anular pago", Detalle = $"{credit.NumeroCredito} · {payment.NumeroRecibo} · RD$ {payment.Monto:N2} · {motivo}" });
        await _context.SaveChangesAsync();
        await transaction.CommitAsync();
    }

    /// <summary>
    /// Accrues late fees up to today on tracked "Activo" and "Mora" credits, all of them or only
    /// the one given, and recomputes each credit's state and balances. It saves only when a late
    /// fee, a credit state or a balance actually changed, so repeated reads on the same day do not
    /// write again.
    /// </summary>
    private async Task ActualizarMorasAsync(int? creditoId = null)
    {
        var query = _context.CreditosEstudiantiles.Include(x => x.Cuotas).Include(x => x.Factura)
            .Where(x => x.Estado == "Activo" || x.Estado == "Mora");
        if (creditoId.HasValue) query = query.Where(x => x.CreditoEstudiantilId == creditoId.Value);
        var credits = await query.ToListAsync();
        var changed = false;
        foreach (var credit in credits)
            if (credit.Factura is not null)
            {
                changed |= AplicarMoraAcumulada(credit, credit.Factura, DateTime.Today);
                var previousStatus = credit.Estado; var previousBalance = credit.SaldoPendiente;
                ActualizarEstadoCredito(credit);
                changed |= previousStatus != credit.Estado || previousBalance != credit.SaldoPendiente;
            }
        if (changed) await _context.SaveChangesAsync();
    }

    private static bool AplicarMoraAcumulada(CreditoEstudiantil credit, Factura invoice, DateTime today)
    {
        // A zero late-fee rate means no late fees are ever accrued for this credit.
        if (credit.TasaMoraMensual <= 0) return false;
        var changed = false;
        // Only installments whose due date is strictly before today accrue; the due day itself is
        // not late.
        foreach (var installment in credit.Cuotas.Where(x => x.FechaVencimiento.Date < today.Date))
        {
            // The base is the unpaid capital and interest; unpaid late fees are not included, so
            // late fees do not compound.
            var overdueBase = Math.Max(0, installment.Capital + installment.Interes - installment.CapitalPagado - installment.InteresPagado);
            if (overdueBase <= 0) continue;
            var daysLate = Math.Max(0, (today.Date - installment.FechaVencimiento.Date).Days);
            // The fee is the monthly rate prorated by 30-day months, recomputed from scratch each
            // day. Example: base 500, rate 2 and 15 days late give 500 × 0.02 × 15 / 30 = 5.00.
            var targetMora = decimal.Round(overdueBase * (credit.TasaMoraMensual / 100m) * daysLate / 30m, 2, MidpointRounding.AwayFromZero);
            // Only the difference from what was already generated is added, so calling this twice
            // on one day adds nothing the second time; with 3.00 already generated and a target of
            // 5.00, 2.00 is added.
            var incremento = Math.Max(0, targetMora - installment.MoraGenerada);
            if (incremento <= 0) continue;
            // Every increment is also added to the invoice's Mora, Total and BalancePendiente,
            // which CancelarAsync later reverses.
            installment.MoraGenerada += incremento; invoice.Mora += incremento; invoice.Total += incremento; invoice.BalancePendiente += incremento; changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Recomputes each installment's state, then the credit's pending capital, pending balance and
    /// state, from the installments' paid and generated amounts; it changes nothing in the database
    /// by itself.
    /// </summary>
    private static void ActualizarEstadoCredito(CreditoEstudiantil credit)
    {
        var today = DateTime.Today;
        foreach (var installment in credit.Cuotas)
        {
            var balance = Math.Max(0, installment.Capital + installment.Interes - installment.CapitalPagado - installment.InteresPagado);
            var mora = Math.Max(0, installment.MoraGenerada - installment.MoraPagada);
            // The order is: "Pagada" when capital, interest and late fee are all covered, else
            // "Vencida" when the due date has passed, else "Parcial" when anything was paid, else
            // "Pendiente".
            installment.Estado = balance <= 0 && mora <= 0 ? "Pagada" : installment.FechaVencimiento.Date < today ? "Vencida" : installment.CapitalPagado + installment.InteresPagado + installment.MoraPagada > 0 ? "Parcial" : "Pendiente";
        }
        credit.CapitalPendiente = decimal.Round(credit.Cuotas.Sum(x => Math.Max(0, x.Capital - x.CapitalPagado)), 2);
        // The balance is unpaid capital and interest plus unpaid late fee over all installments,
        // each part floored at zero.
        credit.SaldoPendiente = decimal.Round(credit.Cuotas.Sum(x => Math.Max(0, x.Capital + x.Interes - x.CapitalPagado - x.InteresPagado) + Math.Max(0, x.MoraGenerada - x.MoraPagada)), 2);
        // The credit is "Pagado" with no balance, "Mora" when any installment is "Vencida", and
        // "Activo" otherwise.
        credit.Estado = credit.SaldoPendiente <= 0 ? "Pagado" : credit.Cuotas.Any(x => x.Estado == "Vencida") ? "Mora" : "Activo";
        credit.FechaActualizacion = DateTime.Now;
    }

    /// <summary>
    /// Builds a fixed-payment amortization table using the standard annuity formula on a monthly
    /// rate of annual rate / 1200. Each month's interest is charged on the remaining balance and
    /// the rest of the payment goes to capital; the final month takes whatever balance remains, so
    /// rounding drift lands there.
    /// </summary>
    private static List<CreditoCuota> CrearTablaAmortizacion(CreditoEstudiantil credit, decimal principal)
    {
        var monthlyRate = credit.TasaInteresAnual / 1200m;
        decimal payment;
        // With zero interest the principal is split evenly. Example: 1,000 over 3 months gives
        // 333.33, 333.33 and a final 333.34.
        if (monthlyRate == 0) payment = principal / credit.PlazoMeses;
        else { var factor = Math.Pow(1d + (double)monthlyRate, credit.PlazoMeses); payment = principal * monthlyRate * (decimal)factor / ((decimal)factor - 1); }
        payment = decimal.Round(payment, 2, MidpointRounding.AwayFromZero);
        var result = new List<CreditoCuota>();
        var balance = principal;
        for (var month = 1; month <= credit.PlazoMeses; month++)
        {
            var interest = decimal.Round(balance * monthlyRate, 2, MidpointRounding.AwayFromZero);
            var capital = month == credit.PlazoMeses ? balance : decimal.Round(payment - interest, 2, MidpointRounding.AwayFromZero);
            // Capital of zero or less means interest would eat the whole payment, and the request
            // is refused instead of building a table that never amortizes.
            if (capital <= 0) throw new InvalidOperationException("La tasa y el plazo seleccionados no producen una tabla de amortización válida.");
            capital = Math.Min(balance, capital);
            var total = decimal.Round(capital + interest, 2, MidpointRounding.AwayFromZero);
            // Due dates are monthly from the first due date: installment n falls n − 1 months
            // after it.
            result.Add(new CreditoCuota { NumeroCuota = month, FechaVencimiento = credit.FechaPrimeraCuota.Date.AddMonths(month - 1), Capital = capital, Interes = interest, MontoCuota = total, Estado = "Pendiente" });
            balance = decimal.Round(Math.Max(0, balance - capital), 2, MidpointRounding.AwayFromZero);
        }
        return result;
    }

    /// <summary>
    /// Loads one credit untracked with the data MapList needs; returns null when the id is absent.
    /// </summary>
    private async Task<CreditoListaDto?> ObtenerListaPorIdAsync(int id)
    {
        var credit = await _context.CreditosEstudiantiles.AsNoTracking().Include(x => x.Estudiante).Include(x => x.Factura).Include(x => x.Cuotas).FirstOrDefaultAsync(x => x.CreditoEstudiantilId == id);
        return credit is null ? null : MapList(credit);
    }

    /// <summary>
    /// Flattens a credit into a list row; pending late fees are computed from the installments,
    /// while the overdue count relies on the stored installment states.
    /// </summary>
    private static CreditoListaDto MapList(CreditoEstudiantil credit) => new()
    {
        CreditoEstudiantilId = credit.CreditoEstudiantilId, NumeroCredito = credit.NumeroCredito, FechaSolicitud = credit.FechaSolicitud,
        Matricula = credit.Estudiante?.Matricula ?? string.Empty, Estudiante = credit.Estudiante is null ? "Estudiante no disponible" : NombreCompleto(credit.Estudiante),
        NumeroFactura = credit.Factura?.NumeroFactura ?? string.Empty, PlazoMeses = credit.PlazoMeses, TasaInteresAnual = credit.TasaInteresAnual,
        MontoFinanciado = credit.MontoFinanciado, SaldoPendiente = credit.SaldoPendiente, MoraPendiente = credit.Cuotas.Sum(x => Math.Max(0, x.MoraGenerada - x.MoraPagada)),
        CuotasVencidas = credit.Cuotas.Count(x => x.Estado == "Vencida"), Estado = credit.Estado
    };

    private static CreditoDetalleDto MapDetail(CreditoEstudiantil credit)
    {
        // Groups application rows by payment, since one payment can span several installments, and
        // sums capital, interest and late fee per payment; voided payments stay in the list marked
        // "Anulado".
        var payments = credit.AplicacionesPago
            .Where(x => x.Pago is not null)
            .GroupBy(x => x.PagoId)
            .Select(group =>
            {
                var payment = group.First().Pago!;
                return new CreditoPagoDto
                {
                    PagoId = payment.PagoId, Fecha = payment.Fecha, NumeroRecibo = payment.NumeroRecibo, Monto = payment.Monto,
                    Capital = group.Sum(x => x.MontoCapital), Interes = group.Sum(x => x.MontoInteres), Mora = group.Sum(x => x.MontoMora),
                    TipoPago = payment.TipoPago, Estado = payment.Anulacion == null ? "Aplicado" : "Anulado"
                };
            })
            .OrderByDescending(x => x.Fecha)
            .ToList();

        return new CreditoDetalleDto
        {
            CreditoEstudiantilId = credit.CreditoEstudiantilId, NumeroCredito = credit.NumeroCredito, Estado = credit.Estado, FechaSolicitud = credit.FechaSolicitud, FechaAprobacion = credit.FechaAprobacion,
            Matricula = credit.Estudiante?.Matricula ?? string.Empty, Estudiante = credit.Estudiante is null ? "Estudiante no disponible" : NombreCompleto(credit.Estudiante),
            Documento = credit.Estudiante?.Documento ?? string.Empty, Carrera = credit.Estudiante?.Carrera?.Nombre ?? string.Empty, NumeroFactura = credit.Factura?.NumeroFactura ?? string.Empty,
            PlazoMeses = credit.PlazoMeses, TasaInteresAnual = credit.TasaInteresAnual, TasaMoraMensual = credit.TasaMoraMensual, FechaPrimeraCuota = credit.FechaPrimeraCuota,
            MontoOriginalFactura = credit.MontoOriginalFactura, AbonadoAntesFinanciar = credit.AbonadoAntesFinanciar, MontoFinanciado = credit.MontoFinanciado,
            InteresTotal = credit.InteresTotal, MontoTotalCredito = credit.MontoTotalCredito, CuotaMensual = credit.CuotaMensual, CapitalPendiente = credit.CapitalPendiente,
            SaldoPendiente = credit.SaldoPendiente, MoraPendiente = credit.Cuotas.Sum(x => Math.Max(0, x.MoraGenerada - x.MoraPagada)), Observaciones = credit.Observaciones,
            MotivoRechazo = credit.MotivoRechazo, MotivoCancelacion = credit.MotivoCancelacion, CreadoPor = credit.UsuarioCreador?.NombreCompleto ?? "Sistema",
            AprobadoPor = credit.UsuarioAprobador?.NombreCompleto ?? string.Empty,
            Cuotas = credit.Cuotas.OrderBy(x => x.NumeroCuota).Select(x => new CreditoCuotaDto
            {
                CreditoCuotaId = x.CreditoCuotaId, NumeroCuota = x.NumeroCuota, FechaVencimiento = x.FechaVencimiento, Capital = x.Capital, Interes = x.Interes,
                MontoCuota = x.MontoCuota, CapitalPagado = x.CapitalPagado, InteresPagado = x.InteresPagado, MoraGenerada = x.MoraGenerada, MoraPagada = x.MoraPagada,
                SaldoCuota = Math.Max(0, x.Capital + x.Interes - x.CapitalPagado - x.InteresPagado), MoraPendiente = Math.Max(0, x.MoraGenerada - x.MoraPagada), Estado = x.Estado
            }).ToList(), Pagos = payments
        };
    }

    /// <summary>
    /// Validates a new request and normalizes it in place: term 1 to 60 months, annual rate 0 to
    /// 60, monthly late-fee rate 0 to 10, first due date after today. Rates are rounded to 4
    /// decimals and the notes are trimmed, with null treated as empty, then limited to 1,000
    /// characters.
    /// </summary>
    private static void NormalizarSolicitud(CreditoSolicitudCrearDto request)
    {
        if (request.FacturaId <= 0) throw new InvalidOperationException("Debe seleccionar una factura con balance pendiente.");
        if (request.PlazoMeses is < 1 or > 60) throw new InvalidOperationException("El plazo debe estar entre 1 y 60 meses.");
        if (request.TasaInteresAnual is < 0 or > 60) throw new InvalidOperationException("La tasa anual debe estar entre 0 % y 60 %.");
        if (request.TasaMoraMensual is < 0 or > 10) throw new InvalidOperationException("La tasa de mora mensual debe estar entre 0 % y 10 %.");
        if (request.FechaPrimeraCuota.Date <= DateTime.Today) throw new InvalidOperationException("La primera cuota debe ser posterior al día de hoy.");
        request.TasaInteresAnual = decimal.Round(request.TasaInteresAnual, 4); request.TasaMoraMensual = decimal.Round(request.TasaMoraMensual, 4);
        request.Observaciones = (request.Observaciones ?? string.Empty).Trim();
        if (request.Observaciones.Length > 1000) throw new InvalidOperationException("Las observaciones no pueden superar 1,000 caracteres.");
    }

    /// <summary>
    /// Validates a payment and normalizes it in place: amount greater than zero and at most
    /// 100,000,000, rounded to cents; payment method mapped to its canonical name; reference and
    /// note trimmed with null treated as empty.
    /// </summary>
    private static void NormalizarPago(CreditoPagoRegistrarDto request)
    {
        if (request.CreditoEstudiantilId <= 0) throw new InvalidOperationException("Debe seleccionar un crédito.");
        if (request.Monto <= 0 || request.Monto > 100000000) throw new InvalidOperationException("El monto indicado no es válido.");
        request.Monto = decimal.Round(request.Monto, 2, MidpointRounding.AwayFromZero);
        var candidate = (request.TipoPago ?? string.Empty).Trim();
        request.TipoPago = MetodosPago.FirstOrDefault(x => x.Equals(candidate, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("El método de pago seleccionado no es válido.");
        request.Referencia = (request.Referencia ?? string.Empty).Trim();
        request.Observacion = (request.Observacion ?? string.Empty).Trim();
        // Any method other than "Efectivo" needs a reference of at least 3 characters.
        if (request.TipoPago != "Efectivo" && request.Referencia.Length < 3) throw new InvalidOperationException("Debe indicar la referencia para pagos no realizados en efectivo.");
        if (request.Referencia.Length > 100 || request.Observacion.Length > 500) throw new InvalidOperationException("La referencia o la observación supera la longitud permitida.");
    }

    /// <summary>
    /// Trims the reason, treating null as empty, and enforces 5 to 500 characters; the operation
    /// name only goes into the error message.
    /// </summary>
    private static string ValidarMotivo(string motivo, string operation)
    {
        motivo = (motivo ?? string.Empty).Trim();
        if (motivo.Length < 5) throw new InvalidOperationException("Debe indicar un motivo de " + operation + " de al menos 5 caracteres.");
        if (motivo.Length > 500) throw new InvalidOperationException("El motivo de " + operation + " no puede superar 500 caracteres.");
        return motivo;
    }

    /// <summary>
    /// Builds numbers with a "CR-" prefix plus the date as yyyyMMdd and a four-digit counter. The
    /// counter starts at the count of numbers already using that prefix plus one and increases
    /// until an unused number is found; with three existing numbers for the date, the first try
    /// ends in 0004.
    /// </summary>
    private async Task<string> GenerarNumeroCreditoAsync(DateTime date)
    {
        var prefix = $"CR-{date:yyyyMMdd}-";
        var next = await _context.CreditosEstudiantiles.CountAsync(x => x.NumeroCredito.StartsWith(prefix)) + 1;
        while (true) { var candidate = $"{prefix}{next:0000}"; if (!await _context.CreditosEstudiantiles.AnyAsync(x => x.NumeroCredito == candidate)) return candidate; next++; }
    }

    /// <summary>
    /// Same scheme as GenerarNumeroCreditoAsync, using the "REC-" prefix and the receipt numbers of
    /// all payments.
    /// </summary>
    private async Task<string> GenerarNumeroReciboAsync(DateTime date)
    {
        var prefix = $"REC-{date:yyyyMMdd}-";
        var next = await _context.Pagos.CountAsync(x => x.NumeroRecibo.StartsWith(prefix)) + 1;
        while (true) { var candidate = $"{prefix}{next:0000}"; if (!await _context.Pagos.AnyAsync(x => x.NumeroRecibo == candidate)) return candidate; next++; }
    }

    /// <summary>
    /// Returns the session user's id, or throws when the session has none; write operations call
    /// this first.
    /// </summary>
    private int RequireAuthenticatedUser() => _session.UsuarioId ?? throw new InvalidOperationException("La sesión del usuario no está disponible. Cierre el sistema e inicie sesión nuevamente.");
    private static string NombreCompleto(Estudiante student) => (student.Nombres + " " + student.Apellidos).Trim();
}
