/*
 * Shows the user's own grades. It resolves the personal student id, fetches that student's history
 * detail, and fills the summary fields and the grade grid. A missing profile or missing history
 * each show a message and clear the grid instead.
 */
using System.Windows;
using System.Windows.Controls;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class MisCalificacionesPage : Page
{
    private readonly IPersonalWorkspaceService _personal;
    private readonly IHistorialAcademicoService _history;
    /// <summary>
    /// Re-entrancy flag: refresh clicks made during a load are ignored.
    /// </summary>
    private bool _loading;

    public MisCalificacionesPage(IPersonalWorkspaceService personal, IHistorialAcademicoService history)
    {
        InitializeComponent();
        _personal = personal;
        _history = history;
        Loaded += MisCalificacionesPage_Loaded;
    }

    private async void MisCalificacionesPage_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_loading) return;
        try
        {
            _loading = true;
            // A null id means no personal profile exists yet, so no history can be requested.
            int? studentId = await _personal.ObtenerEstudiantePersonalIdAsync();

            if (studentId is null)
            {
                TxtStudent.Text = "Completa Mi perfil para comenzar.";
                GridGrades.ItemsSource = null;
                // This return still passes through finally, so the flag is reset.
                return;
            }

            var detail = await _history.ObtenerDetalleEstudianteAsync(studentId.Value, null);
            if (detail is null)
            {
                TxtStudent.Text = "Aún no tienes historial académico registrado.";
                GridGrades.ItemsSource = null;
                return;
            }

            TxtStudent.Text = $"{detail.Matricula} · {detail.Estudiante} · {detail.Carrera}";
            TxtIndex.Text = detail.IndiceAcumulado.ToString("N2");
            TxtApprovedCredits.Text = detail.CreditosAprobados.ToString("N0");
            TxtPendingCredits.Text = detail.CreditosPendientes.ToString("N0");
            TxtProgress.Text = $"{detail.ProgresoPorcentaje:N1}%";
            // Rows are listed with the highest PeriodoAcademicoId first, then by code within a
            // period.
            GridGrades.ItemsSource = detail.Materias
                .OrderByDescending(x => x.PeriodoAcademicoId)
                .ThenBy(x => x.Codigo)
                .ToList();
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show("No se pudieron cargar tus calificaciones.\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void OpenGradeManager_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow main)
        {
            // Does nothing when the application's main window is not a MainWindow.
            main.OpenModule("HistorialAcademico");
        }
    }
}
