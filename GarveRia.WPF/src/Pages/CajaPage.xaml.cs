/*
 * A WPF page for running a cash session. It opens a session with a starting fund, records
 * movements, counts and closes the session, lists the last three months of sessions, and exports a
 * closed session to PDF. CargarAsync is the central refresh: it asks the finance service for the
 * open session and the history, enables panels by whether a session is open, and fills the summary
 * fields. Opening, adding a movement and closing each call it again after they succeed. Two fields
 * carry state between handlers: _cajaActual, the open session from the last load, and
 * _cajaSeleccionada, which the PDF export reads.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class CajaPage : Page
{
    private readonly IFinanzasService _service;
    private readonly IFinanzasDocumentoService _documentos;
    /// <summary>
    /// Open session as of the last CargarAsync. Null means none is open, which disables the
    /// movement and closing panels and makes CerrarCaja_Click refuse.
    /// </summary>
    private CajaSesionDto? _cajaActual;
    /// <summary>
    /// Session the PDF export uses. It is set by a history row selection, or by a successful close.
    /// </summary>
    private CajaSesionDto? _cajaSeleccionada;

    public CajaPage(
        IFinanzasService service,
        IFinanzasDocumentoService documentos)
    {
        InitializeComponent();
        _service = service;
        _documentos = documentos;
        // WPF raises Loaded each time the page enters the visual tree, so returning to the page
        // reloads it.
        Loaded += async (_, _) => await CargarAsync();
    }

    /// <summary>
    /// Queries the open session, then the history, then the open session's movements, in that
    /// order, and writes every result into the controls.
    /// </summary>
    private async Task CargarAsync()
    {
        try
        {
            _cajaActual = await _service.ObtenerCajaAbiertaAsync();
            // The history window runs from three calendar months before today up to today. From
            // the 15th of a month, for example, it starts on the 15th three months earlier.
            var historial = await _service.ObtenerHistorialCajasAsync(
                DateTime.Today.AddMonths(-3),
                DateTime.Today);
            GridHistorial.ItemsSource = historial;

            // The opening panel and the two session panels are exclusive, so a session can only be
            // opened when none is open, and used only while one is.
            bool hasOpenBox = _cajaActual is not null;
            PanelApertura.IsEnabled = !hasOpenBox;
            PanelMovimiento.IsEnabled = hasOpenBox;
            PanelCierre.IsEnabled = hasOpenBox;

            // With no open session the summary shows zeros and the movements grid is emptied. The
            // method returns before any movement query.
            if (_cajaActual is null)
            {
                TxtEstado.Text = "Cerrada";
                TxtEstado.Foreground = System.Windows.Media.Brushes.Gold;
                TxtFondoInicial.Text = Money(0);
                TxtCobrado.Text = Money(0);
                TxtEsperado.Text = Money(0);
                TxtCantidadPagos.Text = "0";
                TxtResumenCierre.Text =
                    "No existe una caja abierta. Inicie una nueva sesión para registrar pagos y movimientos.";
                GridMovimientos.ItemsSource = null;
                TxtTituloMovimientos.Text = "Movimientos de la caja actual";
                return;
            }

            TxtEstado.Text = $"Abierta #{_cajaActual.CajaSesionId}";
            TxtEstado.Foreground = System.Windows.Media.Brushes.LightGreen;
            // EfectivoEsperado, TotalCobrado and CantidadPagos are shown as the service returns
            // them; nothing is computed here.
            TxtFondoInicial.Text = Money(_cajaActual.MontoInicial);
            TxtCobrado.Text = Money(_cajaActual.TotalCobrado);
            TxtEsperado.Text = Money(_cajaActual.EfectivoEsperado);
            TxtCantidadPagos.Text = _cajaActual.CantidadPagos.ToString("N0");
            TxtResumenCierre.Text =
                $"Apertura: {_cajaActual.FechaApertura:dd/MM/yyyy HH:mm}\n" +
                $"Abierta por: {_cajaActual.AbiertaPor}\n" +
                $"Efectivo esperado: {Money(_cajaActual.EfectivoEsperado)}";
            // The movements grid switches to the open session, replacing anything a history
            // selection had shown.
            GridMovimientos.ItemsSource = await _service
                .ObtenerMovimientosCajaAsync(_cajaActual.CajaSesionId);
            TxtTituloMovimientos.Text =
                $"Movimientos de la caja #{_cajaActual.CajaSesionId}";
        }
        catch (Exception ex)
        {
            // Any failed call lands here, and the controls keep whatever the load had set before
            // the failure.
            ShowError("No se pudo cargar la caja.", ex);
        }
    }

    /// <summary>
    /// CargarAsync catches its own exceptions, so nothing escapes this async void handler.
    /// </summary>
    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        await CargarAsync();
    }

    private async void AbrirCaja_Click(object sender, RoutedEventArgs e)
    {
        // The amount is parsed before any service call. This check does not reject zero or
        // negative values, because NumberStyles.Number allows a sign.
        if (!TryParseAmount(TxtMontoInicial.Text, out decimal montoInicial))
        {
            ModernMessageBox.Show(
                "Escriba un fondo inicial válido.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            await _service.AbrirCajaAsync(new CajaAperturaDto
            {
                MontoInicial = montoInicial,
                Observacion = TxtObservacionApertura.Text
            });

            // Inputs are cleared only after the service succeeds, so a failed attempt keeps them
            // for a retry.
            TxtMontoInicial.Clear();
            TxtObservacionApertura.Clear();
            // The reload runs before the success message, so the panels already show the open
            // session when the message appears.
            await CargarAsync();
            ModernMessageBox.Show(
                "La sesión de caja fue abierta correctamente.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo abrir la caja.", ex);
        }
    }

    private async void RegistrarMovimiento_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParseAmount(TxtMontoMovimiento.Text, out decimal monto))
        {
            ModernMessageBox.Show(
                "Escriba un monto válido.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Tipo and MetodoPago come from the selected ComboBoxItem text. With no selection,
            // they fall back to "Ingreso" and "Efectivo".
            await _service.RegistrarMovimientoCajaAsync(new MovimientoCajaCrearDto
            {
                Tipo = SelectedText(CmbTipoMovimiento, "Ingreso"),
                Monto = monto,
                Concepto = TxtConceptoMovimiento.Text,
                MetodoPago = SelectedText(CmbMetodoMovimiento, "Efectivo"),
                Referencia = TxtReferenciaMovimiento.Text
            });

            TxtMontoMovimiento.Clear();
            TxtConceptoMovimiento.Clear();
            TxtReferenciaMovimiento.Clear();
            CmbTipoMovimiento.SelectedIndex = 0;
            CmbMetodoMovimiento.SelectedIndex = 0;
            await CargarAsync();
        }
        catch (Exception ex)
        {
            ShowError("No se pudo registrar el movimiento.", ex);
        }
    }

    private async void CerrarCaja_Click(object sender, RoutedEventArgs e)
    {
        // This checks the session from the last load, not a fresh query.
        if (_cajaActual is null)
        {
            ModernMessageBox.Show(
                "No existe una caja abierta.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        if (!TryParseAmount(TxtMontoContado.Text, out decimal montoContado))
        {
            ModernMessageBox.Show(
                "Escriba el efectivo contado durante el arqueo.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Counted minus expected: positive is a surplus, negative a shortfall. For example,
        // expected 5,000.00 and counted 4,950.00 gives -50.00.
        decimal diferencia = montoContado - _cajaActual.EfectivoEsperado;
        var confirm = ModernMessageBox.Show(
            $"¿Confirma el cierre de la caja #{_cajaActual.CajaSesionId}?\n\n" +
            $"Esperado: {Money(_cajaActual.EfectivoEsperado)}\n" +
            $"Contado: {Money(montoContado)}\n" +
            $"Diferencia: {Money(diferencia)}",
            "Confirmar cierre de caja",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Any answer other than Yes, including dismissing the dialog, cancels without calling the
        // service.
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The difference in the final message comes from the returned session, not from the
            // preview computed above.
            var cerrada = await _service.CerrarCajaAsync(new CajaCierreDto
            {
                CajaSesionId = _cajaActual.CajaSesionId,
                MontoContado = montoContado,
                Observacion = TxtObservacionCierre.Text
            });

            TxtMontoContado.Clear();
            TxtObservacionCierre.Clear();
            await CargarAsync();
            // The session returned by the close is kept as the selection, and the message below
            // reads its Diferencia. It is set after the reload, whose new history list clears any
            // row selected before and with it _cajaSeleccionada.
            _cajaSeleccionada = cerrada;
            ModernMessageBox.Show(
                "Caja cerrada correctamente.\n\n" +
                $"Diferencia registrada: {Money(cerrada.Diferencia)}",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo cerrar la caja.", ex);
        }
    }

    private async void GridHistorial_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // The selection becomes null when the history list is replaced. The movements grid is then
        // left as it was.
        _cajaSeleccionada = GridHistorial.SelectedItem as CajaSesionDto;
        if (_cajaSeleccionada is null)
        {
            return;
        }

        // Captured before the await, so the check below can tell whether a newer row was selected
        // while the query ran.
        var seleccionada = _cajaSeleccionada;
        try
        {
            var movimientos = await _service
                .ObtenerMovimientosCajaAsync(seleccionada.CajaSesionId);
            // A reply for a session that is no longer selected is discarded.
            if (!ReferenceEquals(_cajaSeleccionada, seleccionada))
            {
                return;
            }

            GridMovimientos.ItemsSource = movimientos;
            TxtTituloMovimientos.Text =
                $"Movimientos de la caja #{_cajaSeleccionada.CajaSesionId} · {_cajaSeleccionada.Estado}";
        }
        catch (Exception ex)
        {
            ShowError("No se pudieron cargar los movimientos seleccionados.", ex);
        }
    }

    private async void ImprimirCierre_Click(object sender, RoutedEventArgs e)
    {
        // Snapshot taken before the dialog and the await, so a selection change meanwhile does not
        // switch the report's session.
        var target = _cajaSeleccionada;
        // Only a session whose Estado string equals "Cerrada" passes.
        if (target is null || target.Estado != "Cerrada")
        {
            ModernMessageBox.Show(
                "Seleccione una caja cerrada en el historial.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Guardar reporte de cierre",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName = $"Cierre_Caja_{target.CajaSesionId}_{target.FechaApertura:yyyyMMdd}.pdf"
        };

        // ShowDialog returns a nullable bool. Both false and null mean the user cancelled.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Movements are fetched again for the target, because the grid may be showing a
            // different session.
            var movimientos = await _service.ObtenerMovimientosCajaAsync(target.CajaSesionId);
            // This call is synchronous and runs on the UI thread after the await, so the page
            // waits while the PDF is written.
            _documentos.GenerarCierreCajaPdf(target, movimientos, dialog.FileName);
            ModernMessageBox.Show(
                "El reporte de cierre fue generado correctamente.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo generar el reporte de cierre.", ex);
        }
    }

    /// <summary>
    /// With a comma-decimal culture, "1234.56" fails the first try and the invariant try reads
    /// 1234.56, while "1.234,56" fails the first two and the third reads 1234.56. With a
    /// dot-decimal culture, "1,234.56" is read by the invariant try.
    /// </summary>
    private static bool TryParseAmount(string text, out decimal amount)
    {
        // Current culture without group separators is tried first, then invariant, then current
        // culture with group separators, so a dot decimal under a comma-decimal culture is not
        // read as a group separator. NumberStyles.Number allows a sign but no currency symbol,
        // and blank text fails all three, which the callers show as a warning.
        return decimal.TryParse(
                   text.Trim(),
                   NumberStyles.Number & ~NumberStyles.AllowThousands,
                   CultureInfo.CurrentCulture,
                   out amount)
               || decimal.TryParse(
                   text.Trim(),
                   NumberStyles.Number,
                   CultureInfo.InvariantCulture,
                   out amount)
               || decimal.TryParse(
                   text.Trim(),
                   NumberStyles.Number,
                   CultureInfo.CurrentCulture,
                   out amount);
    }

    private static string SelectedText(ComboBox comboBox, string defaultValue)
    {
        // Only ComboBoxItem entries are read. Any other item type, a null item or null content
        // yields the default.
        return (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? defaultValue;
    }

    private static string Money(decimal amount)
    {
        // Formats with two decimals and current-culture grouping after a fixed "RD$ " prefix; for
        // example, 1234.5 gives "RD$ 1,234.50" under a comma-grouping culture.
        return $"RD$ {amount:N2}";
    }

    private static void ShowError(string message, Exception ex)
    {
        // Shows the message, the exception text, and the first inner exception's text if there is
        // one. Deeper inner exceptions are not shown.
        ModernMessageBox.Show(
            message + "\n\n" + ex.Message +
            (ex.InnerException is null ? string.Empty : "\n\n" + ex.InnerException.Message),
            "GARVERIA",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }
}
