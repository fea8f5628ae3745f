/*
 * Keeps one installation's licence record: the serial, the machine id it is tied to, and its
 * install, activation and expiry dates.
 */
namespace GarveRia.Data.Entities;

/// <summary>
/// The licence stored for this installation: trial ("Demo") or activated.
/// </summary>
public class LicenciaSistema
{
    public int LicenciaSistemaId { get; set; }
    public string Serial { get; set; } = string.Empty;
    public string EquipoId { get; set; } = string.Empty;
    public DateTime FechaInstalacion { get; set; } = DateTime.Now;
    /// <summary>
    /// Nullable, so a record can exist with no activation date, as a newly built one does by
    /// default.
    /// </summary>
    public DateTime? FechaActivacion { get; set; }
    public DateTime FechaExpiracion { get; set; }
    public int DuracionDias { get; set; }
    public bool Activa { get; set; }
    public string Estado { get; set; } = "Demo";
    public string TipoLicencia { get; set; } = "Demo";
}
