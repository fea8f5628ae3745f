/*
 * Carries academic data between the services and the screens: dashboard counters, student list
 * rows, student and career summaries, student detail, and the shapes used to save students,
 * careers, subjects' summaries and periods. The list, summary and detail types are flat read-only
 * views filled from several entities, while the Guardar types carry editable fields back to be
 * saved. No type here computes anything; every count, sum and name is supplied by whoever builds
 * it.
 */
namespace GarveRia.Services.DTOs;

public sealed class DashboardResumenDto
{
    /// <summary>
    /// Dashboard counters; each stays zero until the service fills it.
    /// </summary>
    public int EstudiantesActivos { get; set; }
    public int CreditosInscritos { get; set; }
    public decimal TotalCobrado { get; set; }
    public decimal BalancePendiente { get; set; }
    public int EstudiantesConDeuda { get; set; }
    public int PagosDelDia { get; set; }
    public int MateriasInscritas { get; set; }
    /// <summary>
    /// Shows "Sin datos" until a query sets it, so an empty database still displays text.
    /// </summary>
    public string MateriaMasInscrita { get; set; } = "Sin datos";
}

public sealed class EstudianteListaDto
{
    /// <summary>
    /// Positional constructor taking every column in the same order as the properties, so a
    /// projection can build a row in one expression; the setters stay open for later edits.
    /// </summary>
    public EstudianteListaDto(int estudianteId, string matricula, string nombreCompleto, string documento, string carrera,
        string estadoAcademico, DateTime fechaIngreso, decimal indiceAcademico, int inscripciones, decimal balancePendiente)
    {
        EstudianteId = estudianteId;
        Matricula = matricula;
        NombreCompleto = nombreCompleto;
        Documento = documento;
        Carrera = carrera;
        EstadoAcademico = estadoAcademico;
        FechaIngreso = fechaIngreso;
        IndiceAcademico = indiceAcademico;
        Inscripciones = inscripciones;
        BalancePendiente = balancePendiente;
    }

    public int EstudianteId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string NombreCompleto { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Carrera { get; set; } = string.Empty;
    public string EstadoAcademico { get; set; } = string.Empty;
    public DateTime FechaIngreso { get; set; }
    public decimal IndiceAcademico { get; set; }
    public int Inscripciones { get; set; }
    public decimal BalancePendiente { get; set; }
}

public sealed class EstudianteResumenDto
{
    public int Total { get; set; }
    public int Activos { get; set; }
    public int Inactivos { get; set; }
    public int NuevosEsteMes { get; set; }
    public decimal BalancePendiente { get; set; }
}

public sealed class EstudianteDetalleDto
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
    /// Defaults to "Sin carrera", the text shown when no career name is assigned.
    /// </summary>
    public string Carrera { get; set; } = "Sin carrera";
    public string EstadoAcademico { get; set; } = string.Empty;
    public DateTime FechaIngreso { get; set; }
    public decimal IndiceAcademico { get; set; }
    /// <summary>
    /// A path string that defaults to empty.
    /// </summary>
    public string FotoRuta { get; set; } = string.Empty;
    public DateTime FechaCreacion { get; set; }
    public DateTime? FechaActualizacion { get; set; }
    /// <summary>
    /// Counts and sums over the student's enrolments and invoices, supplied by the caller rather
    /// than derived inside the DTO.
    /// </summary>
    public int TotalInscripciones { get; set; }
    public int TotalFacturas { get; set; }
    public decimal TotalFacturado { get; set; }
    public decimal BalancePendiente { get; set; }
}

/// <summary>
/// Every string starts empty rather than null, because the save trims them all.
/// </summary>
public sealed class EstudianteGuardarDto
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
    /// New students default to "Activo", and FechaIngreso to today's local date at midnight.
    /// </summary>
    public string EstadoAcademico { get; set; } = "Activo";
    public DateTime FechaIngreso { get; set; } = DateTime.Today;
    /// <summary>
    /// Kept as decimal, matching the list and detail views.
    /// </summary>
    public decimal IndiceAcademico { get; set; }
    public string FotoRuta { get; set; } = string.Empty;
}

public sealed class CarreraListaDto
{
    public int CarreraId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Totals over the career's subjects and students, supplied by the caller.
    /// </summary>
    public int TotalCreditos { get; set; }
    public int MateriasActivas { get; set; }
    public int Estudiantes { get; set; }
    public bool Activa { get; set; }
}

public sealed class CarreraResumenDto
{
    public int Total { get; set; }
    public int Activas { get; set; }
    public int Inactivas { get; set; }
    public int MateriasActivas { get; set; }
    public int CreditosConfigurados { get; set; }
}

public sealed class CarreraGuardarDto
{
    public int CarreraId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// A new career starts active unless the form clears the flag.
    /// </summary>
    public bool Activa { get; set; } = true;
}

public sealed class MateriaResumenDto
{
    public int Total { get; set; }
    public int Activas { get; set; }
    public int Inactivas { get; set; }
    public int Creditos { get; set; }
    public int ConPrerrequisitos { get; set; }
}

public sealed class PeriodoGuardarDto
{
    public int PeriodoAcademicoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    /// <summary>
    /// Start and end are independent values; nothing here keeps FechaFin after FechaInicio.
    /// </summary>
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>
    /// Plain flag; nothing in this DTO looks at other periods.
    /// </summary>
    public bool Activo { get; set; }
}
