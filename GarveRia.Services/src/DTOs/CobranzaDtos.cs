/*
 * Carries collections data to the screens: the portfolio summary, one row per indebted student, a
 * full account statement with its movements, invoices, credit instalments, contacts and
 * agreements, alerts, and the create shapes for a collection contact and a payment agreement. The
 * statement's lists start empty, so a student without activity still binds to empty grids. Only
 * EstadoCuentaFacturaDto adds behaviour, a ToString used for combo display; every other figure is
 * supplied by the caller.
 */
namespace GarveRia.Services.DTOs;

public sealed class CarteraResumenDto
{
    /// <summary>
    /// Portfolio totals and counts, zero until the service fills them.
    /// </summary>
    public decimal TotalCartera { get; set; }
    public decimal TotalVencido { get; set; }
    public decimal PorVencerTreintaDias { get; set; }
    public int EstudiantesConDeuda { get; set; }
    public int EstudiantesEnMora { get; set; }
    public int GestionesPendientes { get; set; }
    public int CompromisosVencidos { get; set; }
}

public sealed class CarteraEstudianteDto
{
    public int EstudianteId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Carrera { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public decimal TotalFacturado { get; set; }
    public decimal TotalPagado { get; set; }
    public decimal BalancePendiente { get; set; }
    public decimal BalanceVencido { get; set; }
    /// <summary>
    /// Stored as given; no risk level is derived from it here.
    /// </summary>
    public int DiasMoraMaximos { get; set; }
    public string NivelRiesgo { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a row can carry no previous or no next contact.
    /// </summary>
    public DateTime? UltimaGestion { get; set; }
    public DateTime? ProximaGestion { get; set; }
    public bool TieneCreditoActivo { get; set; }
    public bool TieneAcuerdoActivo { get; set; }
}

public sealed class EstadoCuentaDetalleDto
{
    public int EstudianteId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Carrera { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Totals for the statement header; each row's running balance lives in the movement DTO.
    /// </summary>
    public decimal TotalCargos { get; set; }
    public decimal TotalBeneficios { get; set; }
    public decimal TotalPagado { get; set; }
    public decimal BalancePendiente { get; set; }
    public decimal BalanceVencido { get; set; }
    public string NivelRiesgo { get; set; } = string.Empty;
    /// <summary>
    /// Each list starts empty rather than null, so a student with no activity yields a statement
    /// with empty grids.
    /// </summary>
    public List<EstadoCuentaMovimientoDto> Movimientos { get; set; } = new();
    public List<EstadoCuentaFacturaDto> Facturas { get; set; } = new();
    public List<EstadoCuentaCuotaCreditoDto> CuotasCredito { get; set; } = new();
    public List<GestionCobranzaDto> Gestiones { get; set; } = new();
    public List<AcuerdoPagoDto> Acuerdos { get; set; } = new();
}

public sealed class EstadoCuentaMovimientoDto
{
    public DateTime Fecha { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    /// <summary>
    /// Cargo and Abono are separate columns, both zero by default.
    /// </summary>
    public decimal Cargo { get; set; }
    public decimal Abono { get; set; }
    /// <summary>
    /// Running balance, set after the movements are ordered.
    /// </summary>
    public decimal Balance { get; set; }
}

/// <summary>
/// One invoice of the statement; the page's combos show it through ToString.
/// </summary>
public sealed class EstadoCuentaFacturaDto
{
    public int FacturaId { get; set; }
    public string NumeroFactura { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal Total { get; set; }
    public decimal Pagado { get; set; }
    public decimal Balance { get; set; }
    public int DiasMora { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Flags set by the caller so the screen can tell whether the invoice already has an active
    /// credit or agreement.
    /// </summary>
    public bool TieneCreditoActivo { get; set; }
    public bool TieneAcuerdoActivo { get; set; }

    /// <summary>
    /// Builds the combo text from number and balance, e.g. an invoice F-0001 with 1234.5 pending
    /// shows "F-0001 · Balance RD$ 1,234.50" under an en-US style culture.
    /// </summary>
    public override string ToString() => $"{NumeroFactura} · Balance RD$ {Balance:N2}";
}

public sealed class EstadoCuentaCuotaCreditoDto
{
    public int CreditoCuotaId { get; set; }
    public string NumeroCredito { get; set; } = string.Empty;
    public int NumeroCuota { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal Monto { get; set; }
    public decimal Pagado { get; set; }
    public decimal Mora { get; set; }
    /// <summary>
    /// Instalment figures are supplied as they are; Balance is not recomputed here from Monto,
    /// Pagado and Mora.
    /// </summary>
    public decimal Balance { get; set; }
    public string Estado { get; set; } = string.Empty;
}

public sealed class AlertaCobranzaDto
{
    public string Tipo { get; set; } = string.Empty;
    /// <summary>
    /// Tipo and Prioridad are free text chosen by whatever builds the alert.
    /// </summary>
    public string Prioridad { get; set; } = string.Empty;
    public int EstudianteId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public decimal Monto { get; set; }
}

public sealed class GestionCobranzaCrearDto
{
    public int EstudianteId { get; set; }
    /// <summary>
    /// Null for a contact about the student in general rather than about one invoice.
    /// </summary>
    public int? FacturaId { get; set; }
    public string TipoContacto { get; set; } = string.Empty;
    public string Resultado { get; set; } = string.Empty;
    /// <summary>
    /// Promise date, promised amount and next contact date are all optional.
    /// </summary>
    public DateTime? FechaCompromisoPago { get; set; }
    public decimal? MontoCompromisoPago { get; set; }
    public DateTime? ProximaGestionFecha { get; set; }
    public string Observaciones { get; set; } = string.Empty;
}

public sealed class GestionCobranzaDto
{
    public int GestionCobranzaId { get; set; }
    public DateTime FechaGestion { get; set; }
    /// <summary>
    /// The invoice number, or "General" for a student-level contact.
    /// </summary>
    public string Factura { get; set; } = string.Empty;
    public string TipoContacto { get; set; } = string.Empty;
    public string Resultado { get; set; } = string.Empty;
    public DateTime? FechaCompromisoPago { get; set; }
    public decimal? MontoCompromisoPago { get; set; }
    public DateTime? ProximaGestionFecha { get; set; }
    public string Observaciones { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
}

public sealed class AcuerdoPagoCrearDto
{
    public int EstudianteId { get; set; }
    public int FacturaId { get; set; }
    public DateTime FechaPrimeraCuota { get; set; }
    /// <summary>
    /// Defaults to "Mensual"; the DTO accepts any text.
    /// </summary>
    public string Frecuencia { get; set; } = "Mensual";
    /// <summary>
    /// Zero by default until the form sets it.
    /// </summary>
    public int CantidadCuotas { get; set; }
    public string Observaciones { get; set; } = string.Empty;
}

public sealed class AcuerdoPagoDto
{
    public int AcuerdoPagoId { get; set; }
    public string NumeroAcuerdo { get; set; } = string.Empty;
    public string NumeroFactura { get; set; } = string.Empty;
    public DateTime FechaCreacion { get; set; }
    public DateTime FechaPrimeraCuota { get; set; }
    public string Frecuencia { get; set; } = string.Empty;
    public int CantidadCuotas { get; set; }
    /// <summary>
    /// MontoAcordado, MontoCubierto and SaldoPendiente are supplied separately; no property here
    /// derives the balance.
    /// </summary>
    public decimal MontoAcordado { get; set; }
    public decimal MontoCubierto { get; set; }
    public decimal SaldoPendiente { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Observaciones { get; set; } = string.Empty;
    public string CreadoPor { get; set; } = string.Empty;
    /// <summary>
    /// Instalments start as an empty list, so an agreement can be shown before its rows are added.
    /// </summary>
    public List<AcuerdoPagoCuotaDto> Cuotas { get; set; } = new();
}

public sealed class AcuerdoPagoCuotaDto
{
    public int AcuerdoPagoCuotaId { get; set; }
    public int NumeroCuota { get; set; }
    public DateTime FechaVencimiento { get; set; }
    public decimal Monto { get; set; }
    public decimal MontoPagado { get; set; }
    /// <summary>
    /// Given as it is, like the agreement totals; it is not derived from Monto and MontoPagado.
    /// </summary>
    public decimal Balance { get; set; }
    public string Estado { get; set; } = string.Empty;
}
