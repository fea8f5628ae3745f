/*
 * A single parsed curriculum import row, with a validity flag that defaults to true and an
 * explanatory remark.
 */
namespace GarveRia.Services.DTOs;

public class PensumImportItemDto
{
    public int Semestre { get; set; }
    public string Codigo { get; set; } = string.Empty;
    public string Materia { get; set; } = string.Empty;
    public int Creditos { get; set; }
    public string Prerrequisito { get; set; } = string.Empty;
    /// <summary>
    /// Rows count as valid unless something marks them false, with Observacion holding the reason.
    /// </summary>
    public bool EsValido { get; set; } = true;
    public string Observacion { get; set; } = string.Empty;
}
