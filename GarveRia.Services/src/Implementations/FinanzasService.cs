/*
 * Handles invoices, payments and cash register sessions through the EF Core context, and returns
 * DTOs to its callers. Read methods use no-tracking queries. Each one works out the amount paid on
 * an invoice from its payments that have no annulment, and derives balance and state from that sum
 * through MapInvoice and ResolveInvoiceState. Write methods first get the user from
 * UserSessionContext, then run a serializable transaction, save once or twice and commit. Payment,
 * annulment and manual movement writes need an open cash session and add a MovimientoCaja to it,
 * and every write adds a LogSistema entry. A session's cash figures are derived from its movements
 * in MapCashSession, and only movements whose method is exactly "Efectivo" count as cash.
 */
using Microsoft.EntityFrameworkCore;
using GarveRia.Data.Context;
using GarveRia.Data.Entities;
using GarveRia.Data.Runtime;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.Services.Infrastructure;

namespace GarveRia.Services.Implementations;

public sealed class FinanzasService : IFinanzasService
{
    /// <summary>
    /// Canonical spellings of the payment methods. NormalizarMetodoPago returns the matching entry
    /// from this list rather than the caller's text, so "tarjeta" or " EFECTIVO " is stored as
    /// "Tarjeta" or "Efectivo". MapCashSession relies on that exact casing when it filters cash
    /// movements.
    /// </summary>
    private static readonly string[] MetodosPago =
    {
        "Efectivo",
        "Tarjeta",
        "Transferencia",
        "Cheque",
        "Otro"
    };

    private readonly AppDbContext _context;
    /// <summary>
    /// Source of the acting user's id and display name. RequireAuthenticatedUser and
    /// CurrentUserName read it, and every write method fails before touching the database when it
    /// holds no UsuarioId.
    /// </summary>
    private readonly UserSessionContext _session;

    public FinanzasService(AppDbContext context, UserSessionContext session)
    {
        _context = context;
        _session = session;
    }

    /// <summary>
    /// Loads the invoices with the student, period and payments plus annulments that MapInvoice
    /// needs. It applies the text filter in the database and the state filter in memory on the
    /// mapped DTOs.
    /// </summary>
    public async Task<List<FacturaListaDto>> BuscarFacturasAsync(string? filtro = null, string? estado = null)
    {
        var query = _context.Facturas
            .AsNoTracking()
            .Include(x => x.Estudiante)
            .Include(x => x.Inscripcion)
            .ThenInclude(x => x.PeriodoAcademico)
            .Include(x => x.Pagos)
            .ThenInclude(x => x.Anulacion)
            .AsQueryable();

        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // The search term goes through SqliteText.Upper and is compared against ToUpper of
            // each column, so case does not matter. The Estudiante null check lets an invoice with
            // no student still match on its number.
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x =>
                x.NumeroFactura.ToUpper().Contains(search) ||
                x.Estudiante != null && (
                    x.Estudiante.Matricula.ToUpper().Contains(search) ||
                    x.Estudiante.Nombres.ToUpper().Contains(search) ||
                    x.Estudiante.Apellidos.ToUpper().Contains(search)));
        }

        // The cap of the 1000 newest invoices by Fecha is applied before the state filter. A state
        // whose invoices are all older than those 1000 therefore returns an empty list.
        var invoices = await query
            .OrderByDescending(x => x.Fecha)
            .Take(1000)
            .ToListAsync()
            .ConfigureAwait(false);

        var result = invoices.Select(MapInvoice).ToList();

        if (!string.IsNullOrWhiteSpace(estado) && !estado.Equals("Todos", StringComparison.OrdinalIgnoreCase))
        {
            var selected = estado.Trim();
            result = result
                .Where(x => x.EstadoVisual.Equals(selected, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        return result;
    }

    /// <summary>
    /// Summarises every invoice whose stored Estado is not "Anulada". Student and enrollment are
    /// not loaded because only the amounts and flags from MapInvoice are read. Pending and paid
    /// together count every loaded invoice, since the split is balance &gt; 0 against balance &lt;=
    /// 0. Example: totals 1000 and 500 with active payments 400 and 500 give TotalFacturado 1500,
    /// TotalCobrado 900, BalancePendiente 600, one pending and one paid.
    /// </summary>
    public async Task<FacturaResumenDto> ObtenerResumenFacturasAsync()
    {
        var invoices = await _context.Facturas
            .AsNoTracking()
            .Where(x => x.Estado != "Anulada")
            .Include(x => x.Pagos)
            .ThenInclude(x => x.Anulacion)
            .ToListAsync()
            .ConfigureAwait(false);

        var mapped = invoices.Select(MapInvoice).ToList();
        return new FacturaResumenDto
        {
            TotalFacturado = mapped.Sum(x => x.Total),
            TotalCobrado = mapped.Sum(x => x.Pagado),
            BalancePendiente = mapped.Sum(x => x.BalancePendiente),
            FacturasPendientes = mapped.Count(x => x.BalancePendiente > 0),
            FacturasPagadas = mapped.Count(x => x.BalancePendiente <= 0),
            FacturasVencidas = mapped.Count(x => x.EstaVencida && x.BalancePendiente > 0)
        };
    }

    /// <summary>
    /// Returns null for an unknown id. Enrollment is included twice because EF Core needs a
    /// separate Include chain for each path: one for the period and one for the details with their
    /// subjects.
    /// </summary>
    public async Task<FacturaDetalleDto?> ObtenerFacturaDetalleAsync(int facturaId)
    {
        var invoice = await _context.Facturas
            .AsNoTracking()
            .Include(x => x.Estudiante)
            .ThenInclude(x => x.Carrera)
            .Include(x => x.Inscripcion)
            .ThenInclude(x => x.PeriodoAcademico)
            .Include(x => x.Inscripcion)
            .ThenInclude(x => x.Detalles)
            .ThenInclude(x => x.Materia)
            .Include(x => x.Pagos)
            .ThenInclude(x => x.Anulacion)
            .FirstOrDefaultAsync(x => x.FacturaId == facturaId)
            .ConfigureAwait(false);

        if (invoice is null)
        {
            return null;
        }

        // Maps each payment id to the Referencia of its newest "Pago" cash movement. Sorting by
        // Fecha descending before the in-memory GroupBy makes First() the latest one. When there
        // are no payments the query is skipped, and a payment with no movement gets null, which
        // MapPayment shows as an empty string.
        var paymentIds = invoice.Pagos.Select(x => x.PagoId).ToList();
        Dictionary<int, string> references = paymentIds.Count == 0
            ? new Dictionary<int, string>()
            : (await _context.MovimientosCaja
                .AsNoTracking()
                .Where(x => x.PagoId.HasValue && paymentIds.Contains(x.PagoId.Value) && x.Tipo == "Pago")
                .OrderByDescending(x => x.Fecha)
                .ToListAsync()
                .ConfigureAwait(false))
                .GroupBy(x => x.PagoId!.Value)
                .ToDictionary(x => x.Key, x => x.First().Referencia);

        var pagos = invoice.Pagos
            .OrderByDescending(x => x.Fecha)
            .Select(x => MapPayment(x, references.GetValueOrDefault(x.PagoId)))
            .ToList();

        // MapPayment sets "Aplicado" only when Anulacion is null, so this is the same active-paid
        // rule that MapInvoice and RegistrarPagoAsync use.
        var activePaid = pagos.Where(x => x.Estado == "Aplicado").Sum(x => x.Monto);
        // Financing interest is the sum of InteresTotal over this invoice's credits in state
        // Activo, Mora or Pagado. Credits in any other state are left out. The figure is reported
        // on its own and is not added to Total or to the balance.
        var interesesFinanciamiento = await _context.CreditosEstudiantiles
            .AsNoTracking()
            .Where(x => x.FacturaId == invoice.FacturaId && (x.Estado == "Activo" || x.Estado == "Mora" || x.Estado == "Pagado"))
            .Select(x => x.InteresTotal)
            .ToListAsync()
            .ConfigureAwait(false);
        var cargoFinanciamiento = interesesFinanciamiento.Sum();
        var esAnulada = string.Equals(invoice.Estado, "Anulada", StringComparison.OrdinalIgnoreCase);

        // The balance for an annulled invoice is 0. Otherwise it is Total minus active payments,
        // floored at zero, so Total 5000 with 5200 paid shows 0. When Inscripcion is null the
        // subject list is empty, and subjects are sorted by code.
        return new FacturaDetalleDto
        {
            FacturaId = invoice.FacturaId,
            NumeroFactura = invoice.NumeroFactura,
            Fecha = invoice.Fecha,
            Matricula = invoice.Estudiante?.Matricula ?? string.Empty,
            Estudiante = invoice.Estudiante is null
                ? "Estudiante no disponible"
                : $"{invoice.Estudiante.Nombres} {invoice.Estudiante.Apellidos}".Trim(),
            Documento = invoice.Estudiante?.Documento ?? string.Empty,
            Carrera = invoice.Estudiante?.Carrera?.Nombre ?? "Sin carrera",
            Periodo = invoice.Inscripcion?.PeriodoAcademico?.Nombre ?? "Sin período",
            TotalCreditos = invoice.Inscripcion?.TotalCreditos ?? 0,
            Subtotal = invoice.Subtotal,
            Descuento = invoice.Descuento,
            Mora = invoice.Mora,
            CargoFinanciamiento = cargoFinanciamiento,
            Total = invoice.Total,
            TotalPagado = activePaid,
            BalancePendiente = esAnulada ? 0 : Math.Max(0, invoice.Total - activePaid),
            Estado = ResolveInvoiceState(invoice, activePaid),
            Materias = (invoice.Inscripcion?.Detalles ?? [])
                .OrderBy(x => x.Materia?.Codigo)
                .Select(x => new FacturaMateriaDto
                {
                    Codigo = x.Materia?.Codigo ?? string.Empty,
                    Materia = x.Materia?.Nombre ?? "Materia no disponible",
                    Creditos = x.Materia?.Creditos ?? 0,
                    Horario = x.Horario
                })
                .ToList(),
            Pagos = pagos
        };
    }

    /// <summary>
    /// Searches payments by inclusive whole days. fechaDesde is cut to its midnight, and fechaHasta
    /// becomes an exclusive bound at the following midnight, so any time given for fechaHasta still
    /// includes that entire day.
    /// </summary>
    public async Task<List<PagoListaDto>> BuscarPagosAsync(
        string? filtro = null,
        DateTime? fechaDesde = null,
        DateTime? fechaHasta = null,
        string? estado = null)
    {
        var query = _context.Pagos
            .AsNoTracking()
            .Include(x => x.Anulacion)
            .Include(x => x.Factura)
            .ThenInclude(x => x.Estudiante)
            .AsQueryable();

        if (fechaDesde.HasValue)
        {
            query = query.Where(x => x.Fecha >= fechaDesde.Value.Date);
        }

        if (fechaHasta.HasValue)
        {
            query = query.Where(x => x.Fecha < fechaHasta.Value.Date.AddDays(1));
        }

        // The text matches the receipt number, the invoice number, or the invoice student's
        // matricula and names. Each nested null check keeps payments that lack an invoice or a
        // student matchable on the fields they do have.
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            var search = SqliteText.Upper(filtro.Trim());
            query = query.Where(x =>
                x.NumeroRecibo.ToUpper().Contains(search) ||
                x.Factura != null && (
                    x.Factura.NumeroFactura.ToUpper().Contains(search) ||
                    x.Factura.Estudiante != null && (
                        x.Factura.Estudiante.Matricula.ToUpper().Contains(search) ||
                        x.Factura.Estudiante.Nombres.ToUpper().Contains(search) ||
                        x.Factura.Estudiante.Apellidos.ToUpper().Contains(search))));
        }

        // The 1000 newest payments are taken before the estado filter, which runs later in memory.
        var payments = await query
            .OrderByDescending(x => x.Fecha)
            .Take(1000)
            .ToListAsync()
            .ConfigureAwait(false);

        var ids = payments.Select(x => x.PagoId).ToList();
        // Same reference lookup as in the invoice detail: the newest "Pago" movement per payment
        // supplies the shown reference.
        Dictionary<int, string> references = ids.Count == 0
            ? new Dictionary<int, string>()
            : (await _context.MovimientosCaja
                .AsNoTracking()
                .Where(x => x.PagoId.HasValue && ids.Contains(x.PagoId.Value) && x.Tipo == "Pago")
                .OrderByDescending(x => x.Fecha)
                .ToListAsync()
                .ConfigureAwait(false))
                .GroupBy(x => x.PagoId!.Value)
                .ToDictionary(x => x.Key, x => x.First().Referencia);

        var result = payments
            .Select(x => MapPayment(x, references.GetValueOrDefault(x.PagoId)))
            .ToList();

        if (!string.IsNullOrWhiteSpace(estado) && !estado.Equals("Todos", StringComparison.OrdinalIgnoreCase))
        {
            result = result
                .Where(x => x.Estado.Equals(estado.Trim(), StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        return result;
    }

    /// <summary>
    /// Loads every payment to build the summary. "Today" is the half-open local range [Today,
    /// Today+1). Annulled payments are left out of the amounts and counted only in PagosAnulados.
    /// </summary>
    public async Task<PagoResumenDto> ObtenerResumenPagosAsync()
    {
        var today = DateTime.Today;
        var tomorrow = today.AddDays(1);
        var payments = await _context.Pagos
            .AsNoTracking()
            .Include(x => x.Anulacion)
            .ToListAsync()
            .ConfigureAwait(false);

        var active = payments.Where(x => x.Anulacion is null).ToList();
        return new PagoResumenDto
        {
            TotalCobrado = active.Sum(x => x.Monto),
            CobradoHoy = active.Where(x => x.Fecha >= today && x.Fecha < tomorrow).Sum(x => x.Monto),
            PagosHoy = active.Count(x => x.Fecha >= today && x.Fecha < tomorrow),
            PagosAnulados = payments.Count(x => x.Anulacion is not null)
        };
    }

    /// <summary>
    /// Order matters here. The user check and request validation run before the transaction starts.
    /// Inside the serializable transaction the method needs an open cash session, an invoice that
    /// still exists and is not annulled, and no Activo or Mora credit on it. It also needs an
    /// amount that does not exceed the balance recomputed from active payments. Only then does it
    /// insert the payment, the cash movement and the log.
    /// </summary>
    public async Task<PagoResultadoDto> RegistrarPagoAsync(PagoRegistrarDto solicitud)
    {
        var userId = RequireAuthenticatedUser();
        NormalizarPago(solicitud);

        await using var transaction = await _context.Database
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable)
            .ConfigureAwait(false);

        var cashSession = await GetOpenCashSessionEntityAsync().ConfigureAwait(false)
            ?? throw new InvalidOperationException("Debe abrir la caja antes de registrar pagos.");

        var invoice = await _context.Facturas
            .Include(x => x.Estudiante)
            .Include(x => x.Pagos)
            .ThenInclude(x => x.Anulacion)
            .FirstOrDefaultAsync(x => x.FacturaId == solicitud.FacturaId)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("La factura seleccionada ya no existe.");

        if (string.Equals(invoice.Estado, "Anulada", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("No se pueden aplicar pagos a una factura anulada.");
        }

        var creditoOwnsInvoice = await _context.CreditosEstudiantiles
            .AnyAsync(x => x.FacturaId == invoice.FacturaId && (x.Estado == "Activo" || x.Estado == "Mora"))
            .ConfigureAwait(false);
        if (creditoOwnsInvoice)
        {
            throw new InvalidOperationException("Esta factura pertenece a un crédito activo. Registre el pago desde el módulo Créditos para respetar la tabla de amortización.");
        }

        // The balance is recomputed from non-annulled payments instead of trusting the stored
        // BalancePendiente. Example: Total 3000 with 1000 already paid leaves 2000, so a request
        // of 2500 is rejected and one of 2000 is accepted.
        var activePaid = invoice.Pagos
            .Where(x => x.Anulacion is null)
            .Sum(x => x.Monto);
        var currentBalance = Math.Max(0, invoice.Total - activePaid);

        if (currentBalance <= 0)
        {
            throw new InvalidOperationException("La factura seleccionada ya está pagada.");
        }

        if (solicitud.Monto > currentBalance)
        {
            throw new InvalidOperationException(
                $"El pago supera el balance pendiente de RD$ {currentBalance:N2}.");
        }

        var now = DateTime.Now;
        var payment = new Pago
        {
            FacturaId = invoice.FacturaId,
            Fecha = now,
            Monto = decimal.Round(solicitud.Monto, 2, MidpointRounding.AwayFromZero),
            TipoPago = solicitud.TipoPago,
            NumeroRecibo = await GenerateReceiptNumberAsync(now).ConfigureAwait(false),
            Observacion = solicitud.Observacion
        };

        _context.Pagos.Add(payment);
        // This first save assigns payment.PagoId, which the cash movement below needs as its
        // foreign key. Both saves happen inside the open transaction. If anything throws before
        // CommitAsync, disposing the uncommitted transaction rolls back the payment as well.
        await _context.SaveChangesAsync().ConfigureAwait(false);

        // The cash movement of type "Pago" carries the payment amount and method. MapCashSession
        // adds it to expected cash only when the method is Efectivo. Its Referencia is the value
        // that the payment lists and the invoice detail later show.
        _context.MovimientosCaja.Add(new MovimientoCaja
        {
            CajaSesionId = cashSession.CajaSesionId,
            PagoId = payment.PagoId,
            Fecha = now,
            Tipo = "Pago",
            Concepto = $"Cobro de {payment.NumeroRecibo} · Factura {invoice.NumeroFactura}",
            Monto = payment.Monto,
            MetodoPago = payment.TipoPago,
            Referencia = solicitud.Referencia,
            Observacion = solicitud.Observacion,
            UsuarioId = userId
        });

        // The stored balance and state are updated from the recomputed sum. Because an accepted
        // amount is positive, the result is "Pagada" when nothing remains and "Parcial" otherwise,
        // never "Pendiente".
        var newPaid = activePaid + payment.Monto;
        invoice.BalancePendiente = Math.Max(0, invoice.Total - newPaid);
        invoice.Estado = invoice.BalancePendiente <= 0 ? "Pagada" : "Parcial";

        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = now,
            Modulo = "Pagos",
            Accion = "Registrar",
            Detalle = $"Recibo {payment.NumeroRecibo} · Factura {invoice.NumeroFactura} · RD$ {payment.Monto:N2} · {payment.TipoPago}"
        });

        await _context.SaveChangesAsync().ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);

        return new PagoResultadoDto
        {
            PagoId = payment.PagoId,
            NumeroRecibo = payment.NumeroRecibo,
            NumeroFactura = invoice.NumeroFactura,
            Fecha = payment.Fecha,
            Monto = payment.Monto,
            NuevoBalance = invoice.BalancePendiente,
            Estudiante = invoice.Estudiante is null
                ? "Estudiante no disponible"
                : $"{invoice.Estudiante.Nombres} {invoice.Estudiante.Apellidos}".Trim()
        };
    }

    /// <summary>
    /// Voids a payment by adding a PagoAnulacion and a negative cash movement, then recomputes the
    /// invoice from its remaining payments. The payment row itself stays in place. The reason is
    /// trimmed and must be 5 to 500 characters long, and null counts as empty, so it is rejected.
    /// </summary>
    public async Task AnularPagoAsync(int pagoId, string motivo)
    {
        var userId = RequireAuthenticatedUser();
        motivo = motivo?.Trim() ?? string.Empty;
        if (motivo.Length < 5)
        {
            throw new InvalidOperationException("Debe indicar un motivo de anulación de al menos 5 caracteres.");
        }
        if (motivo.Length > 500)
        {
            throw new InvalidOperationException("El motivo de anulación no puede superar 500 caracteres.");
        }

        await using var transaction = await _context.Database
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable)
            .ConfigureAwait(false);

        // The reversal is booked in whichever session is open now, which is not necessarily the
        // session where the payment was collected.
        var cashSession = await GetOpenCashSessionEntityAsync().ConfigureAwait(false)
            ?? throw new InvalidOperationException("Debe abrir la caja antes de anular un pago.");

        // The invoice's other payments are loaded with their annulments so the new balance can be
        // computed without another query.
        var payment = await _context.Pagos
            .Include(x => x.Anulacion)
            .Include(x => x.Factura)
            .ThenInclude(x => x.Pagos)
            .ThenInclude(x => x.Anulacion)
            .FirstOrDefaultAsync(x => x.PagoId == pagoId)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("El pago seleccionado ya no existe.");

        if (payment.Anulacion is not null)
        {
            throw new InvalidOperationException("Este pago ya fue anulado.");
        }

        // Payments linked through CreditoPagoAplicaciones are refused here, as are invoices owned
        // by credits in RegistrarPagoAsync.
        var paymentBelongsToCredit = await _context.CreditoPagoAplicaciones
            .AnyAsync(x => x.PagoId == payment.PagoId)
            .ConfigureAwait(false);
        if (paymentBelongsToCredit)
        {
            throw new InvalidOperationException("Este pago pertenece a un crédito. Debe anularlo desde el módulo Créditos para restaurar correctamente la tabla de amortización.");
        }

        if (payment.Factura is null)
        {
            throw new InvalidOperationException("No se encontró la factura asociada al pago.");
        }

        var now = DateTime.Now;
        // Once saved, this record makes the payment's Anulacion non-null, which is how every read
        // in this class recognises a voided payment.
        _context.PagosAnulaciones.Add(new PagoAnulacion
        {
            PagoId = payment.PagoId,
            Fecha = now,
            Motivo = motivo,
            UsuarioId = userId
        });

        // The negative amount with the original method lets MapCashSession subtract a voided cash
        // payment from expected cash. A 500 Efectivo payment voided here lowers expected cash by
        // 500. Referencia keeps the original receipt number.
        _context.MovimientosCaja.Add(new MovimientoCaja
        {
            CajaSesionId = cashSession.CajaSesionId,
            PagoId = payment.PagoId,
            Fecha = now,
            Tipo = "Anulación",
            Concepto = $"Anulación de {payment.NumeroRecibo} · Factura {payment.Factura.NumeroFactura}",
            Monto = -payment.Monto,
            MetodoPago = payment.TipoPago,
            Referencia = payment.NumeroRecibo,
            Observacion = motivo,
            UsuarioId = userId
        });

        // The payment being voided is excluded by id because its new annulment is not on the
        // loaded graph yet. Example: Total 3000 with payments 1000 and 500, voiding the 500 leaves
        // 1000, giving balance 2000 and "Parcial". Voiding both gives "Pendiente". An annulled
        // invoice keeps its stored state and balance.
        var otherActivePaid = payment.Factura.Pagos
            .Where(x => x.PagoId != payment.PagoId && x.Anulacion is null)
            .Sum(x => x.Monto);
        if (!string.Equals(payment.Factura.Estado, "Anulada", StringComparison.OrdinalIgnoreCase))
        {
            payment.Factura.BalancePendiente = Math.Max(0, payment.Factura.Total - otherActivePaid);
            payment.Factura.Estado = payment.Factura.BalancePendiente <= 0
                ? "Pagada"
                : otherActivePaid > 0 ? "Parcial" : "Pendiente";
        }

        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = now,
            Modulo = "Pagos",
            Accion = "Anular",
            Detalle = $"Recibo {payment.NumeroRecibo} · RD$ {payment.Monto:N2} · Motivo: {motivo}"
        });

        await _context.SaveChangesAsync().ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);
    }



    /// <summary>
    /// Returns the most recently opened session still in state "Abierta", mapped with its users and
    /// movements, or null when none is open.
    /// </summary>
    public async Task<CajaSesionDto?> ObtenerCajaAbiertaAsync()
    {
        var session = await _context.CajasSesiones
            .AsNoTracking()
            .Include(x => x.UsuarioApertura)
            .Include(x => x.UsuarioCierre)
            .Include(x => x.Movimientos)
            .Where(x => x.Estado == "Abierta")
            .OrderByDescending(x => x.FechaApertura)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);

        return session is null ? null : MapCashSession(session);
    }

    /// <summary>
    /// Filters by opening day the same way the payment search filters by date, and returns at most
    /// the 500 newest sessions.
    /// </summary>
    public async Task<List<CajaSesionDto>> ObtenerHistorialCajasAsync(DateTime? fechaDesde = null, DateTime? fechaHasta = null)
    {
        var query = _context.CajasSesiones
            .AsNoTracking()
            .Include(x => x.UsuarioApertura)
            .Include(x => x.UsuarioCierre)
            .Include(x => x.Movimientos)
            .AsQueryable();

        if (fechaDesde.HasValue)
        {
            query = query.Where(x => x.FechaApertura >= fechaDesde.Value.Date);
        }

        if (fechaHasta.HasValue)
        {
            query = query.Where(x => x.FechaApertura < fechaHasta.Value.Date.AddDays(1));
        }

        return (await query
                .OrderByDescending(x => x.FechaApertura)
                .Take(500)
                .ToListAsync()
                .ConfigureAwait(false))
            .Select(MapCashSession)
            .ToList();
    }

    /// <summary>
    /// The initial fund must be 0 to 100,000,000 and the observation at most 500 characters after
    /// trimming. The new session starts with MontoEsperado equal to the rounded fund, and movements
    /// add to that figure later.
    /// </summary>
    public async Task<CajaSesionDto> AbrirCajaAsync(CajaAperturaDto solicitud)
    {
        var userId = RequireAuthenticatedUser();
        if (solicitud.MontoInicial < 0)
        {
            throw new InvalidOperationException("El fondo inicial no puede ser negativo.");
        }
        if (solicitud.MontoInicial > 100000000m)
        {
            throw new InvalidOperationException("El fondo inicial indicado no es válido.");
        }
        var observation = (solicitud.Observacion ?? string.Empty).Trim();
        if (observation.Length > 500)
        {
            throw new InvalidOperationException("La observación no puede superar 500 caracteres.");
        }

        await using var transaction = await _context.Database
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable)
            .ConfigureAwait(false);

        // This check runs inside the serializable transaction, so two opens through this method
        // cannot both see "no open session". At most one session opened here is "Abierta" at a
        // time.
        if (await _context.CajasSesiones.AnyAsync(x => x.Estado == "Abierta").ConfigureAwait(false))
        {
            throw new InvalidOperationException("Ya existe una caja abierta. Debe cerrarla antes de iniciar otra sesión.");
        }

        var now = DateTime.Now;
        var cashSession = new CajaSesion
        {
            FechaApertura = now,
            MontoInicial = decimal.Round(solicitud.MontoInicial, 2, MidpointRounding.AwayFromZero),
            MontoEsperado = decimal.Round(solicitud.MontoInicial, 2, MidpointRounding.AwayFromZero),
            Estado = "Abierta",
            UsuarioAperturaId = userId,
            ObservacionApertura = observation
        };

        _context.CajasSesiones.Add(cashSession);
        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = now,
            Modulo = "Caja",
            Accion = "Abrir",
            Detalle = $"Caja abierta con fondo inicial RD$ {cashSession.MontoInicial:N2}."
        });

        await _context.SaveChangesAsync().ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);

        // AbiertaPor is overwritten with CurrentUserName, taken from the session context, instead
        // of a name read from the navigation.
        var dto = MapCashSession(cashSession);
        dto.AbiertaPor = CurrentUserName();
        return dto;
    }

    /// <summary>
    /// Closes the session with the given id after checking that the id is positive, the counted
    /// cash is not negative and the observation is at most 500 characters. It loads the session
    /// with its movements and refuses one that is not "Abierta".
    /// </summary>
    public async Task<CajaSesionDto> CerrarCajaAsync(CajaCierreDto solicitud)
    {
        var userId = RequireAuthenticatedUser();
        if (solicitud.CajaSesionId <= 0)
        {
            throw new InvalidOperationException("No existe una caja abierta para cerrar.");
        }

        if (solicitud.MontoContado < 0)
        {
            throw new InvalidOperationException("El efectivo contado no puede ser negativo.");
        }
        var observation = (solicitud.Observacion ?? string.Empty).Trim();
        if (observation.Length > 500)
        {
            throw new InvalidOperationException("La observación no puede superar 500 caracteres.");
        }

        await using var transaction = await _context.Database
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable)
            .ConfigureAwait(false);

        var cashSession = await _context.CajasSesiones
            .Include(x => x.UsuarioApertura)
            .Include(x => x.Movimientos)
            .FirstOrDefaultAsync(x => x.CajaSesionId == solicitud.CajaSesionId)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("La sesión de caja ya no existe.");

        if (cashSession.Estado != "Abierta")
        {
            throw new InvalidOperationException("La caja seleccionada ya está cerrada.");
        }

        // The preview has to be built while Estado is still "Abierta". Once closed, MapCashSession
        // reports the stored MontoEsperado instead of deriving it from the movements. Diferencia
        // is counted minus expected, so expected 1500 and counted 1480 give -20.
        var preview = MapCashSession(cashSession);
        var now = DateTime.Now;
        cashSession.FechaCierre = now;
        cashSession.MontoEsperado = preview.EfectivoEsperado;
        cashSession.MontoContado = decimal.Round(solicitud.MontoContado, 2, MidpointRounding.AwayFromZero);
        cashSession.Diferencia = cashSession.MontoContado.Value - cashSession.MontoEsperado;
        cashSession.Estado = "Cerrada";
        cashSession.UsuarioCierreId = userId;
        cashSession.ObservacionCierre = observation;

        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = now,
            Modulo = "Caja",
            Accion = "Cerrar",
            Detalle = $"Caja #{cashSession.CajaSesionId} · Esperado RD$ {cashSession.MontoEsperado:N2} · Contado RD$ {cashSession.MontoContado:N2} · Diferencia RD$ {cashSession.Diferencia:N2}."
        });

        await _context.SaveChangesAsync().ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);

        // Now that the session is "Cerrada", the returned EfectivoEsperado is the value just
        // stored, and CerradaPor comes from the current session user.
        var dto = MapCashSession(cashSession);
        dto.CerradaPor = CurrentUserName();
        return dto;
    }

    /// <summary>
    /// Records a manual income or expense in the open session. The amount must be positive, the
    /// concept 3 to 200 characters, the reference at most 100 and the observation at most 500. Any
    /// method other than Efectivo needs a reference of at least 3 characters.
    /// </summary>
    public async Task<MovimientoCajaDto> RegistrarMovimientoCajaAsync(MovimientoCajaCrearDto solicitud)
    {
        var userId = RequireAuthenticatedUser();
        var type = NormalizarTipoMovimiento(solicitud.Tipo);
        var method = NormalizarMetodoPago(solicitud.MetodoPago);
        var concept = (solicitud.Concepto ?? string.Empty).Trim();
        var reference = (solicitud.Referencia ?? string.Empty).Trim();
        var observation = (solicitud.Observacion ?? string.Empty).Trim();

        if (solicitud.Monto <= 0)
        {
            throw new InvalidOperationException("El monto del movimiento debe ser mayor que cero.");
        }
        if (concept.Length < 3 || concept.Length > 200)
        {
            throw new InvalidOperationException("Debe indicar un concepto válido de 3 a 200 caracteres.");
        }
        if (reference.Length > 100 || observation.Length > 500)
        {
            throw new InvalidOperationException("La referencia o la observación supera la longitud permitida.");
        }
        if (method != "Efectivo" && reference.Length < 3)
        {
            throw new InvalidOperationException("Debe indicar una referencia para movimientos que no sean en efectivo.");
        }

        await using var transaction = await _context.Database
            .BeginTransactionAsync(System.Data.IsolationLevel.Serializable)
            .ConfigureAwait(false);

        var cashSession = await GetOpenCashSessionEntityAsync().ConfigureAwait(false)
            ?? throw new InvalidOperationException("Debe abrir la caja antes de registrar movimientos.");

        var now = DateTime.Now;
        // Expenses are stored as negative amounts and incomes as positive ones, each rounded to
        // cents first. An Egreso of 250.555 is stored as -250.56.
        var signedAmount = type == "Egreso"
            ? -decimal.Round(solicitud.Monto, 2, MidpointRounding.AwayFromZero)
            : decimal.Round(solicitud.Monto, 2, MidpointRounding.AwayFromZero);
        var movement = new MovimientoCaja
        {
            CajaSesionId = cashSession.CajaSesionId,
            Fecha = now,
            Tipo = type,
            Concepto = concept,
            Monto = signedAmount,
            MetodoPago = method,
            Referencia = reference,
            Observacion = observation,
            UsuarioId = userId
        };

        _context.MovimientosCaja.Add(movement);
        // The log action is the normalized type, so it reads "Ingreso" or "Egreso".
        _context.LogsSistema.Add(new LogSistema
        {
            Fecha = now,
            Modulo = "Caja",
            Accion = type,
            Detalle = $"{concept} · RD$ {signedAmount:N2} · {method}."
        });

        await _context.SaveChangesAsync().ConfigureAwait(false);
        await transaction.CommitAsync().ConfigureAwait(false);

        return new MovimientoCajaDto
        {
            MovimientoCajaId = movement.MovimientoCajaId,
            CajaSesionId = movement.CajaSesionId,
            Fecha = movement.Fecha,
            Tipo = movement.Tipo,
            Concepto = movement.Concepto,
            Monto = movement.Monto,
            MetodoPago = movement.MetodoPago,
            Referencia = movement.Referencia,
            Usuario = CurrentUserName(),
            Observacion = movement.Observacion
        };
    }

    /// <summary>
    /// Lists one session's movements, newest first, projected in the query. An unknown id yields an
    /// empty list. A movement with no linked user shows "Sistema".
    /// </summary>
    public async Task<List<MovimientoCajaDto>> ObtenerMovimientosCajaAsync(int cajaSesionId)
    {
        return await _context.MovimientosCaja
            .AsNoTracking()
            .Where(x => x.CajaSesionId == cajaSesionId)
            .OrderByDescending(x => x.Fecha)
            .Select(x => new MovimientoCajaDto
            {
                MovimientoCajaId = x.MovimientoCajaId,
                CajaSesionId = x.CajaSesionId,
                Fecha = x.Fecha,
                Tipo = x.Tipo,
                Concepto = x.Concepto,
                Monto = x.Monto,
                MetodoPago = x.MetodoPago,
                Referencia = x.Referencia,
                Usuario = x.Usuario != null ? x.Usuario.NombreCompleto : "Sistema",
                Observacion = x.Observacion
            })
            .ToListAsync()
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Picks the newest "Abierta" session as a tracked entity. Callers use only its CajaSesionId to
    /// attach movements, and a null result is turned into each caller's own error.
    /// </summary>
    private async Task<CajaSesion?> GetOpenCashSessionEntityAsync()
    {
        return await _context.CajasSesiones
            .Where(x => x.Estado == "Abierta")
            .OrderByDescending(x => x.FechaApertura)
            .FirstOrDefaultAsync()
            .ConfigureAwait(false);
    }
    /// <summary>
    /// The Pagos and their Anulacion must be loaded, or the paid sum is wrong. A missing student or
    /// period falls back to placeholder text. An invoice is overdue only when it is not annulled,
    /// still owes money and its due date is before today, so a fully paid invoice past its due date
    /// is not overdue.
    /// </summary>
    private static FacturaListaDto MapInvoice(Factura invoice)
    {
        var activePaid = invoice.Pagos
            .Where(x => x.Anulacion is null)
            .Sum(x => x.Monto);
        var esAnulada = string.Equals(invoice.Estado, "Anulada", StringComparison.OrdinalIgnoreCase);
        var balance = esAnulada ? 0 : Math.Max(0, invoice.Total - activePaid);
        var vencida = !esAnulada && balance > 0 && invoice.FechaVencimiento.Date < DateTime.Today;

        return new FacturaListaDto
        {
            FacturaId = invoice.FacturaId,
            NumeroFactura = invoice.NumeroFactura,
            Fecha = invoice.Fecha,
            Matricula = invoice.Estudiante?.Matricula ?? string.Empty,
            Estudiante = invoice.Estudiante is null
                ? "Estudiante no disponible"
                : $"{invoice.Estudiante.Nombres} {invoice.Estudiante.Apellidos}".Trim(),
            Periodo = invoice.Inscripcion?.PeriodoAcademico?.Nombre ?? "Sin período",
            Total = invoice.Total,
            Pagado = activePaid,
            BalancePendiente = balance,
            Estado = ResolveInvoiceState(invoice, activePaid),
            EstaVencida = vencida
        };
    }

    /// <summary>
    /// A payment's state is "Anulado" once an annulment exists and "Aplicado" otherwise. A null
    /// reference becomes an empty string.
    /// </summary>
    private static PagoListaDto MapPayment(Pago payment, string? reference)
    {
        var student = payment.Factura?.Estudiante;
        return new PagoListaDto
        {
            PagoId = payment.PagoId,
            Fecha = payment.Fecha,
            NumeroRecibo = payment.NumeroRecibo,
            NumeroFactura = payment.Factura?.NumeroFactura ?? string.Empty,
            Matricula = student?.Matricula ?? string.Empty,
            Estudiante = student is null
                ? "Estudiante no disponible"
                : $"{student.Nombres} {student.Apellidos}".Trim(),
            Monto = payment.Monto,
            TipoPago = payment.TipoPago,
            Referencia = reference ?? string.Empty,
            Estado = payment.Anulacion is null ? "Aplicado" : "Anulado",
            Observacion = payment.Observacion,
            MotivoAnulacion = payment.Anulacion?.Motivo ?? string.Empty
        };
    }

    /// <summary>
    /// Expected cash is the initial fund plus cash payments plus cash incomes, minus cash expenses,
    /// plus cash reversals (already negative). Example: fund 1000, Pago 500, Ingreso 200, Egreso
    /// -100 and Anulación -300, all Efectivo, give 1000+500+200-100-300 = 1300, with
    /// EfectivoCobrado 200. TotalCobrado uses payments and reversals in every method. CantidadPagos
    /// counts Pago movements even when they were voided later.
    /// </summary>
    private static CajaSesionDto MapCashSession(CajaSesion cashSession)
    {
        var movements = cashSession.Movimientos.ToList();
        var cashCollections = movements
            .Where(x => x.Tipo == "Pago" && x.MetodoPago == "Efectivo")
            .Sum(x => x.Monto);
        var otherCashIncomes = movements
            .Where(x => x.Tipo == "Ingreso" && x.MetodoPago == "Efectivo")
            .Sum(x => x.Monto);
        // Expenses are stored negative, so Abs turns their sum into a positive outflow before it
        // is subtracted.
        var cashOut = Math.Abs(movements
            .Where(x => x.Tipo == "Egreso" && x.MetodoPago == "Efectivo")
            .Sum(x => x.Monto));
        var cashReversals = movements
            .Where(x => x.Tipo == "Anulación" && x.MetodoPago == "Efectivo")
            .Sum(x => x.Monto);
        var expected = cashSession.MontoInicial + cashCollections + otherCashIncomes - cashOut + cashReversals;
        var totalCollected = movements.Where(x => x.Tipo == "Pago").Sum(x => x.Monto)
            + movements.Where(x => x.Tipo == "Anulación").Sum(x => x.Monto);

        return new CajaSesionDto
        {
            CajaSesionId = cashSession.CajaSesionId,
            FechaApertura = cashSession.FechaApertura,
            FechaCierre = cashSession.FechaCierre,
            Estado = cashSession.Estado,
            AbiertaPor = cashSession.UsuarioApertura?.NombreCompleto ?? "Sistema",
            CerradaPor = cashSession.UsuarioCierre?.NombreCompleto ?? string.Empty,
            MontoInicial = cashSession.MontoInicial,
            EfectivoCobrado = cashCollections + cashReversals,
            OtrosIngresosEfectivo = otherCashIncomes,
            EgresosEfectivo = cashOut,
            EfectivoEsperado = cashSession.Estado == "Cerrada" ? cashSession.MontoEsperado : expected,
            TotalCobrado = totalCollected,
            MontoContado = cashSession.MontoContado,
            Diferencia = cashSession.Diferencia,
            CantidadPagos = movements.Count(x => x.Tipo == "Pago"),
            ObservacionApertura = cashSession.ObservacionApertura,
            ObservacionCierre = cashSession.ObservacionCierre
        };
    }

    /// <summary>
    /// Derives the state from the amounts unless the invoice is annulled. With Total 1000, paying 0
    /// gives "Pendiente", 400 gives "Parcial", and 1000 or more gives "Pagada".
    /// </summary>
    private static string ResolveInvoiceState(Factura invoice, decimal activePaid)
    {
        if (string.Equals(invoice.Estado, "Anulada", StringComparison.OrdinalIgnoreCase))
        {
            return "Anulada";
        }

        var balance = Math.Max(0, invoice.Total - activePaid);
        if (balance <= 0)
        {
            return "Pagada";
        }

        return activePaid > 0 ? "Parcial" : "Pendiente";
    }

    /// <summary>
    /// Validates the request and rewrites it in place: TipoPago becomes the canonical method, and
    /// Referencia and Observacion become trimmed, non-null strings. The method is normalized before
    /// the reference rule because that rule compares against the exact "Efectivo" spelling.
    /// </summary>
    private static void NormalizarPago(PagoRegistrarDto request)
    {
        if (request.FacturaId <= 0)
        {
            throw new InvalidOperationException("Debe seleccionar una factura.");
        }

        if (request.Monto <= 0)
        {
            throw new InvalidOperationException("El monto del pago debe ser mayor que cero.");
        }
        if (request.Monto > 100000000m)
        {
            throw new InvalidOperationException("El monto del pago no es válido.");
        }

        request.TipoPago = NormalizarMetodoPago(request.TipoPago);

        request.Referencia = (request.Referencia ?? string.Empty).Trim();
        request.Observacion = (request.Observacion ?? string.Empty).Trim();

        if (request.TipoPago != "Efectivo" && request.Referencia.Length < 3)
        {
            throw new InvalidOperationException(
                "Debe indicar la referencia de la transacción para pagos no realizados en efectivo.");
        }

        if (request.Referencia.Length > 100 || request.Observacion.Length > 500)
        {
            throw new InvalidOperationException("La referencia o la observación supera la longitud permitida.");
        }
    }

    /// <summary>
    /// Null or blank input trims to empty, matches no entry and throws, as does any unknown method.
    /// </summary>
    private static string NormalizarMetodoPago(string? value)
    {
        var candidate = (value ?? string.Empty).Trim();
        return MetodosPago.FirstOrDefault(x => x.Equals(candidate, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("El método de pago seleccionado no es válido.");
    }

    /// <summary>
    /// Accepts only Ingreso or Egreso in any case. The "Pago" and "Anulación" movement types are
    /// written only by the payment methods above.
    /// </summary>
    private static string NormalizarTipoMovimiento(string? value)
    {
        var candidate = (value ?? string.Empty).Trim();
        if (candidate.Equals("Ingreso", StringComparison.OrdinalIgnoreCase))
        {
            return "Ingreso";
        }
        if (candidate.Equals("Egreso", StringComparison.OrdinalIgnoreCase))
        {
            return "Egreso";
        }
        throw new InvalidOperationException("El tipo de movimiento debe ser Ingreso o Egreso.");
    }
    /// <summary>
    /// Receipt numbers are "REC-" plus the payment's date as yyyyMMdd plus a counter padded to at
    /// least four digits. The counter starts at the number of receipts already using that prefix
    /// plus one. The loop keeps moving past taken numbers, so with 7 existing receipts it tries
    /// 0008, and if 0008 is taken it tries 0009.
    /// </summary>
    private async Task<string> GenerateReceiptNumberAsync(DateTime date)
    {
        var prefix = $"REC-{date:yyyyMMdd}-";
        var count = await _context.Pagos
            .CountAsync(x => x.NumeroRecibo.StartsWith(prefix))
            .ConfigureAwait(false);

        var next = count + 1;
        string candidate;

        do
        {
            candidate = $"{prefix}{next:0000}";
            next++;
        }
        while (await _context.Pagos.AnyAsync(x => x.NumeroRecibo == candidate).ConfigureAwait(false));

        return candidate;
    }

    /// <summary>
    /// Every write method calls this first, so an anonymous caller fails before any validation or
    /// database work.
    /// </summary>
    private int RequireAuthenticatedUser()
    {
        if (!_session.UsuarioId.HasValue)
        {
            throw new InvalidOperationException("La sesión del usuario no está disponible. Cierre el sistema e inicie sesión nuevamente.");
        }

        return _session.UsuarioId.Value;
    }

    /// <summary>
    /// Falls back from the full name to the login, then to "Sistema" when both are blank.
    /// </summary>
    private string CurrentUserName()
    {
        if (string.IsNullOrWhiteSpace(_session.NombreCompleto))
        {
            return string.IsNullOrWhiteSpace(_session.UsuarioLogin) ? "Sistema" : _session.UsuarioLogin;
        }

        return _session.NombreCompleto;
    }
}
