/*
 * Declares the async contract for a personal workspace. It covers reading a student id, reading
 * and saving a profile, listing carrera options, and loading dashboard, carrera, semester and
 * finance overview DTOs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GarveRia.Services.DTOs;

namespace GarveRia.Services.Interfaces;

public interface IPersonalWorkspaceService
{
    /// <summary>
    /// The nullable int lets an implementation report that no id is available, so callers must
    /// handle null.
    /// </summary>
    Task<int?> ObtenerEstudiantePersonalIdAsync();

    Task<PersonalProfileDto> ObtenerPerfilAsync();
    Task<List<PersonalOptionDto>> ObtenerCarrerasAsync();
    Task<PersonalProfileDto> GuardarPerfilAsync(PersonalProfileSaveDto perfil);

    Task<PersonalDashboardDto> ObtenerDashboardAsync();
    Task<PersonalCareerOverviewDto> ObtenerCarreraAsync();
    Task<PersonalSemesterOverviewDto> ObtenerSemestresAsync();
    Task<PersonalFinanceOverviewDto> ObtenerFinanzasAsync();
}
