/*
 * Shows a career's academic curriculum, filtered by semester, along with summary totals, and lets
 * the user edit the prerequisites of the selected subject. It can also import a curriculum file as
 * a preview and save it. On load, the page fills the semester and career filters and then calls
 * LoadPageAsync, which exits preview mode and reloads the summary and grid. Importing a file
 * switches the page into preview mode: the filters are locked and grid selection is ignored until
 * a reload clears that state. Every asynchronous handler runs its work through ExecuteSafeAsync,
 * which turns any exception into a warning box.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class PensumPage : Page
{
    private readonly IAcademicoService                              _service;
    private readonly IPensumImportService                           _pensumImportService;
    private readonly IPersonalWorkspaceService                      _personalWorkspace;
    /// <summary>
    /// Id of the subject shown in the prerequisite panel, or 0 when none is shown. It also lets an
    /// in-flight prerequisite load detect that the selection changed while it was waiting.
    /// </summary>
    private          int                                            _selectedSubjectId;
    /// <summary>
    /// Keeps Filtro_SelectionChanged from reloading while the combo boxes are being filled or
    /// re-selected in code.
    /// </summary>
    private          bool                                           _loaded;
    /// <summary>
    /// True while the grid shows imported rows that have not been saved yet. Filter changes, grid
    /// selection and the full-view button are all ignored or refused while it is set.
    /// </summary>
    private          bool                                           _previewMode;
    /// <summary>
    /// Career chosen when the file was imported; it is captured then so the later save targets that
    /// same career.
    /// </summary>
    private          int                                            _importCareerId;
    private          IReadOnlyList<PensumImportItemDto>             _ultimoPensumImportado = Array.Empty<PensumImportItemDto>();

    public PensumPage(
        IAcademicoService        service,
        IPensumImportService     pensumImportService,
        IPersonalWorkspaceService personalWorkspace)
    {
        InitializeComponent();
        _service            = service;
        _pensumImportService = pensumImportService;
        _personalWorkspace   = personalWorkspace;
        Loaded += PensumPage_Loaded;
    }

    private async void PensumPage_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can be raised again when the page is shown again. The flag is set only after the
        // careers load succeeds, so a failed first load is retried on the next Loaded.
        if (_loaded) return;
        // Setting the semester selection here raises Filtro_SelectionChanged, but that handler
        // returns early because _loaded is still false.
        LoadSemesters();
        await ExecuteSafeAsync(async () =>
        {
            await LoadCareersAsync();
            _loaded = true;
            await LoadPageAsync();
        }, "No se pudo cargar el pensum académico.");
    }

    /// <summary>
    /// Value 0 means no semester filter, and the remaining entries cover semesters 1 through 20.
    /// </summary>
    private void LoadSemesters()
    {
        var items = new List<SemesterItem>
        {
            new() { Valor = 0, Nombre = "Todos los semestres" },
        };
        items.AddRange(Enumerable.Range(1, 20).Select(x => new SemesterItem
        {
            Valor = x,
            Nombre = $"Semestre {x}"
        }));
        CmbSemestreFiltro.ItemsSource = items;
        CmbSemestreFiltro.SelectedValue = 0;
    }

    /// <summary>
    /// Careers are sorted by name after an "all careers" entry with id 0. The profile's career is
    /// preselected only if it appears in the list; otherwise the selection falls back to 0. For
    /// example, a profile career of 7 that is absent from the list selects "all".
    /// </summary>
    private async Task LoadCareersAsync()
    {
        var careers = await _service.ObtenerCarrerasAsync();
        var items = new List<CareerItem>
        {
            new() { CarreraId = 0, Nombre = "Todas las carreras" },
        };
        items.AddRange(careers.OrderBy(x => x.Nombre).Select(x => new CareerItem
        {
            CarreraId = x.CarreraId,
            Nombre = x.Nombre
        }));
        CmbCarreraFiltro.ItemsSource = items;
        var profile = await _personalWorkspace.ObtenerPerfilAsync();
        if (profile.CarreraId is int personalCareerId && items.Any(x => x.CarreraId == personalCareerId))
            CmbCarreraFiltro.SelectedValue = personalCareerId;
        else
            CmbCarreraFiltro.SelectedValue = 0;
    }

    private async Task LoadPageAsync()
    {
        // Clearing the preview state first means any reload also leaves preview mode and drops the
        // imported rows.
        _previewMode               = false;
        _importCareerId            = 0;
        _ultimoPensumImportado     = Array.Empty<PensumImportItemDto>();
        BtnGuardarImportacion.IsEnabled = false;
        CmbCarreraFiltro.IsEnabled      = true;
        CmbSemestreFiltro.IsEnabled     = true;
        TxtModoVista.Text               = "Vista del pensum vigente";

        var careerId = SelectedCareerId();
        // A selection of 0, or no integer at all, becomes null, which means every semester.
        int? semester = CmbSemestreFiltro.SelectedValue is int value && value > 0 ? value : null;
        // The summary is requested by career only. For semester 3, showing 8 subjects out of a
        // career total of 50 produces "Mostrando 8 de 50 materias".
        var summary = await _service.ObtenerResumenPensumAsync(careerId);
        TxtTotal.Text = summary.Materias.ToString("N0");
        TxtCreditos.Text = summary.Creditos.ToString("N0");
        TxtSemestres.Text = summary.Semestres.ToString("N0");
        TxtConPrerrequisitos.Text = summary.MateriasConPrerrequisitos.ToString("N0");

        var pensum = await _service.ObtenerPensumProfesionalAsync(careerId, semester);
        GridData.ItemsSource = pensum;
        TxtModoVista.Text = semester.HasValue
            ? $"Semestre {semester.Value} · vista filtrada"
            : "Pensum completo · todas las materias guardadas";
        TxtResultado.Text = semester.HasValue
            ? $"Mostrando {pensum.Count:N0} de {summary.Materias:N0} materias"
            : pensum.Count == 1
            ? "Pensum completo · 1 materia"
            : $"Pensum completo · {pensum.Count:N0} materias";
        // The grid's items were just replaced, so any previously selected subject no longer
        // applies.
        ResetPrerequisitePanel();
    }

    /// <summary>
    /// The "all careers" entry (0) maps to null.
    /// </summary>
    private int? SelectedCareerId()
        => CmbCarreraFiltro.SelectedValue is int value && value > 0 ? value : null;

    private async void Filtro_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Filters are disabled in preview mode anyway; this also ignores the selection changes
        // that code makes while saving an import.
        if (!_loaded || _previewMode) return;
        await ExecuteSafeAsync(LoadPageAsync, "No se pudo aplicar el filtro seleccionado.");
    }

    private async void GridData_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Preview rows are built without a subject id, so they cannot be edited.
        if (_previewMode)
            return;

        if (GridData.SelectedItem is not PensumMateriaDto selected)
        {
            ResetPrerequisitePanel();
            return;
        }

        await ExecuteSafeAsync(async () =>
        {
            _selectedSubjectId                = selected.MateriaId;
            // The save button stays disabled until both the candidate list and the current
            // prerequisites have loaded.
            BtnGuardarPrerrequisitos.IsEnabled = false;
            TxtMateriaSeleccionada.Text       = selected.Materia;
            TxtMateriaDetalle.Text            = $"{selected.Codigo} · Semestre {selected.Semestre} · {selected.Creditos} créditos";
            var candidates =
                await _service.BuscarMateriasAsync(null, selected.CarreraId, null, true);
            // If another subject was selected, or the panel was reset during the await, this
            // outdated result is abandoned.
            if (_selectedSubjectId != selected.MateriaId) return;
            // Candidates must come from an earlier recommended semester and cannot be the subject
            // itself. For a semester-4 subject, only subjects from semesters 1–3 qualify.
            candidates = candidates
                .Where(x => x.MateriaId != selected.MateriaId && x.SemestreRecomendado < selected.Semestre)
                .OrderBy(x => x.SemestreRecomendado)
                .ThenBy(x => x.Codigo)
                .ToList();
            LstPrerrequisitos.ItemsSource = candidates;
            var selectedIds = await _service.ObtenerPrerrequisitosMateriaAsync(selected.MateriaId);
            if (_selectedSubjectId != selected.MateriaId) return;
            LstPrerrequisitos.SelectedItems.Clear();
            // Only stored prerequisite ids that are also among the candidates get marked as
            // selected.
            foreach (var item in candidates.Where(x => selectedIds.Contains(x.MateriaId)))
                LstPrerrequisitos.SelectedItems.Add(item);
            BtnGuardarPrerrequisitos.IsEnabled = true;
        }, "No se pudieron cargar los prerrequisitos de la materia.");
    }

    private async void GuardarPrerrequisitos_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless a subject is currently loaded in the panel.
        if (_selectedSubjectId <= 0) return;
        await ExecuteSafeAsync(async () =>
        {
            var ids = LstPrerrequisitos.SelectedItems.OfType<MateriaListaDto>().Select(x => x.MateriaId).ToList();
            await _service.GuardarPrerrequisitosMateriaAsync(_selectedSubjectId, ids);
            // The reload also resets the prerequisite panel, so the confirmation appears after the
            // refreshed grid.
            await LoadPageAsync();
            ModernMessageBox.Show("Prerrequisitos guardados correctamente.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }, "No se pudieron guardar los prerrequisitos.");
    }

    private async void BtnPlantilla_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Guardar plantilla de pensum",
            FileName = "Plantilla-Pensum-GARVERIA.xlsx",
            DefaultExt = ".xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx"
        };
        // Cancelling the dialog creates nothing.
        if (dialog.ShowDialog() != true) return;
        await ExecuteSafeAsync(async () =>
        {
            await _pensumImportService.CrearPlantillaExcelAsync(dialog.FileName);
            ModernMessageBox.Show("Plantilla creada correctamente.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }, "No se pudo crear la plantilla de pensum.");
    }

    private async void BtnImportarArchivo_Click(object sender, RoutedEventArgs e)
    {
        // An import is always tied to one specific career, so "all careers" is rejected here.
        if (!SelectedCareerId().HasValue)
        {
            ModernMessageBox.Show("Seleccione una carrera específica antes de importar su pensum.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Seleccionar pensum académico",
            Filter = "Pensum compatible (*.xlsx;*.xlsm;*.csv;*.pdf)|*.xlsx;*.xlsm;*.csv;*.pdf|Excel (*.xlsx;*.xlsm)|*.xlsx;*.xlsm|CSV (*.csv)|*.csv|PDF (*.pdf)|*.pdf",
            Multiselect = false
        };
        if (dialog.ShowDialog() != true) return;

        await ExecuteSafeAsync(async () =>
        {
            var items = await _pensumImportService.LeerYValidarAsync(dialog.FileName);
            // Throwing here routes the problem to ExecuteSafeAsync, which leaves the page out of
            // preview mode and keeps the previous grid.
            if (items.Count == 0)
                throw new InvalidOperationException("No se detectaron materias. El archivo debe incluir Semestre, Código, Materia, Créditos y, opcionalmente, Prerrequisitos.");

            _ultimoPensumImportado = items;
            _importCareerId = SelectedCareerId()!.Value;
            var careerName = (CmbCarreraFiltro.SelectedItem as CareerItem)?.Nombre ?? "Carrera seleccionada";
            _previewMode = true;
            CmbCarreraFiltro.IsEnabled = false;
            CmbSemestreFiltro.IsEnabled = false;
            // Imported rows are mapped onto the grid's row type. Activa displays each row's
            // validity, and a blank prerequisite shows as "Sin prerrequisitos".
            GridData.ItemsSource = items.Select(x => new PensumMateriaDto
            {
                Codigo = x.Codigo,
                Materia = x.Materia,
                Creditos = x.Creditos,
                CarreraId = _importCareerId,
                Carrera = careerName,
                Semestre = x.Semestre,
                Prerrequisitos = string.IsNullOrWhiteSpace(x.Prerrequisito) ? "Sin prerrequisitos" : x.Prerrequisito,
                Activa = x.EsValido,
                Observacion = x.Observacion
            }).ToList();
            var invalidos = items.Count(x => !x.EsValido);
            TxtResultado.Text = items.Count == 1 ? "1 registro importado" : $"{items.Count:N0} registros importados";
            TxtModoVista.Text = invalidos == 0
                ? "Vista previa de importación · lista para guardar"
                : $"Vista previa · {invalidos:N0} fila(s) requieren corrección";
            // Saving is allowed only when every row is valid.
            BtnGuardarImportacion.IsEnabled = invalidos == 0;
            ResetPrerequisitePanel();
        }, "No se pudo leer el pensum desde el archivo seleccionado.");
    }

    private async void BtnGuardarImportacion_Click(object sender, RoutedEventArgs e)
    {
        if (_ultimoPensumImportado.Count == 0 || _importCareerId <= 0) return;

        // Repeats the validity check because this handler can be reached while the button state is
        // not what was expected.
        var invalidos = _ultimoPensumImportado.Count(x => !x.EsValido);
        if (invalidos > 0)
        {
            ModernMessageBox.Show($"La importación contiene {invalidos:N0} fila(s) para revisar. Corrige el archivo y vuelve a importarlo para evitar un pensum incompleto.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        await ExecuteSafeAsync(async () =>
        {
            var careerId = _importCareerId;
            // Codes are trimmed and upper-cased into a case-insensitive set, so "mat101 " and
            // "MAT101" count as one expected subject.
            var expectedCodes = _ultimoPensumImportado
                .Select(x => x.Codigo.Trim().ToUpperInvariant())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var saved = await _service.ImportarPensumAsync(_ultimoPensumImportado, careerId);
            // These changes raise Filtro_SelectionChanged, but the handler returns early because
            // preview mode is still on.
            CmbCarreraFiltro.SelectedValue = careerId;
            CmbSemestreFiltro.SelectedValue = 0;
            var completePensum = await _service.ObtenerPensumProfesionalAsync(careerId, null);
            var visibleCodes = completePensum
                .Select(x => x.Codigo.Trim().ToUpperInvariant())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Every code from the file must appear in the saved curriculum. Any missing codes are
            // listed in sorted order, and the page stays in preview.
            var missing = expectedCodes.Where(x => !visibleCodes.Contains(x)).OrderBy(x => x).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException("No se muestran todas las materias importadas: " + string.Join(", ", missing));

            // Runs only after the check passes, which is what leaves preview mode.
            await LoadPageAsync();
            ModernMessageBox.Show(
                $"Pensum guardado y verificado correctamente.\n\nMaterias del archivo: {expectedCodes.Count:N0}\nMaterias procesadas: {saved:N0}\nMaterias visibles en el pensum: {completePensum.Count:N0}",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }, "No se pudo guardar la importación completa del pensum.");
    }

    private async void VerPensumCompleto_Click(object sender, RoutedEventArgs e)
    {
        if (_previewMode)
        {
            ModernMessageBox.Show("Guarda o cancela la vista previa antes de cambiar la vista.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Resetting to semester 0 before reloading shows every subject of the selected career.
        CmbSemestreFiltro.SelectedValue = 0;
        await ExecuteSafeAsync(LoadPageAsync, "No se pudo mostrar el pensum completo.");
    }

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteSafeAsync(async () =>
        {
            // The current career is remembered (0 for all), because LoadCareersAsync may select
            // the profile's career instead.
            var selected = SelectedCareerId() ?? 0;
            // Prevents the list rebuild and the restored selection from triggering filter reloads.
            _loaded = false;
            await LoadCareersAsync();
            CmbCarreraFiltro.SelectedValue = selected;
            _loaded = true;
            // Also exits preview mode and discards any unsaved imported rows.
            await LoadPageAsync();
        }, "No se pudo actualizar el pensum.");
    }

    private void ResetPrerequisitePanel()
    {
        // Setting 0 marks the panel as empty and also invalidates any prerequisite load still
        // waiting.
        _selectedSubjectId               = 0;
        TxtMateriaSeleccionada.Text      = "Seleccione una materia";
        TxtMateriaDetalle.Text           = "Configure sus prerrequisitos académicos";
        LstPrerrequisitos.ItemsSource    = null;
        BtnGuardarPrerrequisitos.IsEnabled = false;
    }

    /// <summary>
    /// These handlers are async void, so an exception escaping them would reach the dispatcher.
    /// Here it is caught and shown as the title plus the exception message. Any state changed
    /// before the throw is left as it was.
    /// </summary>
    private static async Task ExecuteSafeAsync(Func<Task> action, string title)
    {
        try { await action(); }
        catch (Exception ex)
        {
            ModernMessageBox.Show(title + "\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// An entry in the career filter; id 0 stands for all careers.
    /// </summary>
    private sealed class CareerItem
    {
        public int    CarreraId { get; init; }
        public string Nombre    { get; init; } = string.Empty;
    }

    /// <summary>
    /// An entry in the semester filter; Valor 0 stands for all semesters.
    /// </summary>
    private sealed class SemesterItem
    {
        public int    Valor  { get; init; }
        public string Nombre { get; init; } = string.Empty;
    }
}
