/*
 * Plain data shapes for academic-period and subject maintenance. They carry period listings and
 * summaries, subject create/edit input and listings, and curriculum rows and totals. The only
 * logic is in computed status strings, which are derived on every read from the stored flags and
 * dates.
 */
namespace GarveRia.Services.DTOs;

public class PeriodoListaDto
{
    public int PeriodoAcademicoId { get; set; }
    public string Nombre { get; set; } = string.Empty;
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public bool Activo { get; set; }
    public int Inscripciones { get; set; }
    /// <summary>
    /// The checks run in a fixed order, so the Activo flag beats the dates. An inactive period that
    /// ends before today is "Cerrado". One that starts after today is "Programado". An inactive
    /// period that spans today, for example from yesterday to tomorrow, is "Inactivo". Only
    /// calendar dates are compared, so a period ending today is not yet closed. Because
    /// DateTime.Today is read on each access, the value can change after midnight.
    /// </summary>
    public string Estado
    {
        get
        {
            if (Activo)
            {
                return "Activo";
            }

            if (FechaFin.Date < DateTime.Today)
            {
                return "Cerrado";
            }

            if (FechaInicio.Date > DateTime.Today)
            {
                return "Programado";
            }

            return "Inactivo";
        }
    }
}

public class PeriodoResumenDto
{
    public int Total { get; set; }
    public int Programados { get; set; }
    public int Cerrados { get; set; }
    /// <summary>
    /// Default text shown when no active period is set; FechaFinActiva then normally stays null.
    /// </summary>
    public string PeriodoActivo { get; set; } = "Sin período activo";
    public DateTime? FechaFinActiva { get; set; }
}

public class MateriaGuardarDto
{
    public int MateriaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Creditos { get; set; }
    public int CarreraId { get; set; }
    public int SemestreRecomendado { get; set; }
    /// <summary>
    /// Defaults for a new subject are a capacity of 30, a fixed purple color and the active state.
    /// </summary>
    public int CupoMaximo { get; set; } = 30;
    public string ColorHex { get; set; } = "#7C3AED";
    public bool Activa { get; set; } = true;
}

public class MateriaListaDto
{
    public int MateriaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public int Creditos { get; set; }
    public string Carrera { get; set; } = string.Empty;
    public int CarreraId { get; set; }
    public int SemestreRecomendado { get; set; }
    public int CupoMaximo { get; set; }
    public int TotalPrerrequisitos { get; set; }
    public bool Activa { get; set; }
    public string ColorHex { get; set; } = "#7C3AED";
    public string Estado => Activa ? "Activa" : "Inactiva";
}

public class PensumMateriaDto
{
    public int MateriaId { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public int Creditos { get; set; }
    public string Carrera { get; set; } = string.Empty;
    public int CarreraId { get; set; }
    public int Semestre { get; set; }
    public string Prerrequisitos { get; set; } = "Sin prerrequisitos";
    public int TotalPrerrequisitos { get; set; }
    public bool Activa { get; set; }
    /// <summary>
    /// Maps the active flag to a review label: true gives "Correcta" and false gives "Revisar".
    /// </summary>
    public string Estado => Activa ? "Correcta" : "Revisar";
    public string Observacion { get; set; } = string.Empty;
}

public class PensumResumenDto
{
    public int Materias { get; set; }
    public int Creditos { get; set; }
    public int Semestres { get; set; }
    public int MateriasConPrerrequisitos { get; set; }
}
