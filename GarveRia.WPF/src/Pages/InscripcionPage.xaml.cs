/*
 * Runs the enrollment screen. Search boxes filter a student list and an enrollment history list
 * fetched from IInscripcionService. The selected student's preparation data feeds a subject
 * builder, which checks availability, duplicates and a credit ceiling before it creates the
 * enrollment. Page fields hold the current preparation, its full subject list, the chosen subjects
 * bound to GridSeleccion, and the detail of the selected history row, which the void and receipt
 * actions use. Initial loading runs once, and every handler that awaits the service goes through
 * ExecuteSafeAsync so failures become warning dialogs.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using GarveRia.Services;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class InscripcionPage : Page
{
    private readonly IInscripcionService _service;
    private readonly IInscripcionComprobanteService _comprobanteService;
    /// <summary>
    /// Debounce timer for the student search box; its Tick runs one search and then stops itself.
    /// </summary>
    private readonly DispatcherTimer _studentSearchTimer;
    private readonly DispatcherTimer _historySearchTimer;
    /// <summary>
    /// Subjects chosen for the enrollment being built; being observable lets GridSeleccion show
    /// adds and removals without rebinding.
    /// </summary>
    private readonly ObservableCollection<InscripcionMateriaDisponibleDto> _selectedSubjects = new();

    /// <summary>
    /// Full subject list from the current preparation; FilterSubjects always derives the visible
    /// grid from this list, so filtering never loses entries.
    /// </summary>
    private List<InscripcionMateriaDisponibleDto> _allSubjects = new();
    /// <summary>
    /// Null while no student is loaded; AddSelectedSubject, Confirmar_Click and the totals all
    /// treat null as "nothing to build".
    /// </summary>
    private InscripcionPreparacionDto? _preparation;
    /// <summary>
    /// Detail of the selected history row; the receipt and void actions work only from this, not
    /// from the grid row itself.
    /// </summary>
    private InscripcionDetalleProfesionalDto? _selectedEnrollmentDetail;
    /// <summary>
    /// Set once the first Loaded begins, so text and filter handlers that fire during
    /// InitializeComponent do not start searches early.
    /// </summary>
    private bool _loaded;

    public InscripcionPage(
        IInscripcionService service,
        IInscripcionComprobanteService comprobanteService)
    {
        InitializeComponent();

        _service = service;
        _comprobanteService = comprobanteService;
        // The selection grid is bound once here; later changes go through the collection, which is
        // why ResetBuilder clears it instead of replacing it.
        GridSeleccion.ItemsSource = _selectedSubjects;

        // 300 ms debounce: each keystroke restarts the interval, so typing three letters quickly
        // triggers a single search 300 ms after the last one.
        _studentSearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _studentSearchTimer.Tick += StudentSearchTimer_Tick;

        _historySearchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _historySearchTimer.Tick += HistorySearchTimer_Tick;

        Loaded += InscripcionPage_Loaded;
        Unloaded += InscripcionPage_Unloaded;
    }

    #region Loading

    /// <summary>
    /// Loaded can fire again when the page is shown again; the flag makes the initial load run only
    /// the first time.
    /// </summary>
    private async void InscripcionPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded)
            return;

        // Set before the first await, so a second Loaded raised while loading is still in progress
        // also returns early.
        _loaded = true;

        await ExecuteSafeAsync(
            async () =>
            {
                await LoadSummaryAsync();
                await LoadStudentsAsync();
                await LoadHistoryAsync();
                // ResetBuilder runs after the grids are filled, so the builder starts empty with
                // its buttons disabled and totals at zero.
                ResetBuilder();
            },
            "No se pudo cargar el módulo de inscripciones.");
    }

    /// <summary>
    /// Stopping the timers keeps a pending debounced search from firing after the page has been
    /// left; they restart on the next keystroke.
    /// </summary>
    private void InscripcionPage_Unloaded(object sender, RoutedEventArgs e)
    {
        _studentSearchTimer.Stop();
        _historySearchTimer.Stop();
    }

    private async Task LoadSummaryAsync()
    {
        var summary = await _service.ObtenerResumenProfesionalAsync();

        TxtPeriodoActivo.Text = summary.PeriodoActivo;
        // With no end date, the prompt text replaces the validity line.
        TxtPeriodoVigencia.Text = summary.FechaFinPeriodo.HasValue
            ? $"Vigente hasta {summary.FechaFinPeriodo.Value:dd/MM/yyyy}"
            : "Active un período para operar";

        // N0 adds group separators without decimals, and C2 uses the current culture's currency
        // with two decimals.
        TxtInscripcionesActivas.Text = summary.InscripcionesActivas.ToString("N0");
        TxtEstudiantesInscritos.Text = summary.EstudiantesInscritos.ToString("N0");
        TxtCreditosInscritos.Text = summary.CreditosInscritos.ToString("N0");
        TxtTotalFacturado.Text = summary.TotalFacturado.ToString("C2");
    }

    private async Task LoadStudentsAsync()
    {
        var students = await _service.BuscarEstudiantesAsync(
            TxtBuscarEstudiante.Text);

        GridEstudiantes.ItemsSource = students;
        // Singular only for exactly one result; zero and larger counts use the plural, e.g. "0
        // estudiantes" or "1,250 estudiantes".
        TxtResultadosEstudiantes.Text = students.Count == 1
            ? "1 estudiante"
            : $"{students.Count:N0} estudiantes";
    }

    /// <summary>
    /// Rebinds the history grid from the search text and state filter, and optionally reselects the
    /// row that was selected before by matching its InscripcionId in the new list.
    /// </summary>
    private async Task LoadHistoryAsync(bool preserveSelection = true)
    {
        // Zero means "nothing to restore", both when preservation is off and when no row was
        // selected.
        var previousId = preserveSelection
            ? (GridHistorial.SelectedItem as InscripcionListaDto)?.InscripcionId ?? 0
            : 0;

        var state = (CmbEstadoHistorial.SelectedItem as ComboBoxItem)?.Content?.ToString()
                    ?? "Todos";

        var history = await _service.ObtenerInscripcionesAsync(
            TxtBuscarHistorial.Text,
            state,
            null);

        GridHistorial.ItemsSource = history;
        TxtResultadosHistorial.Text = history.Count == 1
            ? "1 inscripción"
            : $"{history.Count:N0} inscripciones";

        // Without a previous id, the new list is left with whatever selection the grid gives it.
        if (previousId <= 0)
            return;

        // If the previous enrollment no longer matches the filters, no row is reselected.
        var selected = history.FirstOrDefault(x => x.InscripcionId == previousId);
        if (selected is not null)
        {
            GridHistorial.SelectedItem = selected;
            GridHistorial.ScrollIntoView(selected);
        }
    }

    #endregion

    #region Student and subject filters

    /// <summary>
    /// Restarting the timer on every change debounces the search; the query runs only from
    /// StudentSearchTimer_Tick.
    /// </summary>
    private void BuscarEstudiante_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded)
            return;

        _studentSearchTimer.Stop();
        _studentSearchTimer.Start();
    }

    private async void StudentSearchTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped first, so the timer fires once per burst of typing instead of repeating every
        // 300 ms.
        _studentSearchTimer.Stop();

        await ExecuteSafeAsync(
            LoadStudentsAsync,
            "No se pudo completar la búsqueda de estudiantes.");
    }

    /// <summary>
    /// Loads the preparation for the newly selected student and resets the builder with that
    /// student's subjects; a cleared selection, such as the one ResetBuilder makes, returns early.
    /// </summary>
    private async void GridEstudiantes_SelectionChanged(
    object sender,
    SelectionChangedEventArgs e)
    {
        if (GridEstudiantes.SelectedItem is not InscripcionEstudianteDto student)
            return;

        await ExecuteSafeAsync(
            async () =>
            {
                var preparation = await _service.PrepararAsync(student.EstudianteId);
                // A reply for a student that is no longer selected is discarded.
                if (!ReferenceEquals(GridEstudiantes.SelectedItem, student)) return;
                _preparation = preparation;
                _allSubjects = _preparation.Materias.ToList();
                // Subjects chosen for the previous student are dropped, so they cannot be
                // submitted for the new one.
                _selectedSubjects.Clear();

                TxtCarreraSeleccionada.Text =
                    _preparation.Carrera + " · Período " + _preparation.Periodo;

                TxtEstudianteSeleccionado.Text =
                    $"{_preparation.Matricula} · {_preparation.Estudiante}\n" +
                    $"Índice: {_preparation.IndiceAcademico:N2} · Costo por crédito: {_preparation.CostoPorCredito:C2}";

                TxtBloqueo.Text = _preparation.MensajeBloqueo;
                // Both buttons follow the service's permission flag; UpdateSelectionTotals later
                // narrows Confirmar further to require at least one chosen subject.
                BtnConfirmar.IsEnabled = _preparation.PuedeCrear;
                BtnAgregarMateria.IsEnabled = _preparation.PuedeCrear;

                FilterSubjects();
                UpdateSelectionTotals();
            },
            "No se pudo preparar la inscripción del estudiante.");
    }

    private void BuscarMateria_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded)
            return;

        FilterSubjects();
    }

    private void FiltroMaterias_Changed(object sender, RoutedEventArgs e)
    {
        if (!_loaded)
            return;

        FilterSubjects();
    }

    /// <summary>
    /// Rebuilds the subject grid from _allSubjects using the trimmed search text and the
    /// availability checkbox.
    /// </summary>
    private void FilterSubjects()
    {
        var search = TxtBuscarMateria.Text.Trim();
        IEnumerable<InscripcionMateriaDisponibleDto> query = _allSubjects;

        // A search that is empty or only spaces applies no text filter; otherwise code or name
        // must contain it, ignoring case.
        if (!string.IsNullOrWhiteSpace(search))
        {
            query = query.Where(x =>
                x.Codigo.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Nombre.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // IsChecked is a nullable bool, so an indeterminate checkbox counts as unchecked.
        if (ChkSoloDisponibles.IsChecked == true)
            query = query.Where(x => x.PuedeInscribir);

        // Sorted by semester and then code; ToList materializes the result so the count and the
        // grid use the same list.
        var subjects = query
            .OrderBy(x => x.Semestre)
            .ThenBy(x => x.Codigo)
            .ToList();

        GridMaterias.ItemsSource = subjects;
        TxtResultadosMaterias.Text = subjects.Count == 1
            ? "1 materia"
            : $"{subjects.Count:N0} materias";
    }

    private void GridMaterias_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        AddSelectedSubject();
    }

    private void AgregarMateria_Click(object sender, RoutedEventArgs e)
    {
        AddSelectedSubject();
    }

    /// <summary>
    /// Adds the highlighted subject after these checks, in order: a student is loaded, a row is
    /// selected, the subject is available, it is not already chosen, and the credit ceiling is
    /// respected.
    /// </summary>
    private void AddSelectedSubject()
    {
        if (_preparation is null)
            return;

        if (GridMaterias.SelectedItem is not InscripcionMateriaDisponibleDto subject)
        {
            ModernMessageBox.Show(
                "Seleccione una materia para agregar.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        if (!subject.PuedeInscribir)
        {
            // The subject's own availability text explains why it cannot be added.
            ModernMessageBox.Show(
                subject.EstadoDisponibilidad,
                "Materia no disponible",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Duplicates are detected by MateriaId and ignored without a message.
        if (_selectedSubjects.Any(x => x.MateriaId == subject.MateriaId))
            return;

        var currentCredits = _selectedSubjects.Sum(x => x.Creditos);
        var nextCredits = currentCredits + subject.Creditos;

        // The ceiling is inclusive: with a maximum of 20 and 18 credits chosen, a 2-credit subject
        // reaches exactly 20 and is added, while a 3-credit one makes 21 and is rejected.
        if (nextCredits > _preparation.CreditosMaximos)
        {
            ModernMessageBox.Show(
                $"Esta materia supera el máximo de {_preparation.CreditosMaximos} créditos permitido para el período.",
                "Límite de créditos",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        _selectedSubjects.Add(subject);
        UpdateSelectionTotals();
    }

    private void QuitarMateria_Click(object sender, RoutedEventArgs e)
    {
        // Removal is by the selected object; nothing happens if no row in GridSeleccion is
        // selected.
        if (GridSeleccion.SelectedItem is InscripcionMateriaDisponibleDto subject)
        {
            _selectedSubjects.Remove(subject);
            UpdateSelectionTotals();
        }
    }

    /// <summary>
    /// Recomputes the credit counter, the estimated amount and the Confirmar state from the chosen
    /// subjects; it is called after every change to the selection or preparation.
    /// </summary>
    private void UpdateSelectionTotals()
    {
        var credits = _selectedSubjects.Sum(x => x.Creditos);
        // With no preparation, the maximum and the cost both fall back to zero, so the display
        // reads "0 / 0" and zero currency.
        var maximum = _preparation?.CreditosMaximos ?? 0;
        // Example: chosen subjects of 4, 3 and 3 credits give 10 credits; at a cost of 1,500 per
        // credit the estimate is 15,000.
        var estimatedAmount = credits * (_preparation?.CostoPorCredito ?? 0);

        TxtCreditosSeleccionados.Text = $"{credits:N0} / {maximum:N0}";
        TxtMontoEstimado.Text = estimatedAmount.ToString("C2");
        // Confirmar is enabled only when the service allows creation and at least one subject is
        // chosen.
        BtnConfirmar.IsEnabled = _preparation?.PuedeCrear == true && _selectedSubjects.Count > 0;
    }

    #endregion

    #region Confirmation

    /// <summary>
    /// Asks for confirmation with a locally computed estimate, then creates the enrollment, shows
    /// the values returned by the service, refreshes the page and selects the new history row.
    /// </summary>
    private async void Confirmar_Click(object sender, RoutedEventArgs e)
    {
        if (_preparation is null || _selectedSubjects.Count == 0)
            return;

        var credits = _selectedSubjects.Sum(x => x.Creditos);
        // This is only the estimate shown in the prompt; the success dialog shows the credits and
        // total returned by the service.
        var total = credits * _preparation.CostoPorCredito;

        var result = ModernMessageBox.Show(
            $"Estudiante: {_preparation.Matricula} · {_preparation.Estudiante}\n" +
            $"Período: {_preparation.Periodo}\n" +
            $"Materias: {_selectedSubjects.Count:N0}\n" +
            $"Créditos: {credits:N0}\n" +
            $"Total estimado: {total:C2}\n\n" +
            "¿Desea confirmar la inscripción y generar la factura?",
            "Confirmar inscripción",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
            return;

        await ExecuteSafeAsync(
            async () =>
            {
                var created = await _service.CrearAsync(
                    new InscripcionCrearDto
                    {
                        EstudianteId = _preparation.EstudianteId,
                        PeriodoAcademicoId = _preparation.PeriodoAcademicoId,
                        MateriaIds = _selectedSubjects
                            .Select(x => x.MateriaId)
                            .ToArray()
                    });

                ModernMessageBox.Show(
                    $"Inscripción #{created.InscripcionId} registrada correctamente.\n\n" +
                    $"Factura: {created.NumeroFactura}\n" +
                    $"Créditos: {created.TotalCreditos:N0}\n" +
                    $"Total: {created.Total:C2}",
                    "GARVERIA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // The builder is cleared before reloading, so the submitted subjects cannot be
                // confirmed a second time.
                ResetBuilder();
                await LoadSummaryAsync();
                await LoadStudentsAsync();
                // Selection is not preserved because the new enrollment is selected explicitly
                // below; selecting it also raises GridHistorial_SelectionChanged, which loads its
                // detail.
                await LoadHistoryAsync(false);

                var createdHistoryItem = GridHistorial.Items
                    .OfType<InscripcionListaDto>()
                    .FirstOrDefault(x => x.InscripcionId == created.InscripcionId);

                // The new enrollment may not appear if the current history filters exclude it; in
                // that case nothing is selected.
                if (createdHistoryItem is not null)
                {
                    GridHistorial.SelectedItem = createdHistoryItem;
                    GridHistorial.ScrollIntoView(createdHistoryItem);
                }
            },
            "No se pudo completar la inscripción.");
    }

    #endregion

    #region History

    /// <summary>
    /// Debounced the same way as the student search, using its own timer.
    /// </summary>
    private void BuscarHistorial_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded)
            return;

        _historySearchTimer.Stop();
        _historySearchTimer.Start();
    }

    private async void HistorySearchTimer_Tick(object? sender, EventArgs e)
    {
        _historySearchTimer.Stop();

        // Filter results start with no selection, since the old row may no longer be listed.
        await ExecuteSafeAsync(
            () => LoadHistoryAsync(false),
            "No se pudo completar la búsqueda de inscripciones.");
    }

    private async void EstadoHistorial_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (!_loaded)
            return;

        await ExecuteSafeAsync(
            () => LoadHistoryAsync(false),
            "No se pudo aplicar el filtro de estado.");
    }

    /// <summary>
    /// A row selection loads its full detail; losing the selection clears the detail and disables
    /// the actions immediately.
    /// </summary>
    private async void GridHistorial_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        if (GridHistorial.SelectedItem is not InscripcionListaDto selected)
        {
            _selectedEnrollmentDetail = null;
            UpdateHistoryActions();
            return;
        }

        await ExecuteSafeAsync(
            async () =>
            {
                var detail = await _service.ObtenerDetalleAsync(selected.InscripcionId);
                // A reply for an enrolment that is no longer selected is discarded.
                if (!ReferenceEquals(GridHistorial.SelectedItem, selected)) return;
                _selectedEnrollmentDetail = detail;
                UpdateHistoryActions();
            },
            "No se pudo cargar el detalle de la inscripción.");
    }

    /// <summary>
    /// Drives the detail line and the two action buttons from _selectedEnrollmentDetail; the
    /// receipt is enabled for any loaded detail, but voiding follows PuedeAnular.
    /// </summary>
    private void UpdateHistoryActions()
    {
        if (_selectedEnrollmentDetail is null)
        {
            TxtDetalleHistorial.Text = "Seleccione una inscripción para ver sus acciones";
            BtnComprobante.IsEnabled = false;
            BtnAnular.IsEnabled = false;
            return;
        }

        TxtDetalleHistorial.Text =
            $"#{_selectedEnrollmentDetail.InscripcionId} · {_selectedEnrollmentDetail.TotalCreditos:N0} créditos · " +
            $"{_selectedEnrollmentDetail.Materias.Count:N0} materias · {_selectedEnrollmentDetail.NumeroFactura} · " +
            $"Balance {_selectedEnrollmentDetail.BalancePendiente:C2}";

        BtnComprobante.IsEnabled = true;
        BtnAnular.IsEnabled = _selectedEnrollmentDetail.PuedeAnular;
    }

    private async void Anular_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedEnrollmentDetail is null)
            return;

        // Checked again here even though the button follows the flag, so the reason is explained
        // if the handler runs anyway.
        if (!_selectedEnrollmentDetail.PuedeAnular)
        {
            ModernMessageBox.Show(
                "Esta inscripción no puede anularse porque ya está anulada o tiene pagos aplicados.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        var result = ModernMessageBox.Show(
            $"¿Desea anular la inscripción #{_selectedEnrollmentDetail.InscripcionId}?\n\n" +
            "La factura quedará anulada, el balance se liberará y los cupos volverán a estar disponibles.",
            "Anular inscripción",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
            return;

        // The id is captured before the await because the detail field is cleared inside the
        // action.
        var enrollmentId = _selectedEnrollmentDetail.InscripcionId;

        await ExecuteSafeAsync(
            async () =>
            {
                await _service.AnularInscripcionAsync(enrollmentId, null);
                // Clearing the detail first disables the buttons while the lists reload.
                _selectedEnrollmentDetail = null;
                UpdateHistoryActions();
                await LoadSummaryAsync();
                await LoadStudentsAsync();
                await LoadHistoryAsync(false);
            },
            "No se pudo anular la inscripción.");
    }

    /// <summary>
    /// Asks for a target path and writes the PDF receipt for the selected detail synchronously;
    /// failures are caught here, since this handler does not use ExecuteSafeAsync.
    /// </summary>
    private void Comprobante_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedEnrollmentDetail is null)
            return;

        var dialog = new SaveFileDialog
        {
            Title = "Guardar comprobante de inscripción",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName =
                $"Inscripcion-{_selectedEnrollmentDetail.InscripcionId}-" +
                $"{_selectedEnrollmentDetail.Matricula}.pdf",
            AddExtension = true,
            DefaultExt = ".pdf"
        };

        // ShowDialog returns a nullable bool; both cancel and null skip generation.
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            _comprobanteService.GenerarPdf(_selectedEnrollmentDetail, dialog.FileName);

            ModernMessageBox.Show(
                "Comprobante generado correctamente.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show(
                "No se pudo generar el comprobante.\n\n" + ex.Message,
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    #endregion
    
    #region Actions

    private void Nueva_Click(object sender, RoutedEventArgs e)
    {
        ResetBuilder();
        TxtBuscarEstudiante.Focus();
    }

    /// <summary>
    /// Reloads summary, students and history, keeping the history selection, then re-fetches the
    /// preparation of the student being built so subject availability is current; the chosen
    /// subjects are left in place.
    /// </summary>
    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteSafeAsync(
            async () =>
            {
                await LoadSummaryAsync();
                await LoadStudentsAsync();
                await LoadHistoryAsync();

                if (_preparation is not null)
                {
                    var selectedStudentId = _preparation.EstudianteId;
                    _preparation = await _service.PrepararAsync(selectedStudentId);
                    _allSubjects = _preparation.Materias.ToList();
                    FilterSubjects();
                    UpdateSelectionTotals();
                }
            },
            "No se pudo actualizar el módulo de inscripciones.");
    }

    /// <summary>
    /// Returns the builder to its empty state: no preparation, no subjects, empty search, prompt
    /// texts and disabled buttons. Clearing the student selection raises
    /// GridEstudiantes_SelectionChanged, which returns early.
    /// </summary>
    private void ResetBuilder()
    {
        _preparation = null;
        _allSubjects.Clear();
        _selectedSubjects.Clear();

        GridEstudiantes.SelectedItem = null;
        GridMaterias.ItemsSource = null;
        TxtBuscarMateria.Clear();

        TxtCarreraSeleccionada.Text = "Seleccione un estudiante para cargar su pensum";
        TxtEstudianteSeleccionado.Text = "Ningún estudiante seleccionado";
        TxtBloqueo.Text = string.Empty;
        TxtResultadosMaterias.Text = "0 materias";
        BtnAgregarMateria.IsEnabled = false;
        BtnConfirmar.IsEnabled = false;
        // Recomputed last, once _preparation is null, so the counter reads "0 / 0" and Confirmar
        // stays disabled.
        UpdateSelectionTotals();
    }

    #endregion

    #region Safety

    /// <summary>
    /// Wraps the async work of the async void handlers: any exception is shown as a warning dialog
    /// with the given title and the exception message, instead of escaping the handler.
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
                title + "\n\n" + ex.Message,
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    #endregion
}
