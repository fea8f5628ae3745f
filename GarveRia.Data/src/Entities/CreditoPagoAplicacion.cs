/*
 * Records how one Pago was split onto one installment of a credit into capital, interest and late
 * fee. MontoTotal is stored, not computed from the three parts. The row links to the credit
 * directly as well as through the installment.
 */
namespace GarveRia.Data.Entities;

public class CreditoPagoAplicacion
{
    public int CreditoPagoAplicacionId { get; set; }
    public int CreditoEstudiantilId { get; set; }
    public CreditoEstudiantil CreditoEstudiantil { get; set; } = null!;
    public int CreditoCuotaId { get; set; }
    public CreditoCuota CreditoCuota { get; set; } = null!;
    public int PagoId { get; set; }
    public Pago Pago { get; set; } = null!;
    public decimal MontoCapital { get; set; }
    public decimal MontoInteres { get; set; }
    public decimal MontoMora { get; set; }
    public decimal MontoTotal { get; set; }
    public DateTime Fecha { get; set; } = DateTime.Now;
}
