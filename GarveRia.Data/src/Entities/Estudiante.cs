/*
 * A student with identity and contact data, a required career and an academic status that defaults
 * to "Activo". It has collections for subject history, enrollments, invoices, credits,
 * scholarships, collection actions and payment agreements, and each starts empty.
 * PersonalProfileResolver ranks students by the combined size of HistorialMaterias, Inscripciones
 * and Facturas.
 */
namespace GarveRia.Data.Entities;

public class Estudiante
{
    public int EstudianteId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public int CarreraId { get; set; }
    /// <summary>
    /// The null! only silences nullable warnings. The navigation is null until loaded or assigned,
    /// while CarreraId holds the key.
    /// </summary>
    public Carrera Carrera { get; set; } = null!;
    public string EstadoAcademico { get; set; } = "Activo";
    public DateTime FechaIngreso { get; set; } = DateTime.Now;
    /// <summary>
    /// Starts at 0 and is not calculated from the subject history here.
    /// </summary>
    public decimal IndiceAcademico { get; set; }
    public string FotoRuta { get; set; } = string.Empty;
    public DateTime FechaCreacion { get; set; } = DateTime.Now;
    public DateTime? FechaActualizacion { get; set; }
    public ICollection<HistorialMateria> HistorialMaterias { get; set; } = new List<HistorialMateria>();
    public ICollection<Inscripcion> Inscripciones { get; set; } = new List<Inscripcion>();
    public ICollection<Factura> Facturas { get; set; } = new List<Factura>();
    public ICollection<CreditoEstudiantil> CreditosEstudiantiles { get; set; } = new List<CreditoEstudiantil>();
    public ICollection<BecaAsignacion> BecasAsignadas { get; set; } = new List<BecaAsignacion>();
    public ICollection<GestionCobranza> GestionesCobranza { get; set; } = new List<GestionCobranza>();
    public ICollection<AcuerdoPago> AcuerdosPago { get; set; } = new List<AcuerdoPago>();
}
