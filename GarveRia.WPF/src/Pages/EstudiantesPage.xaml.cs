/*
 * Runs the student catalogue screen. On first load it fills the career combo with active careers,
 * then loads the summary counters and the filtered student list, and reselects the current student
 * if that student is still listed. Selecting a row fetches the full record into the form. Saving,
 * state changes and refresh all reload through LoadPageAsync, so the counters and the grid stay in
 * step. _selectedStudentId is the shared state: 0 means the form holds a new student, and any
 * other value picks which row LoadPageAsync reselects.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

/// <summary>
/// Student catalogue on the pattern of CarrerasPage: search, summary, detail, save and state change.
/// </summary>
public partial class EstudiantesPage : Page
{
    private readonly IAcademicoService _service;
    /// <summary>
    /// Debounces typing: each keystroke restarts the 300 ms interval, so only a pause in typing
    /// triggers a search.
    /// </summary>
    private readonly DispatcherTimer _searchTimer;

    /// <summary>
    /// 0 marks an unsaved student; Guardar_Click sends it as the id and treats 0 as a create.
    /// </summary>
    private int _selectedStudentId;
    /// <summary>
    /// Kept apart from CmbEstado's selection: save sends this value, and CambiarEstado_Click acts
    /// only when the combo differs from it.
    /// </summary>
    private string _estadoActual = "Activo";
    private string _fotoRuta = string.Empty;
    /// <summary>
    /// Set on the first Loaded, so showing the page again does not reload it, and the search and
    /// filter handlers do nothing before that first load.
    /// </summary>
    private bool _loaded;

    public EstudiantesPage(IAcademicoService service)
    {
        InitializeComponent();

        _service = service;
        _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchTimer.Tick += SearchTimer_Tick;
        Loaded += EstudiantesPage_Loaded;
        // Stopping on unload keeps a pending search from running for a page that is no longer
        // shown.
        Unloaded += (_, _) => _searchTimer.Stop();
    }

    private async void EstudiantesPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded)
        {
            return;
        }

        _loaded = true;
        // Form defaults are set before the awaited loads, so the form is usable even if the load
        // fails.
        PrepareNewStudent();

        await ExecuteSafeAsync(
            async () =>
            {
                CmbCarrera.ItemsSource = (await _service.ObtenerCarrerasAsync()).Where(x => x.Activa).ToList();
                await LoadPageAsync();
            },
            "No se pudo cargar el catálogo de estudiantes.");
    }

    private async Task LoadPageAsync()
    {
        var summary = await _service.ObtenerResumenEstudiantesAsync();
        TxtTotal.Text = summary.Total.ToString("N0");
        TxtActivos.Text = summary.Activos.ToString("N0");
        TxtInactivos.Text = summary.Inactivos.ToString("N0");
        TxtNuevos.Text = summary.NuevosEsteMes.ToString("N0");
        TxtBalance.Text = $"RD$ {summary.BalancePendiente:N2}";

        await LoadStudentsAsync();

        // ItemsSource was just replaced, so the previous row object is gone; the row is found
        // again by id. Setting SelectedItem raises SelectionChanged, which reloads the form. If
        // the student is filtered out, nothing is selected and the form keeps its contents.
        var studentToSelect = GridEstudiantes.Items
            .OfType<EstudianteListaDto>()
            .FirstOrDefault(x => x.EstudianteId == _selectedStudentId);
        if (studentToSelect is not null)
        {
            GridEstudiantes.SelectedItem = studentToSelect;
            GridEstudiantes.ScrollIntoView(studentToSelect);
        }
    }

    private async Task LoadStudentsAsync()
    {
        var estado = (CmbEstadoFiltro.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Todos";
        var students = await _service.BuscarEstudiantesAsync(TxtBuscar.Text, estado);

        GridEstudiantes.ItemsSource = students;
        // For example, 1 gives "1 resultado" and 1200 gives "1,200 resultados" in a culture using
        // comma grouping.
        TxtResultado.Text = students.Count == 1 ? "1 resultado" : $"{students.Count:N0} resultados";
    }

    private void Buscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }

        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void SearchTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped before searching, so the timer fires once per pause instead of repeating every
        // 300 ms.
        _searchTimer.Stop();
        await ExecuteSafeAsync(LoadStudentsAsync, "No se pudo completar la búsqueda.");
    }

    private async void Filtro_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }

        await ExecuteSafeAsync(LoadStudentsAsync, "No se pudo aplicar el filtro.");
    }

    private async void GridEstudiantes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection, as after PrepareNewStudent or a list reload, leaves the form as it is.
        if (GridEstudiantes.SelectedItem is not EstudianteListaDto selected)
        {
            return;
        }

        await ExecuteSafeAsync(
            async () =>
            {
                var detail = await _service.ObtenerEstudianteDetalleAsync(selected.EstudianteId)
                    ?? throw new InvalidOperationException("El estudiante seleccionado ya no existe.");
                // A reply for a student that is no longer selected is discarded.
                if (!ReferenceEquals(GridEstudiantes.SelectedItem, selected)) return;

                _selectedStudentId = detail.EstudianteId;
                _estadoActual = detail.EstadoAcademico;
                _fotoRuta = detail.FotoRuta;
                TxtMatricula.Text = detail.Matricula;
                TxtNombres.Text = detail.Nombres;
                TxtApellidos.Text = detail.Apellidos;
                TxtDocumento.Text = detail.Documento;
                TxtTelefono.Text = detail.Telefono;
                TxtEmail.Text = detail.Email;
                CmbCarrera.SelectedValue = detail.CarreraId;
                DpIngreso.SelectedDate = detail.FechaIngreso;
                // Written in the current culture, which is why Guardar_Click tries the current
                // culture first.
                TxtIndice.Text = detail.IndiceAcademico.ToString("0.00", CultureInfo.CurrentCulture);
                TxtDetalle.Text = $"{detail.TotalInscripciones:N0} inscripciones · {detail.TotalFacturas:N0} facturas\n" +
                    $"Facturado RD$ {detail.TotalFacturado:N2} · Balance RD$ {detail.BalancePendiente:N2}";

                TxtFormularioTitulo.Text = $"{detail.Nombres} {detail.Apellidos}";
                TxtFormularioSubtitulo.Text = $"{detail.Matricula} · {detail.Carrera} · {detail.EstadoAcademico}";
                SelectState(detail.EstadoAcademico);
                BtnCambiarEstado.IsEnabled = true;
            },
            "No se pudo abrir el expediente del estudiante.");
    }

    private void Nuevo_Click(object sender, RoutedEventArgs e)
    {
        PrepareNewStudent();
        TxtNombres.Focus();
    }

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteSafeAsync(LoadPageAsync, "No se pudo actualizar el módulo de estudiantes.");
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        // Three attempts, in order: current culture without thousands separators, invariant, then
        // current culture with thousands. In a culture with ',' as decimal and '.' as thousands,
        // "3.75" fails the first attempt and the invariant one reads it as 3.75, not 375.
        if (!decimal.TryParse(TxtIndice.Text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var indice)
            && !decimal.TryParse(TxtIndice.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out indice)
            && !decimal.TryParse(TxtIndice.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out indice))
        {
            ModernMessageBox.Show("Escriba un índice académico válido.", "GARVERIA", icon: MessageBoxImage.Warning);
            return;
        }

        await ExecuteSafeAsync(
            async () =>
            {
                // Captured before the save, which replaces _selectedStudentId, so the message can
                // tell a create from an update.
                var isNew = _selectedStudentId == 0;
                // No career selected is sent as CarreraId 0, and no date as default(DateTime).
                var saved = await _service.GuardarEstudiante360Async(new EstudianteGuardarDto
                {
                    EstudianteId = _selectedStudentId,
                    Matricula = TxtMatricula.Text,
                    Nombres = TxtNombres.Text,
                    Apellidos = TxtApellidos.Text,
                    Documento = TxtDocumento.Text,
                    Telefono = TxtTelefono.Text,
                    Email = TxtEmail.Text,
                    CarreraId = CmbCarrera.SelectedValue is int carreraId ? carreraId : 0,
                    EstadoAcademico = _estadoActual,
                    FechaIngreso = DpIngreso.SelectedDate ?? default,
                    IndiceAcademico = indice,
                    FotoRuta = _fotoRuta
                });

                // Storing the returned id before the reload makes LoadPageAsync reselect the saved
                // row, which reloads the form with the stored values.
                _selectedStudentId = saved.EstudianteId;
                await LoadPageAsync();

                ModernMessageBox.Show(
                    isNew ? "Estudiante creado correctamente." : "Estudiante actualizado correctamente.",
                    "GARVERIA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            },
            "No se pudo guardar el estudiante.");
    }

    private async void CambiarEstado_Click(object sender, RoutedEventArgs e)
    {
        var estado = (CmbEstado.SelectedItem as ComboBoxItem)?.Content?.ToString();
        // Nothing to do without a saved student or a chosen state, or when the state is unchanged.
        if (_selectedStudentId <= 0 || estado is null || estado == _estadoActual)
        {
            return;
        }

        if (ModernMessageBox.Show(
                $"¿Desea cambiar el estado del estudiante a {estado}?",
                "GARVERIA",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        await ExecuteSafeAsync(
            async () =>
            {
                await _service.CambiarEstadoEstudianteAsync(_selectedStudentId, estado);
                // Updated before the reload, so a later save sends the new state instead of the
                // old one.
                _estadoActual = estado;
                await LoadPageAsync();
            },
            "No se pudo cambiar el estado del estudiante.");
    }

    private void PrepareNewStudent()
    {
        _selectedStudentId = 0;
        _estadoActual = "Activo";
        _fotoRuta = string.Empty;
        // Clearing the selection raises SelectionChanged with no item, which returns early.
        GridEstudiantes.SelectedItem = null;

        TxtMatricula.Clear();
        TxtNombres.Clear();
        TxtApellidos.Clear();
        TxtDocumento.Clear();
        TxtTelefono.Clear();
        TxtEmail.Clear();
        CmbCarrera.SelectedIndex = -1;
        DpIngreso.SelectedDate = DateTime.Today;
        TxtIndice.Text = "0.00";
        TxtDetalle.Text = string.Empty;

        TxtFormularioTitulo.Text = "Nuevo estudiante";
        TxtFormularioSubtitulo.Text = "La matrícula se genera si se deja vacía";
        SelectState("Activo");
        // Stays disabled until a saved student is loaded into the form.
        BtnCambiarEstado.IsEnabled = false;
    }

    private void SelectState(string estado)
    {
        // Matches the item text ignoring case; with no match the combo is left with no selection.
        CmbEstado.SelectedItem = CmbEstado.Items
            .OfType<ComboBoxItem>()
            .FirstOrDefault(x => string.Equals(x.Content?.ToString(), estado, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The catch shows any exception from the action in a warning box with the given title, so it
    /// does not escape the async void handlers that await this.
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
