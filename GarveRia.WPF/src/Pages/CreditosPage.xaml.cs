/*
 * Runs the student-credit screen: it lists credits filtered by text and state, shows portfolio
 * totals, and lets the user create a request, approve, reject or cancel a credit, record or void
 * payments, and export a contract or an amortization table as PDF. `CargarAsync` refills the grid
 * and totals, and it can reselect a credit by id. Selecting a row fetches that credit's detail
 * into `_detalleActual`, and `MostrarDetalle` renders it and enables the buttons allowed for its
 * state. Each action handler reads `_detalleActual`, calls the service, then reloads with the same
 * id so the detail is fetched again. Failures go to `ShowError`.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class CreditosPage : Page
{
    private readonly ICreditoService _service;
    private readonly ICreditoDocumentoService _documentos;
    /// <summary>
    /// Detail of the selected credit. Null means nothing is shown, and every action handler returns
    /// early in that case.
    /// </summary>
    private CreditoDetalleDto? _detalleActual;

    public CreditosPage(ICreditoService service, ICreditoDocumentoService documentos)
    {
        InitializeComponent();

        _service = service;
        _documentos = documentos;
        // Starts the first-installment date one month from today.
        DpPrimeraCuota.SelectedDate = DateTime.Today.AddMonths(1);

        // The first load waits for the page's Loaded event. CargarAsync catches its own
        // exceptions, so this async lambda does not fault.
        Loaded += async (_, _) => await CargarAsync();
    }

    /// <summary>
    /// Passing an id reselects that credit after the reload. The grid's selection change then
    /// fetches its detail again.
    /// </summary>
    private async Task CargarAsync(int? seleccionarCreditoId = null)
    {
        try
        {
            var estado = SelectedText(CmbEstado, "Todos");
            var credits = await _service.BuscarCreditosAsync(TxtFiltro.Text, estado);

            GridCreditos.ItemsSource = credits;
            CmbFactura.ItemsSource = await _service.ObtenerFacturasDisponiblesAsync(null);

            var resumen = await _service.ObtenerResumenAsync();
            TxtSolicitudes.Text = resumen.SolicitudesPendientes.ToString("N0");
            TxtActivos.Text = resumen.CreditosActivos.ToString("N0");
            TxtEnMora.Text = resumen.CreditosEnMora.ToString("N0");
            TxtCartera.Text = Money(resumen.CarteraPendiente);
            TxtMora.Text = Money(resumen.MoraPendiente);

            // The row is reselected only if the credit is still in the filtered results. Otherwise
            // no row is selected and the detail panel is not refilled.
            if (seleccionarCreditoId.HasValue)
            {
                var fila = credits.FirstOrDefault(x => x.CreditoEstudiantilId == seleccionarCreditoId.Value);

                if (fila is not null)
                {
                    GridCreditos.SelectedItem = fila;
                    GridCreditos.ScrollIntoView(fila);
                }
            }
        }
        catch (Exception ex)
        {
            ShowError("No se pudo cargar el módulo de créditos.", ex);
        }
    }

    private async void Buscar_Click(object sender, RoutedEventArgs e)
    {
        await CargarAsync();
    }

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        // Both filters are reset before reloading, so the credit shown before has a chance to
        // appear again and be reselected.
        TxtFiltro.Clear();
        CmbEstado.SelectedIndex = 0;

        // The id is read before the reload starts. Null just reloads without selecting anything.
        await CargarAsync(_detalleActual?.CreditoEstudiantilId);
    }

    private async void CrearSolicitud_Click(object sender, RoutedEventArgs e)
    {
        if (CmbFactura.SelectedItem is not CreditoFacturaDisponibleDto factura)
        {
            ModernMessageBox.Show(
                "Seleccione una factura con balance pendiente.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        // Plazo must be an integer and both rates must parse as decimals. No range is checked
        // here, so zero or negative values go on to the service.
        if (!int.TryParse(TxtPlazo.Text.Trim(), out var plazo)
            || !TryParseDecimal(TxtTasaInteres.Text, out var tasaInteres)
            || !TryParseDecimal(TxtTasaMora.Text, out var tasaMora)
            || DpPrimeraCuota.SelectedDate is null)
        {
            ModernMessageBox.Show(
                "Revise el plazo, las tasas y la fecha de la primera cuota.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        try
        {
            var created = await _service.CrearSolicitudAsync(new CreditoSolicitudCrearDto
            {
                FacturaId = factura.FacturaId,
                PlazoMeses = plazo,
                TasaInteresAnual = tasaInteres,
                TasaMoraMensual = tasaMora,
                FechaPrimeraCuota = DpPrimeraCuota.SelectedDate.Value,
                Observaciones = TxtObservaciones.Text
            });

            // Only the notes and the invoice choice are cleared after success. The term, the rates
            // and the date stay for the next request.
            TxtObservaciones.Clear();
            CmbFactura.SelectedIndex = -1;

            // Reloads and selects the new credit so its detail opens at once.
            await CargarAsync(created.CreditoEstudiantilId);

            ModernMessageBox.Show(
                $"Solicitud {created.NumeroCredito} creada correctamente.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo crear la solicitud de crédito.", ex);
        }
    }

    /// <summary>
    /// Runs on every selection change, including when the selection becomes empty after the grid's
    /// items are replaced. In that case the detail panel is cleared.
    /// </summary>
    private async void GridCreditos_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (GridCreditos.SelectedItem is not CreditoListaDto credito)
        {
            LimpiarDetalle();
            return;
        }

        try
        {
            var detalle = await _service.ObtenerDetalleAsync(credito.CreditoEstudiantilId);

            // The user may pick another row while the detail is loading. This check drops the late
            // result so an older request cannot overwrite the detail of the newer selection.
            if (!ReferenceEquals(GridCreditos.SelectedItem, credito))
            {
                return;
            }

            _detalleActual = detalle;
            MostrarDetalle();
        }
        catch (Exception ex)
        {
            ShowError("No se pudo abrir el expediente del crédito.", ex);
        }
    }

    private void MostrarDetalle()
    {
        if (_detalleActual is null)
        {
            LimpiarDetalle();
            return;
        }

        var d = _detalleActual;

        // Amounts go through Money. The rate is shown with two decimals and the date as
        // day/month/year.
        TxtDetalle.Text =
            $"{d.NumeroCredito} · {d.Estado}\n" +
            $"{d.Estudiante} · {d.Matricula}\n" +
            $"Carrera: {d.Carrera}\n" +
            $"Factura: {d.NumeroFactura}\n\n" +
            $"Capital financiado: {Money(d.MontoFinanciado)}\n" +
            $"Interés total: {Money(d.InteresTotal)} · Tasa {d.TasaInteresAnual:N2}%\n" +
            $"Plazo: {d.PlazoMeses} meses · Cuota: {Money(d.CuotaMensual)}\n" +
            $"Saldo actual: {Money(d.SaldoPendiente)}\n" +
            $"Mora pendiente: {Money(d.MoraPendiente)}\n" +
            $"Primera cuota: {d.FechaPrimeraCuota:dd/MM/yyyy}";

        GridCuotas.ItemsSource = d.Cuotas;
        GridPagos.ItemsSource = d.Pagos;

        // Approve and reject apply only to "Solicitado". Cancel applies to "Solicitado", "Activo"
        // and "Mora", and payments only to "Activo" and "Mora". The states are compared as exact
        // strings.
        BtnAprobar.IsEnabled = d.Estado == "Solicitado";
        BtnRechazar.IsEnabled = d.Estado == "Solicitado";
        BtnCancelar.IsEnabled = d.Estado is "Solicitado" or "Activo" or "Mora";
        BtnRegistrarPago.IsEnabled = d.Estado is "Activo" or "Mora";
        // The contract and table exports need at least one installment in the detail.
        BtnContrato.IsEnabled = d.Cuotas.Count > 0;
        BtnTabla.IsEnabled = d.Cuotas.Count > 0;
        // Void is enabled if any payment is "Aplicado". AnularPago_Click still checks the specific
        // payment that is selected.
        BtnAnularPago.IsEnabled = d.Pagos.Any(x => x.Estado == "Aplicado");
    }

    private async void Aprobar_Click(object sender, RoutedEventArgs e)
    {
        if (_detalleActual is null)
        {
            return;
        }

        var confirmar = ModernMessageBox.Show(
            $"¿Aprobar {_detalleActual.NumeroCredito} y generar {_detalleActual.PlazoMeses} cuotas?",
            "Confirmar aprobación",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmar != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The id is captured before the awaits. The reload can clear or replace
            // `_detalleActual` through the selection events.
            var id = _detalleActual.CreditoEstudiantilId;
            await _service.AprobarAsync(id);
            await CargarAsync(id);

            ModernMessageBox.Show(
                "El crédito fue aprobado y la tabla de amortización quedó generada.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo aprobar el crédito.", ex);
        }
    }

    private async void Rechazar_Click(object sender, RoutedEventArgs e)
    {
        if (_detalleActual is null)
        {
            return;
        }

        // Rejection has no confirmation step. The reason comes from TxtMotivo, which reject,
        // cancel and void-payment share and each clears on success.
        try
        {
            var id = _detalleActual.CreditoEstudiantilId;
            await _service.RechazarAsync(id, TxtMotivo.Text);
            TxtMotivo.Clear();
            await CargarAsync(id);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo rechazar la solicitud.", ex);
        }
    }

    private async void Cancelar_Click(object sender, RoutedEventArgs e)
    {
        if (_detalleActual is null)
        {
            return;
        }

        var confirmar = ModernMessageBox.Show(
            "¿Confirma la cancelación del crédito seleccionado?",
            "GARVERIA",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmar != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var id = _detalleActual.CreditoEstudiantilId;
            await _service.CancelarAsync(id, TxtMotivo.Text);
            TxtMotivo.Clear();
            await CargarAsync(id);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo cancelar el crédito.", ex);
        }
    }

    private async void RegistrarPago_Click(object sender, RoutedEventArgs e)
    {
        if (_detalleActual is null)
        {
            return;
        }

        // The amount must parse, but its sign and size are not checked here.
        if (!TryParseDecimal(TxtMontoPago.Text, out var monto))
        {
            ModernMessageBox.Show(
                "Escriba un monto de pago válido.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        try
        {
            var id = _detalleActual.CreditoEstudiantilId;

            // The payment method is the selected combo text, or "Efectivo" if nothing is selected.
            var result = await _service.RegistrarPagoAsync(new CreditoPagoRegistrarDto
            {
                CreditoEstudiantilId = id,
                Monto = monto,
                TipoPago = SelectedText(CmbMetodoPago, "Efectivo"),
                Referencia = TxtReferenciaPago.Text,
                Observacion = TxtObservacionPago.Text
            });

            TxtMontoPago.Clear();
            TxtReferenciaPago.Clear();
            TxtObservacionPago.Clear();
            // Resets the payment form after success. It is left filled on failure so the user can
            // correct it.
            CmbMetodoPago.SelectedIndex = 0;

            await CargarAsync(id);

            ModernMessageBox.Show(
                $"Pago {result.NumeroRecibo} registrado.\nNuevo saldo: {Money(result.NuevoSaldo)}",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo registrar el pago del crédito.", ex);
        }
    }

    private async void AnularPago_Click(object sender, RoutedEventArgs e)
    {
        // Voiding needs both a loaded credit and a payment row selected in GridPagos.
        if (_detalleActual is null
            || GridPagos.SelectedItem is not CreditoPagoDto pago)
        {
            ModernMessageBox.Show(
                "Seleccione un pago aplicado.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        // Needed because the button is enabled when any payment is applied, even if the selected
        // payment is already voided.
        if (pago.Estado != "Aplicado")
        {
            ModernMessageBox.Show(
                "El pago seleccionado ya está anulado.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        var confirmar = ModernMessageBox.Show(
            $"¿Anular el recibo {pago.NumeroRecibo}?",
            "GARVERIA",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmar != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            var id = _detalleActual.CreditoEstudiantilId;
            // The payment is voided by its own PagoId. The credit id is used only for the reload
            // that follows.
            await _service.AnularPagoAsync(pago.PagoId, TxtMotivo.Text);
            TxtMotivo.Clear();
            await CargarAsync(id);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo anular el pago del crédito.", ex);
        }
    }

    /// <summary>
    /// Builds the PDF from the cached `_detalleActual` without fetching it again. It runs
    /// synchronously on the UI thread.
    /// </summary>
    private void Contrato_Click(object sender, RoutedEventArgs e)
    {
        if (_detalleActual is null)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar contrato de financiamiento",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName = $"Contrato_{_detalleActual.NumeroCredito}.pdf"
        };

        // ShowDialog returns a nullable bool, so both cancel and null end the handler here.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            _documentos.GenerarContratoPdf(_detalleActual, dialog.FileName);

            ModernMessageBox.Show(
                "Contrato generado correctamente.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo generar el contrato.", ex);
        }
    }

    private void Tabla_Click(object sender, RoutedEventArgs e)
    {
        if (_detalleActual is null)
        {
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar tabla de amortización",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName = $"Amortizacion_{_detalleActual.NumeroCredito}.pdf"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Like the contract export, it uses the detail already loaded. The output path is the
            // one chosen in the dialog.
            _documentos.GenerarTablaAmortizacionPdf(_detalleActual, dialog.FileName);

            ModernMessageBox.Show(
                "Tabla de amortización generada correctamente.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo generar la tabla de amortización.", ex);
        }
    }

    /// <summary>
    /// Puts the panel back in its no-selection state. Clearing `_detalleActual` also makes every
    /// action handler return early.
    /// </summary>
    private void LimpiarDetalle()
    {
        _detalleActual = null;
        TxtDetalle.Text = "Seleccione un crédito para consultar su expediente.";
        GridCuotas.ItemsSource = null;
        GridPagos.ItemsSource = null;

        BtnAprobar.IsEnabled = false;
        BtnRechazar.IsEnabled = false;
        BtnCancelar.IsEnabled = false;
        BtnRegistrarPago.IsEnabled = false;
        BtnContrato.IsEnabled = false;
        BtnTabla.IsEnabled = false;
        BtnAnularPago.IsEnabled = false;
    }

    /// <summary>
    /// Reads the text with the user's culture first, without thousands separators, then with the
    /// invariant culture (dot as the decimal mark), then with the user's culture and its thousands
    /// separators. So a dot decimal typed under a comma-decimal culture is not read as a thousands
    /// separator. Surrounding spaces are trimmed. NumberStyles.Number allows a sign, so negative
    /// or zero amounts get through and are left for the service to reject.
    /// </summary>
    private static bool TryParseDecimal(string text, out decimal value)
    {
        // Example: under a dot-decimal culture, "1,250.75" fails the first attempt because
        // separators are not allowed, and the invariant attempt gives 1250.75. Under a
        // comma-decimal culture, "1,5" gives 1.5 on the first attempt.
        return decimal.TryParse(text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
            || decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out value)
            || decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Returns the content of a ComboBoxItem. If nothing is selected, or the item is not a
    /// ComboBoxItem, or it has no content, the default is returned.
    /// </summary>
    private static string SelectedText(ComboBox comboBox, string defaultValue)
    {
        return (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? defaultValue;
    }

    private static string Money(decimal amount)
    {
        // Uses the current culture's separators. Under a dot-decimal culture, 1234.5 shows as "RD$
        // 1,234.50".
        return $"RD$ {amount:N2}";
    }

    /// <summary>
    /// Adds the exception message and one level of inner-exception message. Deeper inner exceptions
    /// are not shown.
    /// </summary>
    private static void ShowError(string message, Exception ex)
    {
        ModernMessageBox.Show(
            message + "\n\n" + ex.Message +
            (ex.InnerException == null ? string.Empty : "\n\n" + ex.InnerException.Message),
            "GARVERIA",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
