/*
 * A WPF page for browsing students' academic history, editing the grade and status of each subject
 * record, and exporting PDF reports. On load, InitializeAsync fills the career and period filters
 * and calls LoadAsync, which fills the student grid and the summary and then reselects a student.
 * Selecting a student loads its detail, and selecting a subject row fills the editor. Each edit
 * action calls the service and then reloads both the list and the detail. Three fields hold the
 * shared selection state (_selectedStudent, _detail, _selectedHistory), and _loading keeps the
 * period handler quiet while the filters are being filled.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class HistorialAcademicoPage : Page
{
    private readonly IHistorialAcademicoService _service;
    private readonly IHistorialDocumentoService _documents;
    private readonly IAcademicoService _academico;

    /// <summary>
    /// The student whose detail is on screen. ClearStudentDetail resets it to null, and the action
    /// handlers check it before they do anything.
    /// </summary>
    private HistorialEstudianteListaDto? _selectedStudent;
    private HistorialEstudianteDetalleDto? _detail;
    /// <summary>
    /// The subject record currently loaded in the editor; ClearEditor resets it to null.
    /// </summary>
    private HistorialMateriaDto? _selectedHistory;
    /// <summary>
    /// Set only while InitializeAsync runs, so that filling the period combo does not start its own
    /// reload.
    /// </summary>
    private bool _loading;

    public HistorialAcademicoPage(
        IHistorialAcademicoService service,
        IHistorialDocumentoService documents,
        IAcademicoService academico)
    {
        InitializeComponent();
        _service = service;
        _documents = documents;
        _academico = academico;

        // Loaded can be raised again when the page is re-attached to the visual tree, and each
        // time it reruns the whole initialization.
        Loaded += async (_, _) => await InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        try
        {
            _loading = true;
            var carreras = await _academico.ObtenerCarrerasAsync();
            // A sentinel entry with id 0 stands for "no filter". LoadAsync and SelectedPeriodId
            // turn a value of zero or less into null.
            carreras.Insert(0, new Data.Entities.Carrera { CarreraId = 0, Nombre = "Todas las carreras" });
            CmbCarrera.ItemsSource = carreras;
            CmbCarrera.SelectedIndex = 0;

            var periodos = await _academico.ObtenerPeriodosAsync();
            periodos.Insert(0, new Data.Entities.PeriodoAcademico { PeriodoAcademicoId = 0, Nombre = "Todos los períodos" });
            CmbPeriodo.ItemsSource = periodos;
            CmbPeriodo.SelectedIndex = 0;

            await LoadAsync();
        }
        catch (Exception ex)
        {
            ShowError("No se pudo iniciar el módulo de historial académico.", ex);
        }
        finally
        {
            // Cleared in finally, so a failed start does not leave the period handler disabled.
            _loading = false;
        }
    }

    /// <summary>
    /// Reloads the student list and the general summary from the current filters, then tries to
    /// keep or restore a selected student.
    /// </summary>
    private async Task LoadAsync(int? selectStudentId = null)
    {
        // When the selected value is an int of zero or less, such as the sentinel, the career
        // filter becomes null. A value that is not an int also gives null.
        var carreraId = CmbCarrera.SelectedValue as int?;
        if (carreraId is <= 0) carreraId = null;
        var estado = (CmbEstado.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Todos";

        var students = await _service.BuscarEstudiantesAsync(TxtFiltro.Text, carreraId, estado);
        GridEstudiantes.ItemsSource = students;

        // The summary is scoped by the period filter only, not by the text or career filters.
        var summary = await _service.ObtenerResumenGeneralAsync(SelectedPeriodId());
        TxtTotalEstudiantes.Text = summary.EstudiantesConHistorial.ToString("N0");
        TxtPendientes.Text = summary.CalificacionesPendientes.ToString("N0");
        TxtAprobadas.Text = summary.MateriasAprobadas.ToString("N0");
        TxtReprobadas.Text = summary.MateriasReprobadas.ToString("N0");
        TxtIndicePromedio.Text = summary.IndicePromedio.ToString("N2");

        // The target is the explicit id if given, otherwise the current student, otherwise 0. For
        // example, Actualizar passes 42: if 42 is in the new results it is reselected, and if not
        // the detail is cleared.
        var targetId = selectStudentId ?? _selectedStudent?.EstudianteId ?? 0;
        var selected = students.FirstOrDefault(x => x.EstudianteId == targetId);
        if (selected is not null)
        {
            // Changing SelectedItem raises GridEstudiantes_SelectionChanged, which loads that
            // student's detail.
            GridEstudiantes.SelectedItem = selected;
            GridEstudiantes.ScrollIntoView(selected);
        }
        else
        {
            // This also sets _selectedStudent to null, which is why the callers check it again
            // after LoadAsync before loading any detail.
            ClearStudentDetail();
        }
    }

    /// <summary>
    /// Fills the detail panel for one student, scoped to the selected period, and can reselect a
    /// subject row by its history id.
    /// </summary>
    private async Task LoadDetailAsync(int studentId, int? selectHistoryId = null)
    {
        var detail = await _service.ObtenerDetalleEstudianteAsync(studentId, SelectedPeriodId());
        // A reply for a student that is no longer selected is discarded.
        if (_selectedStudent?.EstudianteId != studentId) return;
        _detail = detail;
        // A missing student resets the panel rather than showing stale data.
        if (_detail is null)
        {
            ClearStudentDetail();
            return;
        }

        TxtEstudiante.Text = $"{_detail.Estudiante} · {_detail.Matricula}";
        TxtCarreraDetalle.Text = $"{_detail.Carrera} · Estado: {_detail.EstadoAcademico}";
        TxtResumenDetalle.Text = $"Índice {_detail.IndiceAcumulado:N2} · {_detail.CreditosAprobados} créditos aprobados · {_detail.CreditosPendientes} pendientes";
        BarProgreso.Value = (double)_detail.ProgresoPorcentaje;
        TxtElegibilidad.Text = _detail.ElegibleGraduacion
            ? "El plan de estudios aparece completado. Requiere revisión final antes de graduación."
            : $"Progreso académico: {_detail.ProgresoPorcentaje:N2}%";

        GridHistorial.ItemsSource = _detail.Materias;
        BtnRecord.IsEnabled = _detail.Materias.Count > 0;
        // The period report needs one specific period chosen, not the "all periods" sentinel, and
        // at least one subject.
        BtnPeriodoPdf.IsEnabled = SelectedPeriodId() is not null && _detail.Materias.Count > 0;
        BtnRecalcular.IsEnabled = true;

        // Reselecting the row after a reload raises GridHistorial_SelectionChanged, which refills
        // the editor from the fresh record.
        if (selectHistoryId.HasValue)
        {
            var selected = _detail.Materias.FirstOrDefault(x => x.HistorialMateriaId == selectHistoryId.Value);
            if (selected is not null)
            {
                GridHistorial.SelectedItem = selected;
                GridHistorial.ScrollIntoView(selected);
            }
        }
    }

    /// <summary>
    /// Runs LoadAsync without an id, so the current student stays selected only if it is still in
    /// the filtered results.
    /// </summary>
    private async void Buscar_Click(object sender, RoutedEventArgs e)
    {
        try { await LoadAsync(); }
        catch (Exception ex) { ShowError("No se pudo buscar el historial.", ex); }
    }

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var studentId = _selectedStudent?.EstudianteId;
            await LoadAsync(studentId);
            // _selectedStudent is checked again because LoadAsync clears it when the student
            // dropped out of the results.
            if (studentId is not null && _selectedStudent is not null)
                await LoadDetailAsync(studentId.Value, _selectedHistory?.HistorialMateriaId);
        }
        catch (Exception ex) { ShowError("No se pudo actualizar el módulo.", ex); }
    }

    private async void TxtFiltro_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        try { await LoadAsync(); }
        catch (Exception ex) { ShowError("No se pudo buscar el historial.", ex); }
    }

    private async void Periodo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Setting SelectedIndex during initialization raises this handler. Skipping it means
        // initialization ends with a single LoadAsync.
        if (_loading) return;
        try
        {
            // A period change alters both the summary and the detail, so both are reloaded and the
            // detail is rebuilt for the new period.
            await LoadAsync(_selectedStudent?.EstudianteId);
            if (_selectedStudent is not null)
                await LoadDetailAsync(_selectedStudent.EstudianteId);
        }
        catch (Exception ex) { ShowError("No se pudo cambiar el período.", ex); }
    }

    private async void GridEstudiantes_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection returns early and leaves the shown detail as it was.
        if (GridEstudiantes.SelectedItem is not HistorialEstudianteListaDto student) return;

        try
        {
            _selectedStudent = student;
            await LoadDetailAsync(student.EstudianteId);
        }
        catch (Exception ex) { ShowError("No se pudo cargar el expediente académico.", ex); }
    }

    /// <summary>
    /// Loads the selected subject record into the editor and enables only the actions its state
    /// allows.
    /// </summary>
    private void GridHistorial_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _selectedHistory = GridHistorial.SelectedItem as HistorialMateriaDto;
        if (_selectedHistory is null)
        {
            ClearEditor();
            return;
        }

        TxtMateriaSeleccionada.Text = $"{_selectedHistory.Codigo} · {_selectedHistory.Materia} · {_selectedHistory.Periodo}";
        TxtCalificacion.Text = _selectedHistory.Calificacion?.ToString("N2") ?? string.Empty;
        TxtObservaciones.Text = _selectedHistory.Observaciones;
        TxtMotivo.Clear();

        // Restoring applies only to "Retirada" or "Incompleta". Saving depends on the record's
        // PuedeCalificarse flag. Neither "Incompleta" nor withdrawal is offered for "Anulada", and
        // withdrawal is also not offered for "Retirada".
        BtnRestaurar.IsEnabled = _selectedHistory.Estado is "Retirada" or "Incompleta";
        BtnGuardarNota.IsEnabled = _selectedHistory.PuedeCalificarse;
        BtnIncompleta.IsEnabled = _selectedHistory.Estado != "Anulada";
        BtnRetirar.IsEnabled = _selectedHistory.Estado is not ("Anulada" or "Retirada");
    }

    private async void GuardarNota_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedHistory is null || _selectedStudent is null) return;
        // Only the number format is checked here; the parsed value goes to the service as it is.
        if (!TryParseDecimal(TxtCalificacion.Text, out var calificacion))
        {
            ModernMessageBox.Show("Introduzca una calificación numérica entre 0 y 100.", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The id is copied before any await, because the reloads below replace or clear
            // _selectedHistory.
            var historyId = _selectedHistory.HistorialMateriaId;
            var result = await _service.GuardarCalificacionAsync(new CalificacionGuardarDto
            {
                HistorialMateriaId = historyId,
                Calificacion = calificacion,
                Observaciones = TxtObservaciones.Text,
                MotivoCorreccion = TxtMotivo.Text
            });

            // The list is reloaded first so the summary counts reflect the new grade. The detail
            // is reloaded afterwards with the id so the same row stays selected.
            await LoadAsync(_selectedStudent.EstudianteId);
            await LoadDetailAsync(_selectedStudent.EstudianteId, historyId);
            ModernMessageBox.Show($"Nota guardada: {result.Calificacion:N2} ({result.Literal}). Índice acumulado: {result.IndiceAcumulado:N2}.",
                "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowError("No se pudo guardar la calificación.", ex); }
    }

    private async void Incompleta_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedHistory is null || _selectedStudent is null) return;
        try
        {
            var id = _selectedHistory.HistorialMateriaId;
            // The text in TxtMotivo is passed as the reason for the change.
            await _service.MarcarIncompletaAsync(id, TxtMotivo.Text);
            await LoadAsync(_selectedStudent.EstudianteId);
            await LoadDetailAsync(_selectedStudent.EstudianteId, id);
        }
        catch (Exception ex) { ShowError("No se pudo marcar la materia como incompleta.", ex); }
    }

    private async void Retirar_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedHistory is null || _selectedStudent is null) return;
        // Only withdrawal asks for confirmation; any answer other than Yes cancels without calling
        // the service.
        if (ModernMessageBox.Show("¿Registrar el retiro académico de esta materia?", "GARVERIA",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            var id = _selectedHistory.HistorialMateriaId;
            await _service.MarcarRetiradaAsync(id, TxtMotivo.Text);
            await LoadAsync(_selectedStudent.EstudianteId);
            await LoadDetailAsync(_selectedStudent.EstudianteId, id);
        }
        catch (Exception ex) { ShowError("No se pudo retirar la materia.", ex); }
    }

    private async void Restaurar_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedHistory is null || _selectedStudent is null) return;
        try
        {
            var id = _selectedHistory.HistorialMateriaId;
            await _service.RestaurarEnCursoAsync(id, TxtMotivo.Text);
            await LoadAsync(_selectedStudent.EstudianteId);
            await LoadDetailAsync(_selectedStudent.EstudianteId, id);
        }
        catch (Exception ex) { ShowError("No se pudo restaurar la materia.", ex); }
    }

    private async void Recalcular_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedStudent is null) return;
        try
        {
            // After the service recalculates, both the list and the detail are reloaded so the new
            // index appears in the summary and in the panel.
            await _service.RecalcularIndicesAsync(_selectedStudent.EstudianteId);
            await LoadAsync(_selectedStudent.EstudianteId);
            await LoadDetailAsync(_selectedStudent.EstudianteId);
            ModernMessageBox.Show("El índice académico fue recalculado desde el historial final.",
                "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowError("No se pudo recalcular el índice.", ex); }
    }

    private async void RecordPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedStudent is null) return;
        try
        {
            // The full history is fetched with a null period, whatever the period filter shows. An
            // empty history is thrown as an exception so ShowError reports it.
            var detalle = await _service.ObtenerDetalleEstudianteAsync(_selectedStudent.EstudianteId, null);
            if (detalle is null || detalle.Materias.Count == 0)
                throw new InvalidOperationException("El estudiante no tiene historial para exportar.");

            var dlg = new SaveFileDialog
            {
                Title = "Guardar récord académico",
                Filter = "Documento PDF (*.pdf)|*.pdf",
                FileName = $"Record_Academico_{detalle.Matricula}.pdf"
            };
            // ShowDialog returns a nullable bool, so both cancel and close return without writing
            // a file.
            if (dlg.ShowDialog() != true) return;

            _documents.GenerarRecordAcademicoPdf(detalle, dlg.FileName);
            ModernMessageBox.Show("Récord académico generado correctamente.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowError("No se pudo generar el récord académico.", ex); }
    }

    private async void PeriodoPdf_Click(object sender, RoutedEventArgs e)
    {
        var periodId = SelectedPeriodId();
        if (_selectedStudent is null || periodId is null) return;
        try
        {
            // The full history is fetched here as well, and the period id is passed separately to
            // the generator.
            var detalle = await _service.ObtenerDetalleEstudianteAsync(_selectedStudent.EstudianteId, null);
            if (detalle is null)
                throw new InvalidOperationException("No se encontró el expediente del estudiante.");

            // The file name combines the enrollment value and the period id; for example,
            // enrollment A1 and period 5 give Calificaciones_A1_5.pdf.
            var dlg = new SaveFileDialog
            {
                Title = "Guardar reporte de calificaciones",
                Filter = "Documento PDF (*.pdf)|*.pdf",
                FileName = $"Calificaciones_{detalle.Matricula}_{periodId}.pdf"
            };
            if (dlg.ShowDialog() != true) return;

            _documents.GenerarReportePeriodoPdf(detalle, periodId.Value, dlg.FileName);
            ModernMessageBox.Show("Reporte del período generado correctamente.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { ShowError("No se pudo generar el reporte del período.", ex); }
    }

    private int? SelectedPeriodId()
    {
        // Returns the period id only when the selected value is a positive int. The sentinel 0, or
        // no selection, gives null, meaning all periods.
        if (CmbPeriodo.SelectedValue is int id && id > 0) return id;
        return null;
    }

    /// <summary>
    /// Resets the selected student and detail, blanks the panel, disables the student-level
    /// buttons, and then clears the editor.
    /// </summary>
    private void ClearStudentDetail()
    {
        _selectedStudent = null;
        _detail = null;
        TxtEstudiante.Text = "Seleccione un estudiante";
        TxtCarreraDetalle.Text = string.Empty;
        TxtResumenDetalle.Text = string.Empty;
        TxtElegibilidad.Text = string.Empty;
        BarProgreso.Value = 0;
        GridHistorial.ItemsSource = null;
        BtnRecord.IsEnabled = false;
        BtnPeriodoPdf.IsEnabled = false;
        BtnRecalcular.IsEnabled = false;
        ClearEditor();
    }

    /// <summary>
    /// Forgets the selected subject record, empties the inputs and disables every editor action
    /// until a row is chosen.
    /// </summary>
    private void ClearEditor()
    {
        _selectedHistory = null;
        TxtMateriaSeleccionada.Text = "Seleccione una materia";
        TxtCalificacion.Clear();
        TxtObservaciones.Clear();
        TxtMotivo.Clear();
        BtnRestaurar.IsEnabled = false;
        BtnGuardarNota.IsEnabled = false;
        BtnIncompleta.IsEnabled = false;
        BtnRetirar.IsEnabled = false;
    }

    /// <summary>
    /// Example: in a culture that uses a comma for decimals, "85.5" fails the first parse and the
    /// invariant parse then gives 85.5. In a culture that uses a comma for thousands, "85,5" fails
    /// both parses and the method returns false.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
    {
        // Current culture is tried first, then invariant culture as a fallback. With
        // NumberStyles.Number minus AllowThousands, surrounding whitespace is accepted;
        // thousands separators, currency symbols and exponents are not.
        return decimal.TryParse(text.Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                   System.Globalization.CultureInfo.CurrentCulture, out value) ||
               decimal.TryParse(text.Trim(), System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands,
                   System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Shows the context message, then the exception message and, when there is one, the message of
    /// the first inner exception only.
    /// </summary>
    private static void ShowError(string message, Exception ex)
    {
        ModernMessageBox.Show($"{message}\n\n{ex.Message}{(ex.InnerException is null ? string.Empty : "\n\n" + ex.InnerException.Message)}",
            "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
