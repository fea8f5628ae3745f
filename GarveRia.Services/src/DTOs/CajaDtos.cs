/*
 * Plain data carriers for cash-register sessions. The opening and closing inputs carry an amount
 * and a remark, and the close names its session by CajaSesionId. The session summary holds the
 * amounts computed for a session and its counted total. A separate input describes a single manual
 * cash movement.
 */
namespace GarveRia.Services.DTOs;

public sealed class CajaAperturaDto
{
    public decimal MontoInicial { get; set; }
    public string Observacion { get; set; } = string.Empty;
}

public sealed class CajaCierreDto
{
    public int CajaSesionId { get; set; }
    public decimal MontoContado { get; set; }
    public string Observacion { get; set; } = string.Empty;
}

public sealed class CajaSesionDto
{
    public int CajaSesionId { get; set; }
    public DateTime FechaApertura { get; set; }
    /// <summary>
    /// Nullable, so a session with no recorded closing time can be told apart from one closed at
    /// the default DateTime.
    /// </summary>
    public DateTime? FechaCierre { get; set; }
    public string AbiertaPor { get; set; } = string.Empty;
    public string CerradaPor { get; set; } = string.Empty;
    public string Estado { get; set; } = string.Empty;
    public decimal MontoInicial { get; set; }
    public decimal EfectivoCobrado { get; set; }
    public decimal OtrosIngresosEfectivo { get; set; }
    public decimal EgresosEfectivo { get; set; }
    public decimal EfectivoEsperado { get; set; }
    public decimal TotalCobrado { get; set; }
    /// <summary>
    /// Nullable so that "not counted" stays distinct from a counted amount of zero.
    /// </summary>
    public decimal? MontoContado { get; set; }
    public decimal Diferencia { get; set; }
    public int CantidadPagos { get; set; }
    public string ObservacionApertura { get; set; } = string.Empty;
    public string ObservacionCierre { get; set; } = string.Empty;
}

public sealed class MovimientoCajaCrearDto
{
    public decimal Monto { get; set; }
    /// <summary>
    /// An input that never sets Tipo or MetodoPago is read as an income paid in cash.
    /// </summary>
    public string Tipo { get; set; } = "Ingreso";
    public string Concepto { get; set; } = string.Empty;
    public string MetodoPago { get; set; } = "Efectivo";
    public string Referencia { get; set; } = string.Empty;
    public string Observacion { get; set; } = string.Empty;
}
