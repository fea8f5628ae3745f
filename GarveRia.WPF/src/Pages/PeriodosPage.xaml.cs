/*
 * Manages academic periods on a WPF page. On the first Loaded it blanks the edit form, then
 * fetches a summary and a search-filtered period list from IAcademicoService. Typing restarts a
 * 300 ms timer, so the list reloads only once typing pauses. Selecting a grid row copies it into
 * the form and into _selectedPeriodId and _selectedActive, which the save and state-toggle
 * handlers read; id 0 means a new period. Every service call runs through ExecuteSafeAsync, and
 * after a save or state change the page reloads and reselects the same period by id.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class PeriodosPage : Page
{
    private readonly IAcademicoService _service;
    private readonly DispatcherTimer _searchTimer;
    /// <summary>
    /// Id of the period in the form; 0 makes Guardar_Click create a new period and makes
    /// CambiarEstado_Click do nothing.
    /// </summary>
    private int _selectedPeriodId;
    /// <summary>
    /// Active flag of the selected row; CambiarEstado_Click requests the opposite state.
    /// </summary>
    private bool _selectedActive;
    /// <summary>
    /// Set on the first Loaded; until then Buscar_TextChanged ignores text changes.
    /// </summary>
    private bool _loaded;

    public PeriodosPage(IAcademicoService service)
    {
        InitializeComponent();
        _service = service;
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchTimer.Tick += SearchTimer_Tick;
        Loaded += PeriodosPage_Loaded;
        // Stopping here prevents a pending tick from querying after the page leaves the visual
        // tree.
        Unloaded += (_, _) => _searchTimer.Stop();
    }

    private async void PeriodosPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded fires again whenever the page re-enters the visual tree; only the first run
        // resets the form and loads data.
        if (_loaded)
            return;

        _loaded = true;
        PrepareNewPeriod();
        await ExecuteSafeAsync(() => LoadPageAsync(preserveSelection: false),
            "No se pudieron cargar los períodos académicos.");
    }

    private async Task LoadPageAsync(bool preserveSelection = true)
    {
        // A previousId of 0 skips the reselection below, which covers both a fresh load and an
        // unsaved new period.
        var previousId = preserveSelection ? _selectedPeriodId : 0;
        var summary = await _service.ObtenerResumenPeriodosAsync();

        TxtTotal.Text = summary.Total.ToString("N0");
        TxtProgramados.Text = summary.Programados.ToString("N0");
        TxtCerrados.Text = summary.Cerrados.ToString("N0");
        TxtPeriodoActivo.Text = summary.PeriodoActivo;
        TxtVigenciaActiva.Text = summary.FechaFinActiva.HasValue
            ? $"Vigente hasta {summary.FechaFinActiva:dd/MM/yyyy}"
            : "Active un período para operar";

        await LoadPeriodsAsync();

        if (previousId <= 0)
            return;

        // Matched by id rather than by reference against the reloaded list. If the current search
        // text filters the period out, nothing is selected. Setting SelectedItem raises
        // SelectionChanged, which refreshes the form from the reloaded row, for example its new
        // Activo value.
        var period = GridPeriodos.Items.OfType<PeriodoListaDto>()
            .FirstOrDefault(x => x.PeriodoAcademicoId == previousId);

        if (period is null)
            return;

        GridPeriodos.SelectedItem = period;
        GridPeriodos.ScrollIntoView(period);
    }

    private async Task LoadPeriodsAsync()
    {
        var periods = await _service.BuscarPeriodosAsync(TxtBuscar.Text);
        GridPeriodos.ItemsSource = periods;
        // Only a count of exactly 1 gets the singular form: 0 gives "0 resultados".
        TxtResultado.Text = periods.Count == 1
            ? "1 resultado"
            : $"{periods.Count:N0} resultados";
    }

    private void Buscar_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_loaded)
            return;

        // Stop then Start restarts the interval, so each keystroke pushes the search another 300
        // ms out.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void SearchTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped first so that one pause triggers one search, not a repeat every 300 ms.
        _searchTimer.Stop();
        await ExecuteSafeAsync(LoadPeriodsAsync, "No se pudo completar la búsqueda.");
    }

    private void GridPeriodos_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A cleared selection, as set by PrepareNewPeriod, leaves the form and fields untouched.
        if (GridPeriodos.SelectedItem is not PeriodoListaDto period)
            return;

        _selectedPeriodId = period.PeriodoAcademicoId;
        _selectedActive = period.Activo;
        TxtNombre.Text = period.Nombre;
        DpInicio.SelectedDate = period.FechaInicio;
        DpFin.SelectedDate = period.FechaFin;
        ChkActivo.IsChecked = period.Activo;
        TxtFormularioTitulo.Text = period.Nombre;
        TxtFormularioSubtitulo.Text = $"{period.Estado} · {period.Inscripciones:N0} inscripciones";
        // The button offers the opposite of the current state, styled red to deactivate and green
        // to activate.
        BtnCambiarEstado.Content = period.Activo ? "Desactivar" : "Activar";
        BtnCambiarEstado.Background = period.Activo
            ? FindResource("DangerBrush") as Brush
            : FindResource("SuccessBrush") as Brush;
        BtnCambiarEstado.IsEnabled = true;
    }

    private void Nuevo_Click(object sender, RoutedEventArgs e)
    {
        PrepareNewPeriod();
        TxtNombre.Focus();
    }

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteSafeAsync(() => LoadPageAsync(preserveSelection: true),
            "No se pudo actualizar el calendario académico.");
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteSafeAsync(async () =>
        {
            // Read before saving because _selectedPeriodId is overwritten with the returned id
            // below.
            var isNew = _selectedPeriodId == 0;
            // Empty date pickers fall back to the same defaults PrepareNewPeriod sets, and an
            // indeterminate checkbox counts as inactive.
            var request = new PeriodoGuardarDto
            {
                PeriodoAcademicoId = _selectedPeriodId,
                Nombre = TxtNombre.Text,
                FechaInicio = DpInicio.SelectedDate ?? DateTime.Today,
                FechaFin = DpFin.SelectedDate ?? DateTime.Today.AddMonths(4),
                Activo = ChkActivo.IsChecked == true
            };

            var saved = await _service.GuardarPeriodoProfesionalAsync(request);
            // Keeping the returned id lets the reload reselect the saved row, and makes later
            // saves edit this period instead of creating another.
            _selectedPeriodId = saved.PeriodoAcademicoId;
            await LoadPageAsync(preserveSelection: true);

            ModernMessageBox.Show(
                isNew ? "Período creado correctamente." : "Período actualizado correctamente.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }, "No se pudo guardar el período académico.");
    }

    private async void CambiarEstado_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedPeriodId <= 0)
            return;

        // For example, an active period gives newState false and "desactivar", which is used in
        // both the prompt and the error title.
        var newState = !_selectedActive;
        var action = newState ? "activar" : "desactivar";
        var confirm = ModernMessageBox.Show(
            $"¿Desea {action} este período académico?",
            "GARVERIA",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
            return;

        await ExecuteSafeAsync(async () =>
        {
            await _service.CambiarEstadoPeriodoAsync(_selectedPeriodId, newState);
            await LoadPageAsync(preserveSelection: true);
        }, $"No se pudo {action} el período académico.");
    }

    private void PrepareNewPeriod()
    {
        // Disabling the state button below matters because the toggle needs a saved period id.
        _selectedPeriodId = 0;
        _selectedActive = false;
        GridPeriodos.SelectedItem = null;
        TxtNombre.Clear();
        DpInicio.SelectedDate = DateTime.Today;
        DpFin.SelectedDate = DateTime.Today.AddMonths(4);
        ChkActivo.IsChecked = false;
        TxtFormularioTitulo.Text = "Nuevo período";
        TxtFormularioSubtitulo.Text = "Defina las fechas institucionales";
        BtnCambiarEstado.Content = "Activar";
        BtnCambiarEstado.IsEnabled = false;
    }

    /// <summary>
    /// Any exception from the action, whether from the service or a UI update, is shown with the
    /// title and is not rethrown. The async void handlers that await this method therefore never
    /// receive it.
    /// </summary>
    private static async Task ExecuteSafeAsync(Func<Task> action, string title)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show($"{title}\n\n{ex.Message}", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
