/*
 * Data carriers for a student's personal profile and its save form, picker options, current
 * subjects, backup and restore results, and academic-history list rows. The profile tells a stored
 * student from an empty one by its id. The save form has no id at all and carries only the
 * editable fields.
 */
namespace GarveRia.Services.DTOs;

public sealed class PersonalProfileDto
{
    public int EstudianteId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public int CarreraId { get; set; }
    public string Carrera { get; set; } = string.Empty;
    public DateTime FechaIngreso { get; set; }
    public decimal IndiceAcademico { get; set; }
    /// <summary>
    /// Any id above zero counts as existing; the default 0 or a negative id gives false.
    /// </summary>
    public bool Existe => EstudianteId > 0;
}

public sealed class PersonalOptionDto
{
    public int Id { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public string Codigo { get; set; } = string.Empty;
}

public sealed class PersonalProfileSaveDto
{
    public string Matricula { get; set; } = string.Empty;
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string Documento { get; set; } = string.Empty;
    public string Telefono { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// The career is saved by CarreraId only. The profile's Carrera name and IndiceAcademico have
    /// no counterpart here.
    /// </summary>
    public int CarreraId { get; set; }
    public DateTime FechaIngreso { get; set; }
}

public sealed class PersonalMateriaActualDto
{
    public string Codigo { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public int Creditos { get; set; }
    public string Estado { get; set; } = string.Empty;
    public string Periodo { get; set; } = string.Empty;
}

public sealed class PersonalBackupOperationDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
}

public sealed class PersonalRestoreOperationDto
{
    public bool Success { get; set; }
    /// <summary>
    /// Kept apart from Success, so a restore can report success and still tell the caller that a
    /// restart is needed.
    /// </summary>
    public bool RestartRequired { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class HistorialEstudianteListaDto
{
    public int EstudianteId { get; set; }
    public string Matricula { get; set; } = string.Empty;
    public string Estudiante { get; set; } = string.Empty;
    public string Carrera { get; set; } = string.Empty;
    public string EstadoAcademico { get; set; } = string.Empty;
    public decimal IndiceAcumulado { get; set; }
    public int CreditosAprobados { get; set; }
    public int TotalCreditosCarrera { get; set; }
    /// <summary>
    /// A stored value; the type does not derive it from CreditosAprobados and TotalCreditosCarrera.
    /// </summary>
    public decimal ProgresoPorcentaje { get; set; }
}
