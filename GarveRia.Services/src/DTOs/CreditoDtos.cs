/*
 * Plain data carriers for student credits: an invoice that can still be financed, the terms to
 * request a credit, list rows and portfolio totals, the full detail with its installments and
 * payments, and the input and outcome of registering a payment. The only behaviour is the
 * available invoice's ToString. Every string property starts as an empty string and the detail's
 * two lists start empty, so a freshly built object holds no nulls unless something assigns them.
 */
namespace GarveRia.Services.DTOs;

/// <summary>
/// An invoice that can still be financed; the page's combo shows it through ToString.
/// </summary>
public sealed class CreditoFacturaDisponibleDto
{
    public int FacturaId { get; set; }
    public int EstudianteId { get; set; }
    public string NumeroFactura { get; set; } = string.Empty;
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Carrera { get; set; } = string.Empty;
    public decimal TotalFactura { get; set; }
    public decimal Abonado { get; set; }
    public decimal BalanceDisponible { get; set; }

    /// <summary>
    /// Joins invoice number, enrollment and name with middle dots, then formats the balance with
    /// N2. N2 rounds to two decimals and groups digits by the current culture, so a balance of
    /// 15000.5 shows as "RD$ 15,000.50" under an English culture. Editing this text changes every
    /// combo entry.
    /// </summary>
    public override string ToString() => $"{NumeroFactura} · {Matricula} · {Estudiante} · RD$ {BalanceDisponible:N2}";
}

/// <summary>
/// Terms for a new credit request. It carries no amount; only FacturaId links it to the money being
/// financed.
/// </summary>
public sealed class CreditoSolicitudCrearDto
{
    public int FacturaId { get; set; }
    public int PlazoMeses { get; set; }
    public decimal TasaInteresAnual { get; set; }
    /// <summary>
    /// By name, the two rates cover different periods: yearly for interest and monthly for mora.
    /// The type fixes no scale, so either a percent or a fraction can be stored.
    /// </summary>
    public decimal TasaMoraMensual { get; set; }
    /// <summary>
    /// Not nullable, so an unset value is DateTime.MinValue rather than null.
    /// </summary>
    public DateTime FechaPrimeraCuota { get; set; }
    public string Observaciones { get; set; } = string.Empty;
}

public sealed class CreditoListaDto
{
    public int CreditoEstudiantilId { get; set; }
    public string NumeroCredito { get; set; } = string.Empty;
    public DateTime FechaSolicitud { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string NumeroFactura { get; set; } = string.Empty;
    public int PlazoMeses { get; set; }
    public decimal TasaInteresAnual { get; set; }
    public decimal MontoFinanciado { get; set; }
    public decimal SaldoPendiente { get; set; }
    public decimal MoraPendiente { get; set; }
    public int CuotasVencidas { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public sealed class CreditoResumenDto
{
    public int SolicitudesPendientes { get; set; }
    public int CreditosActivos { get; set; }
    public int CreditosEnMora { get; set; }
    public int CreditosPagados { get; set; }
    public decimal CapitalFinanciado { get; set; }
    public decimal CarteraPendiente { get; set; }
    public decimal MoraPendiente { get; set; }
}

public sealed class CreditoDetalleDto
{
    public int CreditoEstudiantilId { get; set; }
    public string NumeroCredito { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public DateTime FechaSolicitud { get; set; }
    /// <summary>
    /// The only nullable date in the detail, so it alone can hold "no date". The other DateTime
    /// fields fall back to DateTime.MinValue when unset.
    /// </summary>
    public DateTime? FechaAprobacion { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Carrera { get; set; } = string.Empty;
    public string NumeroFactura { get; set; } = string.Empty;
    public int PlazoMeses { get; set; }
    public decimal TasaInteresAnual { get; set; }
    public decimal TasaMoraMensual { get; set; }
    public DateTime FechaPrimeraCuota { get; set; }
    public decimal MontoOriginalFactura { get; set; }
    public decimal AbonadoAntesFinanciar { get; set; }
    public decimal MontoFinanciado { get; set; }
    public decimal InteresTotal { get; set; }
    public decimal MontoTotalCredito { get; set; }
    public decimal CuotaMensual { get; set; }
    public decimal CapitalPendiente { get; set; }
    public decimal SaldoPendiente { get; set; }
    public decimal MoraPendiente { get; set; }
    public string Observaciones { get; set; } = string.Empty;
    public string MotivoRechazo { get; set; } = string.Empty;
    public string MotivoCancelacion { get; set; } = string.Empty;
    public string CreadoPor { get; set; } = string.Empty;
    public string AprobadoPor { get; set; } = string.Empty;
    /// <summary>
    /// Both lists start as empty instances. Items can be added right away, and a credit with no
    /// installments or payments enumerates as zero items instead of null.
    /// </summary>
    public List<CreditoCuotaDto> Cuotas { get; set; } = new();
    public List<CreditoPagoDto> Pagos { get; set; } = new();
}

/// <summary>
/// One installment: its scheduled parts (Capital, Interes, MontoCuota) beside what was paid of
/// each, plus the late charge generated and paid. SaldoCuota and MoraPendiente are stored values,
/// not computed here.
/// </summary>
public sealed class CreditoCuotaDto
{
    public int CreditoCuotaId { get; set; }
    public int NumeroCuota { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal Capital { get; set; }
    public decimal Interes { get; set; }
    public decimal MontoCuota { get; set; }
    public decimal CapitalPagado { get; set; }
    public decimal InteresPagado { get; set; }
    public decimal MoraGenerada { get; set; }
    public decimal MoraPagada { get; set; }
    public decimal SaldoCuota { get; set; }
    public decimal MoraPendiente { get; set; }
    public string Estado { get; set; } = string.Empty;
}

/// <summary>
/// A payment on a credit, with the amount broken into capital, interest and late charge.
/// </summary>
public sealed class CreditoPagoDto
{
    public int PagoId { get; set; }
    public DateTime Fecha { get; set; }
    public string NumeroRecibo { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public decimal Capital { get; set; }
    public decimal Interes { get; set; }
    public decimal Mora { get; set; }
    public string TipoPago { get; set; } = string.Empty;
    /// <summary>
    /// "Aplicado" or "Anulado".
    /// </summary>
    public string Estado { get; set; } = string.Empty;
}

public sealed class CreditoPagoRegistrarDto
{
    public int CreditoEstudiantilId { get; set; }
    public decimal Monto { get; set; }
    /// <summary>
    /// Defaults to "Efectivo", so a caller that never sets it records the payment with that type.
    /// </summary>
    public string TipoPago { get; set; } = "Efectivo";
    public string Referencia { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of a payment: the receipt, the credit's number, and the credit's balance and state after
/// the payment.
/// </summary>
public sealed class CreditoPagoResultadoDto
{
    public int PagoId { get; set; }
    public string NumeroRecibo { get; set; } = string.Empty;
    public string NumeroCredito { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public decimal NuevoSaldo { get; set; }
    public string EstadoCredito { get; set; } = string.Empty;
}
