/*
 * Shows the student's academic route. On load it fills the credit, subject and status option lists
 * once. It then asks the route service for a summary sized by the chosen credit and subject
 * limits, writes the totals and next-subject fields into the page, and keeps the full subject
 * list. Search text and the status filter narrow that cached list without calling the service
 * again, while Refresh and Recalculate fetch a new summary.
 */
using System.Windows;
using System.Windows.Controls;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class MiCarreraPage : Page
{
    private readonly IRutaAcademicaService _routeService;
    /// <summary>
    /// Re-entrancy flag for LoadAsync: a load requested while another one is running is dropped,
    /// not queued.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Stays false until the option lists are filled, so the selection and text events raised while
    /// the initial selections are set do not run ApplyFilters early.
    /// </summary>
    private bool _optionsReady;
    /// <summary>
    /// Every subject from the last summary. ApplyFilters works on this list, so filtering needs no
    /// new service call.
    /// </summary>
    private List<RutaAcademicaMateriaDto> _allSubjects = new();

    public MiCarreraPage(IRutaAcademicaService routeService)
    {
        InitializeComponent();
        _routeService = routeService;
        Loaded += MiCarreraPage_Loaded;
    }

    private async void MiCarreraPage_Loaded(object sender, RoutedEventArgs e)
    {
        // WPF can raise Loaded again when the page is shown again, so the options are built only
        // once and the user's choices survive.
        if (!_optionsReady)
        {
            CmbCreditLimit.ItemsSource = new[] { 9, 12, 15, 18, 21, 24 };
            CmbCreditLimit.SelectedItem = 15;
            CmbSubjectLimit.ItemsSource = new[] { 3, 4, 5, 6, 7 };
            CmbSubjectLimit.SelectedItem = 5;
            CmbStatusFilter.ItemsSource = new[] { "Todos", "Recomendadas", "Disponibles", "Bloqueadas", "En curso", "Aprobadas", "Repetir" };
            CmbStatusFilter.SelectedIndex = 0;
            _optionsReady = true;
        }

        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_loading) return;

        try
        {
            _loading = true;
            // Falls back to 15 credits and 5 subjects, the same values preselected in the Loaded
            // handler, when nothing is selected.
            int creditLimit = CmbCreditLimit.SelectedItem is int creditValue ? creditValue : 15;
            int subjectLimit = CmbSubjectLimit.SelectedItem is int subjectValue ? subjectValue : 5;
            var summary = await _routeService.ObtenerRutaAsync(creditLimit, subjectLimit);

            // Trimming spaces and middle dots drops the separator when a part is empty: an empty
            // code with career "X" gives " · X", which trims to "X".
            TxtCareerName.Text = summary.TienePerfil
                ? $"{summary.CodigoCarrera} · {summary.Carrera}".Trim(' ', '·')
                : "Completa Mi perfil y carga tu pensum para comenzar.";
            TxtProgress.Text = $"{summary.ProgresoPorcentaje:N1}%";
            ProgressCareer.Value = (double)summary.ProgresoPorcentaje;
            TxtApprovedCredits.Text = summary.CreditosAprobados.ToString("N0");
            TxtPendingCredits.Text = summary.CreditosPendientes.ToString("N0");
            TxtAvailable.Text = summary.MateriasDisponibles.ToString("N0");
            TxtBlocked.Text = summary.MateriasBloqueadas.ToString("N0");
            TxtNextSubject.Text = string.IsNullOrWhiteSpace(summary.ProximaMateriaCodigo)
                ? summary.ProximaMateria
                : $"{summary.ProximaMateriaCodigo} · {summary.ProximaMateria}";
            TxtNextSubjectMeta.Text = summary.ProximaMateriaCreditos > 0 ? $"{summary.ProximaMateriaCreditos:N0} créditos" : string.Empty;
            TxtNextReason.Text = summary.ProximaMateriaMotivo;
            GridRecommendations.ItemsSource = summary.Recomendadas;
            TxtRecommendedTotal.Text = $"{summary.Recomendadas.Count:N0} materia(s) · {summary.CreditosRecomendados:N0} créditos";
            _allSubjects = summary.Materias;
            // Reapplies the current search and status to the new list, so the grid matches the
            // controls after every reload.
            ApplyFilters();
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show("No se pudo construir tu ruta académica.\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    private void ApplyFilters()
    {
        string search = (TxtSearch.Text ?? string.Empty).Trim();
        string status = CmbStatusFilter.SelectedItem?.ToString() ?? "Todos";

        IEnumerable<RutaAcademicaMateriaDto> filtered = _allSubjects;

        if (!string.IsNullOrWhiteSpace(search))
        {
            filtered = filtered.Where(x =>
                x.Codigo.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Materia.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        filtered = status switch
        {
            "Recomendadas" => filtered.Where(x => x.EsRecomendada),
            "Disponibles" => filtered.Where(x => x.Estado == "Disponible"),
            "Bloqueadas" => filtered.Where(x => x.Estado == "Bloqueada"),
            "En curso" => filtered.Where(x => x.Estado == "En curso"),
            "Aprobadas" => filtered.Where(x => x.Estado == "Aprobada"),
            "Repetir" => filtered.Where(x => x.Estado == "Repetir"),
            _ => filtered
        };

        // Materialised once so the grid and the count use the same rows, ordered by semester and
        // then by code.
        var rows = filtered
            .OrderBy(x => x.Semestre)
            .ThenBy(x => x.Codigo)
            .ToList();

        GridRoute.ItemsSource = rows;
        // Zero rows reads "0 materias"; only exactly one row uses the singular.
        TxtRouteCount.Text = rows.Count == 1 ? "1 materia" : $"{rows.Count:N0} materias";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    /// <summary>
    /// Runs the same load, which reads the limit combo boxes afresh, so new credit and subject
    /// limits take effect only through a load.
    /// </summary>
    private async void Recalculate_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private void Search_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_optionsReady) ApplyFilters();
    }

    private void StatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_optionsReady) ApplyFilters();
    }

    private void OpenPensum_Click(object sender, RoutedEventArgs e) => Open("Pensum");

    private void OpenSubjects_Click(object sender, RoutedEventArgs e) => Open("Materias");

    /// <summary>
    /// Does nothing when the application's main window is not a MainWindow.
    /// </summary>
    private static void Open(string module)
    {
        if (Application.Current.MainWindow is MainWindow main)
        {
            main.OpenModule(module);
        }
    }
}
