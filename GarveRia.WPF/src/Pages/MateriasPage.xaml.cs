/*
 * Code-behind for a WPF page that lists subjects from IAcademicoService, filters them and edits
 * one subject in a side form. On the first Loaded event it fills the semester combos, loads
 * careers, resets the form, sets _loaded, then loads the summary counters and the grid. Filter
 * changes reload the grid at once, while search text reloads it after a 300 ms debounce. Selecting
 * a row copies it into the form and records _selectedSubjectId, which saving and status changes
 * use to choose the subject. Every service call runs inside ExecuteSafeAsync, which reports
 * failures in a message box instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class MateriasPage : Page
{
    private readonly IAcademicoService _service;
    private readonly DispatcherTimer _searchTimer;

    /// <summary>
    /// Id of the subject shown in the form; 0 means the form describes a new, unsaved subject. It
    /// is set from a selected row, from a save result, or reset by PrepareNewSubject.
    /// </summary>
    private int _selectedSubjectId;
    /// <summary>
    /// Blocks filter and search handlers while combos are being populated, because setting
    /// ItemsSource or SelectedValue raises SelectionChanged. It also keeps the initial load from
    /// repeating when Loaded fires again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Re-entrancy guard so the grid handler ignores selection events raised while it is filling
    /// the form.
    /// </summary>
    private bool _loadingSelection;

    public MateriasPage(IAcademicoService service)
    {
        InitializeComponent();

        _service = service;
        _searchTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };

        _searchTimer.Tick += SearchTimer_Tick;
        Loaded += MateriasPage_Loaded;
        // Stops a pending debounce so no search runs after the page leaves the visual tree.
        Unloaded += (_, _) => _searchTimer.Stop();
    }

    private async void MateriasPage_Loaded(object sender, RoutedEventArgs e)
    {
        // _loaded is set only after the initial load succeeds, so a failed load is retried on the
        // next Loaded event.
        if (_loaded)
        {
            return;
        }

        LoadSemesterLists();

        await ExecuteSafeAsync(async () =>
        {
            // Careers load first so PrepareNewSubject can select the first career, and _loaded is
            // set only afterwards so selection events from these steps do not trigger reloads.
            await LoadCareersAsync();
            PrepareNewSubject();
            _loaded = true;
            await LoadPageAsync(preserveSelection: false);
        }, "No se pudo cargar el catálogo de materias.");
    }

    private void LoadSemesterLists()
    {
        // Valor 0 is the "no filter" entry; LoadSubjectsAsync turns 0 into a null semester.
        var allSemesters = new List<SemesterItem>
        {
            new SemesterItem { Valor = 0, Nombre = "Todos los semestres" }
        };

        allSemesters.AddRange(Enumerable
            .Range(1, 20)
            .Select(x => new SemesterItem
            {
                Valor = x,
                Nombre = $"Semestre {x}"
            }));

        CmbSemestreFiltro.ItemsSource = allSemesters;
        CmbSemestreFiltro.SelectedValue = 0;

        // The edit combo drops the 0 entry, so a subject always gets a semester from 1 to 20.
        CmbSemestre.ItemsSource = allSemesters
            .Where(x => x.Valor > 0)
            .ToList();

        CmbSemestre.SelectedValue = 1;
    }

    private async Task LoadCareersAsync()
    {
        var careers = await _service.ObtenerCarrerasAsync();

        // Active careers are listed first (true sorts before false when descending), then
        // alphabetically.
        CmbCarrera.ItemsSource = careers
            .OrderByDescending(x => x.Activa)
            .ThenBy(x => x.Nombre)
            .ToList();

        // The filter list is sorted by name only and keeps inactive careers, headed by the id 0
        // "all" entry.
        var filterItems = new List<CareerItem>
        {
            new CareerItem { CarreraId = 0, Nombre = "Todas las carreras" }
        };

        filterItems.AddRange(careers
            .OrderBy(x => x.Nombre)
            .Select(x => new CareerItem
            {
                CarreraId = x.CarreraId,
                Nombre = x.Nombre
            }));

        CmbCarreraFiltro.ItemsSource = filterItems;
        CmbCarreraFiltro.SelectedValue = 0;

        if (CmbCarrera.Items.Count > 0 && CmbCarrera.SelectedIndex < 0)
        {
            CmbCarrera.SelectedIndex = 0;
        }
    }

    private async Task LoadPageAsync(bool preserveSelection = true)
    {
        // With preserveSelection false, previousId is 0 and the reselection step below is skipped.
        var previousId = preserveSelection
            ? _selectedSubjectId
            : 0;

        var summary = await _service.ObtenerResumenMateriasAsync();

        TxtTotal.Text = summary.Total.ToString("N0");
        TxtActivas.Text = summary.Activas.ToString("N0");
        TxtInactivas.Text = summary.Inactivas.ToString("N0");
        TxtCreditos.Text = summary.Creditos.ToString("N0");
        TxtConPrerrequisitos.Text = summary.ConPrerrequisitos.ToString("N0");

        // Replacing the grid's ItemsSource drops the selection, so the previous row is found again
        // by id. Reselecting it raises GridMaterias_SelectionChanged, which refreshes the form
        // from the reloaded data. If the id is gone, the form keeps its old values.
        await LoadSubjectsAsync();

        if (previousId > 0)
        {
            var selected = GridMaterias.Items
                .OfType<MateriaListaDto>()
                .FirstOrDefault(x => x.MateriaId == previousId);

            if (selected is not null)
            {
                GridMaterias.SelectedItem = selected;
                GridMaterias.ScrollIntoView(selected);
            }
        }
    }

    private async Task LoadSubjectsAsync()
    {
        // A null or 0 selected value becomes a null filter. For example, "Todas las carreras" (id
        // 0) yields null and no career filter.
        var careerId = CmbCarreraFiltro.SelectedValue as int? is > 0
            ? (int?)CmbCarreraFiltro.SelectedValue
            : null;

        var semester = CmbSemestreFiltro.SelectedValue as int? is > 0
            ? (int?)CmbSemestreFiltro.SelectedValue
            : null;

        var statusTag = (CmbEstadoFiltro.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Todos";
        bool? active = statusTag switch
        {
            "Activa" => true,
            "Inactiva" => false,
            _ => null
        };

        var subjects = await _service.BuscarMateriasAsync(
            TxtBuscar.Text,
            careerId,
            semester,
            active);

        GridMaterias.ItemsSource = subjects;
        TxtResultado.Text = subjects.Count == 1
            ? "1 resultado"
            : $"{subjects.Count:N0} resultados";
    }

    private void Buscar_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }

        // Stopping and restarting resets the 300 ms interval, so typing "mat" quickly runs one
        // search 300 ms after the last key.
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void SearchTimer_Tick(object? sender, EventArgs e)
    {
        // The timer is stopped first so each burst of typing fires a single search.
        _searchTimer.Stop();

        await ExecuteSafeAsync(
            LoadSubjectsAsync,
            "No se pudo completar la búsqueda.");
    }

    private async void Filtro_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loaded)
        {
            return;
        }

        await ExecuteSafeAsync(
            LoadSubjectsAsync,
            "No se pudo aplicar el filtro.");
    }

    private void GridMaterias_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null selection is ignored, so clearing the grid leaves the form contents in place.
        if (_loadingSelection ||
            GridMaterias.SelectedItem is not MateriaListaDto item)
        {
            return;
        }

        _loadingSelection = true;

        _selectedSubjectId = item.MateriaId;

        TxtCodigo.Text = item.Codigo;
        TxtNombre.Text = item.Nombre;
        TxtCreditosMateria.Text = item.Creditos.ToString();
        CmbCarrera.SelectedValue = item.CarreraId;
        CmbSemestre.SelectedValue = item.SemestreRecomendado;
        TxtCupo.Text = item.CupoMaximo.ToString();
        TxtColor.Text = item.ColorHex;
        ChkActiva.IsChecked = item.Activa;

        TxtDetallePrerrequisitos.Text = item.TotalPrerrequisitos == 1
            ? "1 prerrequisito configurado"
            : $"{item.TotalPrerrequisitos} prerrequisitos configurados";

        TxtFormularioTitulo.Text = item.Nombre;
        TxtFormularioSubtitulo.Text = item.Codigo + " · " + item.Carrera;

        UpdateStatusButton(item.Activa);

        _loadingSelection = false;
    }

    private void Nuevo_Click(object sender, RoutedEventArgs e)
    {
        PrepareNewSubject();
        TxtCodigo.Focus();
    }

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteSafeAsync(async () =>
        {
            // Both selections are captured before LoadCareersAsync replaces the item sources and
            // resets the filter to 0.
            var selectedCareer = CmbCarrera.SelectedValue as int? ?? 0;
            var selectedFilter = CmbCarreraFiltro.SelectedValue as int? ?? 0;

            // Clearing _loaded keeps selection events from the reload from starting filter
            // searches; it is set again before the page reload.
            _loaded = false;
            await LoadCareersAsync();

            if (selectedCareer > 0)
            {
                CmbCarrera.SelectedValue = selectedCareer;
            }

            CmbCarreraFiltro.SelectedValue = selectedFilter;
            _loaded = true;

            await LoadPageAsync();
        }, "No se pudo actualizar el módulo de materias.");
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        await ExecuteSafeAsync(async () =>
        {
            // Validation failures throw InvalidOperationException, which ExecuteSafeAsync shows
            // under the title. Credits of "tres" show "No se pudo guardar la materia." followed by
            // the credits message.
            if (CmbCarrera.SelectedValue is not int careerId || careerId <= 0)
            {
                throw new InvalidOperationException(
                    "Debe seleccionar una carrera.");
            }

            if (CmbSemestre.SelectedValue is not int semester || semester <= 0)
            {
                throw new InvalidOperationException(
                    "Debe seleccionar un semestre recomendado.");
            }

            if (!int.TryParse(TxtCreditosMateria.Text, out var credits))
            {
                throw new InvalidOperationException(
                    "Los créditos deben ser un número entero.");
            }

            if (!int.TryParse(TxtCupo.Text, out var capacity))
            {
                throw new InvalidOperationException(
                    "El cupo máximo debe ser un número entero.");
            }

            // Computed before _selectedSubjectId is overwritten by the save result below.
            var isNew = _selectedSubjectId == 0;

            var request = new MateriaGuardarDto
            {
                MateriaId = _selectedSubjectId,
                Codigo = TxtCodigo.Text,
                Nombre = TxtNombre.Text,
                Creditos = credits,
                CarreraId = careerId,
                SemestreRecomendado = semester,
                CupoMaximo = capacity,
                ColorHex = TxtColor.Text,
                Activa = ChkActiva.IsChecked == true
            };

            var saved = await _service.GuardarMateriaProfesionalAsync(request);

            // Storing the returned id lets LoadPageAsync reselect the saved row, including a newly
            // created one.
            _selectedSubjectId = saved.MateriaId;

            await LoadPageAsync();

            ModernMessageBox.Show(
                isNew
                    ? "Materia creada correctamente."
                    : "Materia actualizada correctamente.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

        }, "No se pudo guardar la materia.");
    }

    private async void CambiarEstado_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedSubjectId <= 0)
        {
            return;
        }

        // The target state is the opposite of the checkbox value, not of the grid row.
        var currentState = ChkActiva.IsChecked == true;
        var newState = !currentState;
        var action = newState ? "reactivar" : "desactivar";

        var result = ModernMessageBox.Show(
            $"¿Desea {action} esta materia?",
            "GARVERIA",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Any answer other than Yes, including closing the dialog, cancels without calling the
        // service.
        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        await ExecuteSafeAsync(async () =>
        {
            await _service.CambiarEstadoMateriaAsync(_selectedSubjectId, newState);
            await LoadPageAsync();
        }, $"No se pudo {action} la materia.");
    }

    private void PrepareNewSubject()
    {
        // Clearing the grid selection raises SelectionChanged with a null item, which that handler
        // ignores.
        _selectedSubjectId = 0;
        GridMaterias.SelectedItem = null;

        TxtCodigo.Clear();
        TxtNombre.Clear();
        // Form defaults for a new subject: 3 credits, semester 1, capacity 30 and an active state.
        TxtCreditosMateria.Text = "3";

        if (CmbCarrera.Items.Count > 0)
        {
            CmbCarrera.SelectedIndex = 0;
        }

        CmbSemestre.SelectedValue = 1;
        TxtCupo.Text = "30";
        TxtColor.Text = "#7C3AED";

        ChkActiva.IsChecked = true;

        TxtDetallePrerrequisitos.Text =
            "Se configuran en el módulo Pensum";

        TxtFormularioTitulo.Text = "Nueva materia";
        TxtFormularioSubtitulo.Text =
            "Complete los datos académicos obligatorios";

        BtnCambiarEstado.Content = "Desactivar";
        // Disabled because there is no saved subject to toggle until a row is selected.
        BtnCambiarEstado.IsEnabled = false;
    }

    private void UpdateStatusButton(bool active)
    {
        // The button offers the opposite of the current state, red to deactivate and green to
        // reactivate. FindResource throws if a brush key is missing.
        BtnCambiarEstado.Content = active
            ? "Desactivar"
            : "Reactivar";

        BtnCambiarEstado.IsEnabled = true;

        BtnCambiarEstado.Background = active
            ? (System.Windows.Media.Brush)FindResource(
                "DangerBrush")
            : (System.Windows.Media.Brush)FindResource(
                "SuccessBrush");
    }

    /// <summary>
    /// Catches any exception from the action, shows the title and the exception message, and does
    /// not rethrow. This keeps the async void event handlers that await it from raising unhandled
    /// exceptions.
    /// </summary>
    private static async Task ExecuteSafeAsync(
        Func<Task> action,
        string title)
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

    /// <summary>
    /// Display item for the career filter, where CarreraId 0 stands for all careers.
    /// </summary>
    private sealed class CareerItem
    {
        public int CarreraId { get; init; }

        public string Nombre { get; init; } = string.Empty;
    }

    /// <summary>
    /// Display item for the semester combos, where Valor 0 stands for all semesters.
    /// </summary>
    private sealed class SemesterItem
    {
        public int Valor { get; init; }

        public string Nombre { get; init; } = string.Empty;
    }
}
