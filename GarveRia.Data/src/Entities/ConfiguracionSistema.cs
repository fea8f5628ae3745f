/*
 * Settings row with defaults for credit cost, language, theme, font and semester credit limit.
 * PersonalProfileResolver reads the row with the lowest id, may create one, and writes
 * PerfilPersonalEstudianteId on it.
 */
namespace GarveRia.Data.Entities;

public class ConfiguracionSistema
{
    public int ConfiguracionSistemaId { get; set; }
    public decimal CostoPorCredito { get; set; } = 2500m;
    public string Idioma { get; set; } = "es";
    public string Tema { get; set; } = "DarkNeon";
    public string ColorPrincipal { get; set; } = "#7C3AED";
    public string Fuente { get; set; } = "Inter";
    public int CreditosMaximosPorSemestre { get; set; } = 24;
    public int? PerfilPersonalEstudianteId { get; set; }
    public DateTime FechaActualizacion { get; set; } = DateTime.Now;
}
