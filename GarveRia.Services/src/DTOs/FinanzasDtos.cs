/*
 * Data carriers for invoice lists and totals, payment lists, cash register movements, and the
 * invoice and subject lines of an enrollment receipt. The invoice list row is the only type with a
 * computed member. The two receipt types use init-only setters, so their values are fixed once the
 * object initializer ends; every other type stays mutable.
 */
namespace GarveRia.Services.DTOs;

public sealed class FacturaListaDto
{
    public int FacturaId { get; set; }
    public string NumeroFactura { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal Pagado { get; set; }
    public decimal BalancePendiente { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Overrides the stored state in EstadoVisual: true makes it read "Vencida" whatever Estado
    /// holds, and false passes Estado through unchanged.
    /// </summary>
    public bool EstaVencida { get; set; }
    /// <summary>
    /// The state the list filters on: an overdue invoice shows as "Vencida".
    /// </summary>
    public string EstadoVisual => EstaVencida ? "Vencida" : Estado;
}

public sealed class FacturaResumenDto
{
    public decimal TotalFacturado { get; set; }
    public decimal TotalCobrado { get; set; }
    public decimal BalancePendiente { get; set; }
    public int FacturasPendientes { get; set; }
    public int FacturasPagadas { get; set; }
    public int FacturasVencidas { get; set; }
}

public sealed class PagoListaDto
{
    public int PagoId { get; set; }
    public DateTime Fecha { get; set; }
    public string NumeroRecibo { get; set; } = string.Empty;
    public string NumeroFactura { get; set; } = string.Empty;
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string TipoPago { get; set; } = string.Empty;
    public string Referencia { get; set; } = string.Empty;
    /// <summary>
    /// "Aplicado" or "Anulado".
    /// </summary>
    public string Estado { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
    public string MotivoAnulacion { get; set; } = string.Empty;
}

/// <summary>
/// One cash movement, tied to its register session through CajaSesionId. Usuario and MetodoPago are
/// plain text, not ids.
/// </summary>
public sealed class MovimientoCajaDto
{
    public int MovimientoCajaId { get; set; }
    public int CajaSesionId { get; set; }
    public DateTime Fecha { get; set; }
    public string Tipo { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    public string MetodoPago { get; set; } = string.Empty;
    public string Referencia { get; set; } = string.Empty;
    public string Usuario { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}

public sealed class InscripcionMateriaComprobanteDto
{
    /// <summary>
    /// The init accessors allow values only in an object initializer or constructor, so a receipt
    /// line cannot change after it is built.
    /// </summary>
    public int MateriaId { get; init; }
    public string Codigo { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public int Creditos { get; init; }
    public int Semestre { get; init; }
    public string Horario { get; init; } = string.Empty;
}

public sealed class InscripcionComprobanteFacturaDto
{
    public int FacturaId { get; init; }
    public string NumeroFactura { get; init; } = string.Empty;
    public DateTime Fecha { get; init; }
    public string Estado { get; init; } = string.Empty;
    public decimal Total { get; init; }
    /// <summary>
    /// Balance is stored beside Total rather than derived from it, so the two are only as
    /// consistent as the code that fills them.
    /// </summary>
    public decimal Balance { get; init; }
}
