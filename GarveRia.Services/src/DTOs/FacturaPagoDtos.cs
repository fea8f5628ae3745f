/*
 * Data shapes for invoice detail and payment registration. An invoice detail bundles header
 * amounts with its subject lines and its payments. A payment request names the invoice by
 * FacturaId. The payment result reports the receipt number and the balance left afterwards. A
 * separate summary carries totals for the payments view.
 */
namespace GarveRia.Services.DTOs;

public sealed class FacturaDetalleDto
{
    public int FacturaId { get; set; }
    public string NumeroFactura { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Carrera { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
    public int TotalCreditos { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Mora { get; set; }
    public decimal CargoFinanciamiento { get; set; }
    public decimal Total { get; set; }
    public decimal TotalPagado { get; set; }
    public decimal BalancePendiente { get; set; }
    public string Estado { get; set; } = string.Empty;
    /// <summary>
    /// Both lists start empty rather than null, so callers can enumerate them without a null check
    /// unless something assigns null.
    /// </summary>
    public List<FacturaMateriaDto> Materias { get; set; } = new();
    public List<PagoListaDto> Pagos { get; set; } = new();
}

public sealed class FacturaMateriaDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public int Creditos { get; set; }
    public string Horario { get; set; } = string.Empty;
}

public sealed class PagoRegistrarDto
{
    public int FacturaId { get; set; }
    public decimal Monto { get; set; }
    /// <summary>
    /// A payment request that omits the type defaults to cash.
    /// </summary>
    public string TipoPago { get; set; } = "Efectivo";
    public string Referencia { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}

public sealed class PagoResultadoDto
{
    public int PagoId { get; set; }
    public string NumeroRecibo { get; set; } = string.Empty;
    public string NumeroFactura { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Estudiante { get; set; } = string.Empty;
    public decimal Monto { get; set; }
    /// <summary>
    /// Balance of the invoice after this payment, as filled in by whoever builds the result.
    /// </summary>
    public decimal NuevoBalance { get; set; }
}

public sealed class PagoResumenDto
{
    public decimal TotalCobrado { get; set; }
    public decimal CobradoHoy { get; set; }
    public int PagosHoy { get; set; }
    public int PagosAnulados { get; set; }
}
