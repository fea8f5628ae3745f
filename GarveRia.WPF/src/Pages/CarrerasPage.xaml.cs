/*
 * Code-behind for a WPF page that shows career summary counters, a searchable and filterable grid,
 * and an edit form. Data loads once, on the first Loaded event. Typing restarts a 300 ms timer so
 * a search runs only after a pause, while a filter change queries at once. Picking a row copies it
 * into the form and stores its id in _selectedCareerId, which saving and state changes then use; 0
 * means a new career. Every handler routes service work through ExecuteSafeAsync, which turns
 * exceptions into a warning box instead of letting async void handlers throw.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class CarrerasPage : Page
{
    private readonly IAcademicoService _service;
    /// <summary>
    /// Debounce timer for the search box; each tick runs one search.
    /// </summary>
    private readonly DispatcherTimer _searchTimer;

    /// <summary>
    /// Id of the career in the form; 0 means a new, unsaved career.
    /// </summary>
    private int _selectedCareerId;
    /// <summary>
    /// Makes the page load only once even if Loaded fires again, and makes search and filter
    /// handlers ignore changes until then.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True while the form is being filled from a row, so a nested SelectionChanged during that
    /// fill returns early.
    /// </summary>
    private bool _loadingSelection;

    public CarrerasPage(IAcademicoService service)
    {
        InitializeComponent();

        _service = service;
        _searchTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

        _searchTimer.Tick += SearchTimer_Tick;
        Loaded += CarrerasPage_Loaded;
        // Stops a pending search from running on a page that is no longer shown.
        Unloaded += (_, _) => _searchTimer.Stop();
    }

    private async void CarrerasPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        // Puts the form in new-career mode before any data arrives; LoadPageAsync(false) then
        // reselects nothing.
        PrepareNewCareer();

        await ExecuteSafeAsync(
            () => LoadPageAsync(false),
            "No se pudo cargar el catálogo de carreras.");
    }

    private async Task LoadPageAsync(bool preserveSelection = true)
    {
        // Passing false turns the id into 0, which skips reselection below.
        var previousId = preserveSelection ? _selectedCareerId : 0;
        var summary = await _service.ObtenerResumenCarrerasAsync();

        TxtTotal.Text = summary.Total.ToString("N0");
        TxtActivas.Text = summary.Activas.ToString("N0");
        TxtInactivas.Text = summary.Inactivas.ToString("N0");
        TxtMaterias.Text = summary.MateriasActivas.ToString("N0");
        TxtCreditos.Text = summary.CreditosConfigurados.ToString("N0");

        await LoadCareersAsync();

        // The service returns new row objects, so the previous row is found by id. Example: after
        // saving career 7, the row with CarreraId 7 is selected again, and
        // GridCarreras_SelectionChanged refills the form with the refreshed data.
        if (previousId > 0)
        {
            var careerToSelect = GridCarreras.Items
                .OfType<CarreraListaDto>()
                .FirstOrDefault(x => x.CarreraId == previousId);

            if (careerToSelect is not null)
            {
                GridCarreras.SelectedItem = careerToSelect;
                GridCarreras.ScrollIntoView(careerToSelect);
            }
        }
    }

    private async Task LoadCareersAsync()
    {
        var estado = CmbEstadoFiltro.SelectedItem is ComboBoxItem item
            ? item.Tag?.ToString() ?? "Todos"
            : "Todos";

        // "Activa" maps to true and "Inactiva" to false; any other tag passes null as the state
        // argument.
        bool? activo = estado switch
        {
            "Activa" => true,
            "Inactiva" => false,
            _ => null
        };

        var careers = await _service.BuscarCarrerasAsync(TxtBuscar.Text, activo);

        GridCarreras.ItemsSource = careers;
        // Singular text only for exactly one match; N0 adds the current culture's group
        // separators.
        TxtResultado.Text = careers.Count == 1 ? "1 resultado" : $"{careers.Count:N0} resultados";
    }

    private void Buscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }

        // Stopping and then starting restarts the interval. Four keystrokes 100 ms apart trigger
        // one search 300 ms after the last key.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void SearchTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped first so each pause in typing causes exactly one search.
        _searchTimer.Stop();

        await ExecuteSafeAsync(
            LoadCareersAsync,
            "No se pudo completar la búsqueda.");
    }

    private async void Filtro_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }

        await ExecuteSafeAsync(
            LoadCareersAsync,
            "No se pudo aplicar el filtro.");
    }

    private void GridCarreras_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Null selections, such as the one from PrepareNewCareer, leave the form untouched.
        if (_loadingSelection || GridCarreras.SelectedItem is not CarreraListaDto selected)
        {
            return;
        }

        _loadingSelection = true;
        _selectedCareerId = selected.CarreraId;

        TxtCodigo.Text = selected.Codigo;
        TxtNombre.Text = selected.Nombre;
        ChkActiva.IsChecked = selected.Activa;
        TxtDetalleCreditos.Text = $"{selected.TotalCreditos:N0} créditos · {selected.MateriasActivas:N0} materias";

        TxtFormularioTitulo.Text = selected.Nombre;
        TxtFormularioSubtitulo.Text = $"{selected.Codigo} · {selected.Estudiantes:N0} estudiantes vinculados";

        UpdateStatusButton(selected.Activa);
        _loadingSelection = false;
    }

    private void Nuevo_Click(object sender, RoutedEventArgs e)
    {
        PrepareNewCareer();
        TxtCodigo.Focus();
    }

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteSafeAsync(
            () => LoadPageAsync(),
            "No se pudo actualizar el módulo de carreras.");
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteSafeAsync(
            async () =>
            {
                // Captured before saving, because _selectedCareerId is overwritten with the
                // returned id.
                var isNew = _selectedCareerId == 0;
                var dto = new CarreraGuardarDto
                {
                    CarreraId = _selectedCareerId,
                    Codigo = TxtCodigo.Text,
                    Nombre = TxtNombre.Text,
                    Activa = ChkActiva.IsChecked == true
                };

                var saved = await _service.GuardarCarreraProfesionalAsync(dto);
                // Keeping the returned id lets LoadPageAsync reselect the saved row, including one
                // just created.
                _selectedCareerId = saved.CarreraId;

                await LoadPageAsync();

                ModernMessageBox.Show(
                    isNew ? "Carrera creada correctamente." : "Carrera actualizada correctamente.",
                    "GARVERIA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            },
            "No se pudo guardar la carrera.");
    }

    private async void CambiarEstado_Click(object sender, RoutedEventArgs e)
    {
        // A new, unsaved career has no state to change.
        if (_selectedCareerId <= 0)
        {
            return;
        }

        // The current state comes from the checkbox, not the grid row. When it is checked,
        // newState is false and the action is "desactivar".
        var isActive = ChkActiva.IsChecked == true;
        var newState = !isActive;
        var action = newState ? "reactivar" : "desactivar";

        if (ModernMessageBox.Show(
                $"¿Desea {action} esta carrera?",
                "GARVERIA",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        await ExecuteSafeAsync(
            async () =>
            {
                await _service.CambiarEstadoCarreraAsync(_selectedCareerId, newState);
                await LoadPageAsync();
            },
            $"No se pudo {action} la carrera.");
    }

    private void PrepareNewCareer()
    {
        _selectedCareerId = 0;
        GridCarreras.SelectedItem = null;

        TxtCodigo.Clear();
        TxtNombre.Clear();
        ChkActiva.IsChecked = true;
        TxtDetalleCreditos.Text = "0 créditos · 0 materias";

        TxtFormularioTitulo.Text = "Nueva carrera";
        TxtFormularioSubtitulo.Text = "Defina el catálogo académico institucional";

        BtnCambiarEstado.Content = "Desactivar";
        // Stays disabled until a row is selected and UpdateStatusButton enables it.
        BtnCambiarEstado.IsEnabled = false;
    }

    private void UpdateStatusButton(bool active)
    {
        BtnCambiarEstado.Content = active ? "Desactivar" : "Reactivar";
        BtnCambiarEstado.IsEnabled = true;
        // Red-style brush for deactivating, success brush for reactivating, both looked up from
        // the page's resources.
        BtnCambiarEstado.Background = active
            ? (System.Windows.Media.Brush)FindResource("DangerBrush")
            : (System.Windows.Media.Brush)FindResource("SuccessBrush");
    }

    /// <summary>
    /// Shows the title above the exception message and returns normally. A failed save therefore
    /// skips the later steps in its lambda, including the success message.
    /// </summary>
    private static async Task ExecuteSafeAsync(Func<Task> action, string title)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show(
                $"{title}\n\n{ex.Message}",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
}
