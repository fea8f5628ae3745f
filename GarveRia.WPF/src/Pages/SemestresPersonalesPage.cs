/*
 * Shows the signed-in user's personal semester summary: the current period, subject and credit
 * counts, the semester list and the current subjects. All of these come from one call to the
 * personal workspace service when the page loads. Two buttons hand navigation to the main window's
 * module switcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class SemestresPersonalesPage : Page
{
    private readonly IPersonalWorkspaceService _personal;
    /// <summary>
    /// Set while a load is in progress so that a second Loaded event cannot start an overlapping
    /// request.
    /// </summary>
    private bool _loading;

    public SemestresPersonalesPage(IPersonalWorkspaceService personal)
    {
        InitializeComponent();
        _personal = personal;
        Loaded += SemestresPersonalesPage_Loaded;
    }

    private async void SemestresPersonalesPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        try
        {
            _loading = true;
            var overview = await _personal.ObtenerSemestresAsync();
            TxtCurrentPeriod.Text = overview.PeriodoActual;
            // "N0" uses group separators and no decimals in the current culture, so 1234 becomes
            // "1,234" under en-US.
            TxtCurrentSubjects.Text = overview.MateriasActuales.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            TxtCurrentCredits.Text = overview.CreditosActuales.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            GridSemesters.ItemsSource = overview.Semestres;
            GridCurrent.ItemsSource = overview.MateriasActualesDetalle;
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show("No se pudieron cargar tus semestres.\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally { _loading = false; }
    }

    private void OpenPeriods_Click(object sender, RoutedEventArgs e) => Open("Periodos");
    private void OpenEnrollment_Click(object sender, RoutedEventArgs e) => Open("Inscripcion");

    private static void Open(string module)
    {
        // If the application's main window is not a MainWindow, the click does nothing.
        if (Application.Current.MainWindow is MainWindow main) main.OpenModule(module);
    }
}
