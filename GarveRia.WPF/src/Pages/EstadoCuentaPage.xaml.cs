/*
 * Runs a collections screen that lists a filtered student debt portfolio, its alerts and summary
 * totals, and shows the selected student's account statement in detail grids. Data goes from
 * ICobranzaService into _portfolio, _currentStatement and _currentAgreement. The export handlers
 * hand those same objects to ICobranzaDocumentoService to write Excel or PDF files. LoadAllAsync
 * is guarded by _loading, which also silences the portfolio grid's selection handler while the
 * grid is rebound. Logging a contact, creating an agreement and cancelling one each call the
 * service and then reload everything, keeping the same student selected.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class EstadoCuentaPage : Page
{
    private readonly ICobranzaService _service;
    private readonly ICobranzaDocumentoService _documents;
    /// <summary>
    /// Statement of the student now shown, or null when no detail is loaded. Every export and form
    /// action checks it before running.
    /// </summary>
    private EstadoCuentaDetalleDto? _currentStatement;
    /// <summary>
    /// Agreement picked in GridAcuerdos. Each statement load and ClearDetail reset it to null, so
    /// exporting or cancelling needs a fresh pick after any reload.
    /// </summary>
    private AcuerdoPagoDto? _currentAgreement;
    /// <summary>
    /// Result of the last portfolio search, so it holds only the filtered rows. Excel export and
    /// the alert double-click read it, not the full student list.
    /// </summary>
    private List<CarteraEstudianteDto> _portfolio = [];
    /// <summary>
    /// Set for the whole of LoadAllAsync. A second load started meanwhile returns at once, and
    /// GridCartera_SelectionChanged ignores selection changes caused by rebinding.
    /// </summary>
    private bool _loading;

    public EstadoCuentaPage(ICobranzaService service, ICobranzaDocumentoService documents)
    {
        InitializeComponent();
        _service = service;
        _documents = documents;
        // The default first installment date is a week ahead; ResetAgreementForm and
        // CrearAcuerdo_Click use the same default.
        DpPrimeraCuota.SelectedDate = DateTime.Today.AddDays(7);

        // The first load keeps no student, so the detail pane stays as declared in XAML until a
        // row is picked.
        Loaded += async (_, _) => await LoadAllAsync();
    }

    /// <summary>
    /// Reloads the portfolio, then alerts, then the summary, awaiting each in turn. Given
    /// keepStudentId, it reselects that student in the new list and reloads the statement, or
    /// clears the detail if the filter now excludes the student. Without it, the detail pane is
    /// left untouched.
    /// </summary>
    private async Task LoadAllAsync(int? keepStudentId = null)
    {
        // A call arriving while a load is running is dropped, not queued; pressing Buscar twice
        // quickly runs a single search.
        if (_loading) return;

        try
        {
            _loading = true;

            var risk = ComboText(CmbRiesgo, "Todos");
            _portfolio = await _service.BuscarCarteraAsync(TxtFiltro.Text, risk);
            // Rebinding happens while _loading is true, so any selection change it raises does not
            // trigger a statement load.
            GridCartera.ItemsSource = _portfolio;

            GridAlertas.ItemsSource = await _service.ObtenerAlertasAsync();

            var summary = await _service.ObtenerResumenAsync();
            TxtCarteraTotal.Text = Money(summary.TotalCartera);
            TxtVencido.Text = Money(summary.TotalVencido);
            TxtPorVencer.Text = Money(summary.PorVencerTreintaDias);
            TxtConDeuda.Text = summary.EstudiantesConDeuda.ToString("N0");
            TxtEnMora.Text = summary.EstudiantesEnMora.ToString("N0");
            TxtSeguimientos.Text = summary.GestionesPendientes.ToString("N0");
            TxtCompromisos.Text = summary.CompromisosVencidos.ToString("N0");

            if (keepStudentId.HasValue)
            {
                var selected = _portfolio.FirstOrDefault(x => x.EstudianteId == keepStudentId.Value);
                if (selected is not null)
                {
                    // Because _loading is still true here, the selection handler stays silent, so
                    // the statement is loaded explicitly on the next lines.
                    GridCartera.SelectedItem = selected;
                    GridCartera.ScrollIntoView(selected);
                    await LoadStatementAsync(selected.EstudianteId);
                }
                else
                {
                    ClearDetail();
                }
            }
        }
        catch (Exception ex)
        {
            ShowError("No se pudo cargar el estado de cuenta y la cartera.", ex);
        }
        finally
        {
            // Cleared in finally so a failed load cannot leave the page refusing every later load.
            _loading = false;
        }
    }

    /// <summary>
    /// Fetches one student's statement and fills the header texts, the five detail grids and both
    /// invoice pickers. It is not guarded by _loading, so calls from selection changes, alerts and
    /// reloads can overlap. A null statement clears the pane.
    /// </summary>
    private async Task LoadStatementAsync(int studentId)
    {
        try
        {
            var statement = await _service.ObtenerEstadoCuentaAsync(studentId);
            // A reply for a student that is no longer selected is discarded.
            if ((GridCartera.SelectedItem as CarteraEstudianteDto)?.EstudianteId != studentId) return;
            _currentStatement = statement;
            // Any agreement picked for the previous statement is dropped, since GridAcuerdos is
            // rebound below.
            _currentAgreement = null;

            if (_currentStatement is null)
            {
                ClearDetail();
                return;
            }

            var detail = _currentStatement;
            TxtEstudianteDetalle.Text = $"{detail.Estudiante} · {detail.Matricula}";
            TxtResumenDetalle.Text =
                $"{detail.Carrera} · Tel. {EmptyAsNotRegistered(detail.Telefono)} · {EmptyAsNotRegistered(detail.Email)}\n" +
                $"Cargos {Money(detail.TotalCargos)} · Beneficios {Money(detail.TotalBeneficios)} · " +
                $"Pagado {Money(detail.TotalPagado)} · Balance {Money(detail.BalancePendiente)} · Vencido {Money(detail.BalanceVencido)}";
            TxtRiesgoDetalle.Text = detail.NivelRiesgo.ToUpperInvariant();

            GridMovimientos.ItemsSource = detail.Movimientos;
            GridFacturas.ItemsSource = detail.Facturas;
            GridCuotasCredito.ItemsSource = detail.CuotasCredito;
            GridGestiones.ItemsSource = detail.Gestiones;
            GridAcuerdos.ItemsSource = detail.Acuerdos;
            // Installments stay empty until an agreement row is picked, which
            // GridAcuerdos_SelectionChanged handles.
            GridCuotasAcuerdo.ItemsSource = null;

            // A contact may point at any invoice with a balance left. Nothing is preselected
            // because the invoice is optional, and FacturaId is then sent as null.
            CmbFacturaGestion.ItemsSource = detail.Facturas
                .Where(x => x.Balance > 0m)
                .ToList();
            CmbFacturaGestion.SelectedIndex = -1;

            // Agreements may only target invoices with a positive balance and no active credit or
            // agreement. The first such invoice is preselected when any exist.
            CmbFacturaAcuerdo.ItemsSource = detail.Facturas
                .Where(x => x.Balance > 0m && !x.TieneCreditoActivo && !x.TieneAcuerdoActivo)
                .ToList();
            CmbFacturaAcuerdo.SelectedIndex = CmbFacturaAcuerdo.Items.Count > 0 ? 0 : -1;
        }
        catch (Exception ex)
        {
            ShowError("No se pudo abrir el estado de cuenta del estudiante.", ex);
        }
    }

    private async void GridCartera_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when the selection becomes empty, leaving the previous detail shown.
        if (_loading || GridCartera.SelectedItem is not CarteraEstudianteDto selected) return;
        await LoadStatementAsync(selected.EstudianteId);
    }

    private async void Buscar_Click(object sender, RoutedEventArgs e) => await LoadAllAsync();

    /// <summary>
    /// Refresh keeps the selected student, whereas Buscar passes none.
    /// </summary>
    private async void Actualizar_Click(object sender, RoutedEventArgs e) =>
        await LoadAllAsync((GridCartera.SelectedItem as CarteraEstudianteDto)?.EstudianteId);

    private void ExportarCartera_Click(object sender, RoutedEventArgs e)
    {
        // Since _portfolio is the filtered list, a search with no hits also blocks the export.
        if (_portfolio.Count == 0)
        {
            ModernMessageBox.Show("No hay registros de cartera para exportar.", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Exportar cartera",
            Filter = "Libro de Excel (*.xlsx)|*.xlsx",
            FileName = $"Cartera_GARVERIA_{DateTime.Now:yyyyMMdd}.xlsx"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            _documents.GenerarCarteraExcel(_portfolio, dialog.FileName);
            ModernMessageBox.Show("La cartera fue exportada correctamente.", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo exportar la cartera.", ex);
        }
    }

    private void ExportarEstado_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStatement is null)
        {
            ModernMessageBox.Show("Seleccione un estudiante antes de exportar el estado de cuenta.",
                "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Guardar estado de cuenta",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName = $"EstadoCuenta_{SafeName(_currentStatement.Matricula)}_{DateTime.Now:yyyyMMdd}.pdf"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            _documents.GenerarEstadoCuentaPdf(_currentStatement, dialog.FileName);
            ModernMessageBox.Show("El estado de cuenta fue generado correctamente.", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo generar el estado de cuenta PDF.", ex);
        }
    }

    private async void RegistrarGestion_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStatement is null)
        {
            ModernMessageBox.Show("Seleccione un estudiante.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Parsed before the service call so that a malformed amount aborts the whole
            // registration through the catch below.
            var promiseAmount = ParseOptionalDecimal(TxtMontoCompromiso.Text);
            await _service.RegistrarGestionAsync(new GestionCobranzaCrearDto
            {
                EstudianteId = _currentStatement.EstudianteId,
                FacturaId = (CmbFacturaGestion.SelectedItem as EstadoCuentaFacturaDto)?.FacturaId,
                TipoContacto = ComboText(CmbTipoContacto, "Llamada"),
                Resultado = ComboText(CmbResultadoGestion, "Contactado"),
                FechaCompromisoPago = DpCompromiso.SelectedDate,
                MontoCompromisoPago = promiseAmount,
                ProximaGestionFecha = DpProximaGestion.SelectedDate,
                Observaciones = TxtObservacionGestion.Text
            });

            // The form is reset only after the service accepts the contact; on failure the typed
            // values stay for correction.
            ResetManagementForm();
            await LoadAllAsync(_currentStatement.EstudianteId);
            ModernMessageBox.Show("La gestión de cobranza fue registrada.", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo registrar la gestión de cobranza.", ex);
        }
    }

    private async void CrearAcuerdo_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStatement is null || CmbFacturaAcuerdo.SelectedItem is not EstadoCuentaFacturaDto invoice)
        {
            ModernMessageBox.Show("Seleccione un estudiante y una factura elegible.", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Only the format is checked here. Text such as "3.5" or an empty box fails, while
            // zero or negative counts are passed on to the service.
            if (!int.TryParse(TxtCantidadCuotas.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var quantity))
                throw new InvalidOperationException("La cantidad de cuotas debe ser un número entero.");

            var agreement = await _service.CrearAcuerdoAsync(new AcuerdoPagoCrearDto
            {
                EstudianteId = _currentStatement.EstudianteId,
                FacturaId = invoice.FacturaId,
                FechaPrimeraCuota = DpPrimeraCuota.SelectedDate ?? DateTime.Today.AddDays(7),
                Frecuencia = ComboText(CmbFrecuencia, "Mensual"),
                CantidadCuotas = quantity,
                Observaciones = TxtObservacionAcuerdo.Text
            });

            ResetAgreementForm();
            await LoadAllAsync(_currentStatement.EstudianteId);
            // The agreement number comes from the object the service returned, not from the form.
            ModernMessageBox.Show($"Acuerdo {agreement.NumeroAcuerdo} creado correctamente.", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo crear el acuerdo de pago.", ex);
        }
    }

    private void GridAcuerdos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rebinding GridAcuerdos also raises this. A null or non-agreement selection clears both
        // the current agreement and the installment grid.
        _currentAgreement = GridAcuerdos.SelectedItem as AcuerdoPagoDto;
        GridCuotasAcuerdo.ItemsSource = _currentAgreement?.Cuotas;
    }

    private void ExportarAcuerdo_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStatement is null || _currentAgreement is null)
        {
            ModernMessageBox.Show("Seleccione un acuerdo para exportarlo.", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Guardar acuerdo de pago",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName = $"Acuerdo_{SafeName(_currentAgreement.NumeroAcuerdo)}.pdf"
        };

        if (dialog.ShowDialog() != true) return;

        try
        {
            // The statement is passed along with the agreement, so the PDF can draw on the
            // student's data.
            _documents.GenerarAcuerdoPagoPdf(_currentStatement, _currentAgreement, dialog.FileName);
            ModernMessageBox.Show("El acuerdo fue exportado correctamente.", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo generar el acuerdo PDF.", ex);
        }
    }

    private async void CancelarAcuerdo_Click(object sender, RoutedEventArgs e)
    {
        if (_currentStatement is null || _currentAgreement is null)
        {
            ModernMessageBox.Show("Seleccione un acuerdo para cancelarlo.", "GARVERIA",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Any answer other than Yes leaves the agreement untouched.
        if (ModernMessageBox.Show(
                $"¿Cancelar el acuerdo {_currentAgreement.NumeroAcuerdo}?",
                "GARVERIA", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // The reason is sent exactly as typed, even when empty; no check is made on it here.
            await _service.CancelarAcuerdoAsync(_currentAgreement.AcuerdoPagoId, TxtMotivoCancelarAcuerdo.Text);
            TxtMotivoCancelarAcuerdo.Clear();
            // After this reload LoadStatementAsync resets _currentAgreement, so the cancelled
            // agreement must be picked again to export it.
            await LoadAllAsync(_currentStatement.EstudianteId);
            ModernMessageBox.Show("El acuerdo fue cancelado y permanece disponible para auditoría.",
                "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo cancelar el acuerdo.", ex);
        }
    }

    private async void GridAlertas_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (GridAlertas.SelectedItem is not AlertaCobranzaDto alert) return;

        // The alert only opens a statement if its student is in the current filtered portfolio;
        // otherwise the double-click does nothing.
        var match = _portfolio.FirstOrDefault(x => x.EstudianteId == alert.EstudianteId);
        if (match is not null)
        {
            GridCartera.SelectedItem = match;
            GridCartera.ScrollIntoView(match);
            await LoadStatementAsync(match.EstudianteId);
        }
    }

    /// <summary>
    /// Returns the pane to its no-selection state. Because both current fields become null, every
    /// export and form action then reports that nothing is selected.
    /// </summary>
    private void ClearDetail()
    {
        _currentStatement = null;
        _currentAgreement = null;
        TxtEstudianteDetalle.Text = "Seleccione un estudiante";
        TxtResumenDetalle.Text = "Aquí aparecerá su estado de cuenta.";
        TxtRiesgoDetalle.Text = "SIN SELECCIÓN";
        GridMovimientos.ItemsSource = null;
        GridFacturas.ItemsSource = null;
        GridCuotasCredito.ItemsSource = null;
        GridGestiones.ItemsSource = null;
        GridAcuerdos.ItemsSource = null;
        GridCuotasAcuerdo.ItemsSource = null;
        CmbFacturaGestion.ItemsSource = null;
        CmbFacturaAcuerdo.ItemsSource = null;
    }

    private void ResetManagementForm()
    {
        CmbFacturaGestion.SelectedIndex = -1;
        CmbTipoContacto.SelectedIndex = 0;
        CmbResultadoGestion.SelectedIndex = 0;
        DpCompromiso.SelectedDate = null;
        DpProximaGestion.SelectedDate = null;
        TxtMontoCompromiso.Clear();
        TxtObservacionGestion.Clear();
    }

    private void ResetAgreementForm()
    {
        // Restores the agreement defaults: the third frequency item, three installments, and a
        // first installment a week ahead.
        CmbFrecuencia.SelectedIndex = 2;
        TxtCantidadCuotas.Text = "3";
        DpPrimeraCuota.SelectedDate = DateTime.Today.AddDays(7);
        TxtObservacionAcuerdo.Clear();
    }

    private static decimal? ParseOptionalDecimal(string? value)
    {
        // Blank input means no promised amount; unparsable input throws, and the caller's catch
        // reports it.
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The current culture without group separators is tried first, then the invariant culture,
        // then the current culture with group separators, so a dot decimal typed under a
        // comma-decimal culture is not read as a group separator.
        if (decimal.TryParse(value, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var parsed) ||
            decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out parsed) ||
            decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed))
            return parsed;

        throw new InvalidOperationException("El monto del compromiso no tiene un formato válido.");
    }

    private static string ComboText(ComboBox combo, string fallback)
    {
        // Only ComboBoxItem entries are read. Another item type, no selection or blank content all
        // yield the fallback.
        var selected = combo.SelectedItem as ComboBoxItem;
        var text = selected?.Content?.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    private static string EmptyAsNotRegistered(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "No registrado" : value;

    /// <summary>
    /// Uses the current culture's N2 format, so 1234.5 becomes "RD$ 1,234.50" where commas group
    /// digits.
    /// </summary>
    private static string Money(decimal value) => $"RD$ {value:N2}";

    private static string SafeName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Every character that is invalid in a file name becomes an underscore, so "A/B" becomes
        // "A_B".
        return string.Concat(value.Select(ch => invalid.Contains(ch) ? '_' : ch));
    }

    /// <summary>
    /// Shows the exception message and, if present, only the first inner exception's message, each
    /// after a blank line.
    /// </summary>
    private static void ShowError(string message, Exception ex) => ModernMessageBox.Show(
        message + "\n\n" + ex.Message + (ex.InnerException is null ? string.Empty : "\n\n" + ex.InnerException.Message),
        "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
}
