/*
 * Drives a WPF page for collecting payments on invoices, printing receipts as PDF and voiding
 * payments through an IFinanzasService and an IFinanzasDocumentoService. On every Loaded event,
 * CargarAsync fills the pending-invoice grid, the payments of the last 30 days, the summary totals
 * and the cash-session status, and it enables registering only while a session is open. Selecting
 * an invoice stores it in _facturaSeleccionada and prefills the amount, which RegistrarPago_Click
 * then parses and submits. After a successful payment or void, the page reloads everything so the
 * grids and totals reflect the new balances.
 */
using System.Globalization;
using System.Windows;
using Microsoft.Win32;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

/// <summary>
/// Cobro de facturas, recibos y anulación administrada de pagos.
/// </summary>
public partial class PagosPage : System.Windows.Controls.Page
{
    private readonly IFinanzasService _service;
    private readonly IFinanzasDocumentoService _documentos;
    /// <summary>
    /// The invoice currently picked in GridFacturas; set by the selection handler, read by
    /// RegistrarPago_Click and reset by LimpiarFormulario.
    /// </summary>
    private FacturaListaDto? _facturaSeleccionada;

    public PagosPage(IFinanzasService service, IFinanzasDocumentoService documentos)
    {
        InitializeComponent();
        _service = service;
        _documentos = documentos;
        // Reloads every time the page raises Loaded, so returning to the page refreshes its data.
        Loaded += async (_, _) => await CargarAsync();
    }
    private async Task CargarAsync()
    {
        try
        {
            await CargarFacturasAsync();
            GridPagos.ItemsSource = await _service.BuscarPagosAsync(null, DateTime.Today.AddDays(-30), DateTime.Today, null);

            var resumen = await _service.ObtenerResumenPagosAsync();
            TxtCobradoHoy.Text = Money(resumen.CobradoHoy);
            TxtPagosHoy.Text = resumen.PagosHoy.ToString("N0");
            TxtTotalCobrado.Text = Money(resumen.TotalCobrado);
            TxtAnulados.Text = resumen.PagosAnulados.ToString("N0");

            var caja = await _service.ObtenerCajaAbiertaAsync();
            TxtCajaEstado.Text = caja == null
                ? "Caja cerrada · abra una sesión para cobrar"
                : $"Caja #{caja.CajaSesionId} abierta desde {caja.FechaApertura:HH:mm}";
            TxtCajaEstado.Foreground = caja == null
                ? System.Windows.Media.Brushes.Gold
                : System.Windows.Media.Brushes.LightGreen;
            // Payments can only be submitted while the service reports an open cash session.
            BtnRegistrar.IsEnabled = caja != null;
        }
        catch (Exception ex)
        {
            ShowError("No se pudo cargar el módulo de pagos.", ex);
        }
    }

    private async Task CargarFacturasAsync()
    {
        var resultados = await _service.BuscarFacturasAsync(TxtBuscarFactura.Text, "Todos");
        // Only invoices that still owe money and are not voided are listed, newest first.
        GridFacturas.ItemsSource = resultados
            .Where(x => x.BalancePendiente > 0 && x.Estado != "Anulada")
            .OrderByDescending(x => x.Fecha)
            .ToList();
    }

    private async void Actualizar_Click(object sender, RoutedEventArgs e) => await CargarAsync();

    private async void BuscarFacturas_Click(object sender, RoutedEventArgs e) => await CargarFacturasAsync();

    private void GridFacturas_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _facturaSeleccionada = GridFacturas.SelectedItem as FacturaListaDto;
        if (_facturaSeleccionada == null)
        {
            TxtFacturaSeleccionada.Text = "Seleccione una factura pendiente";
            TxtMonto.Clear();
            return;
        }

        TxtFacturaSeleccionada.Text = $"{_facturaSeleccionada.NumeroFactura}\n{_facturaSeleccionada.Estudiante} · {_facturaSeleccionada.Matricula}\n" +
                                      $"Balance pendiente: {Money(_facturaSeleccionada.BalancePendiente)}";
        // Prefills the full pending balance, e.g. 1500.5 becomes "1500.50" with the current
        // culture's decimal separator, so the user can pay in full or edit it down.
        TxtMonto.Text = _facturaSeleccionada.BalancePendiente.ToString("0.00", CultureInfo.CurrentCulture);
    }
    private async void RegistrarPago_Click(object sender, RoutedEventArgs e)
    {
        if (_facturaSeleccionada == null)
        {
            GarveRia.WPF.UI.ModernMessageBox.Show("Seleccione una factura pendiente.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Tries three parses in order: current culture without group separators, then invariant,
        // then current culture with group separators. In a culture whose decimal separator is a
        // comma, "1500,50" succeeds on the first try, while "1500.50" fails there and is read by
        // the invariant parse as 1500.50 instead of having the period treated as a group
        // separator.
        if (!decimal.TryParse(TxtMonto.Text.Trim(), NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var monto) &&
            !decimal.TryParse(TxtMonto.Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out monto) &&
            !decimal.TryParse(TxtMonto.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out monto))
        {
            GarveRia.WPF.UI.ModernMessageBox.Show("Escriba un monto válido.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Falls back to "Efectivo" when no ComboBoxItem is selected.
        var metodo = (CmbMetodo.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Efectivo";
        try
        {
            // Disables the button while the request is pending so a second click cannot submit the
            // same payment twice.
            BtnRegistrar.IsEnabled = false;
            var result = await _service.RegistrarPagoAsync(new PagoRegistrarDto
            {
                FacturaId = _facturaSeleccionada.FacturaId,
                Monto = monto,
                TipoPago = metodo,
                Referencia = TxtReferencia.Text,
                Observacion = TxtObservacion.Text
            });

            GarveRia.WPF.UI.ModernMessageBox.Show(
                $"Pago registrado correctamente.\n\nRecibo: {result.NumeroRecibo}\nMonto: {Money(result.Monto)}\nNuevo balance: {Money(result.NuevoBalance)}",
                "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);

            // The form is cleared before reloading, so the paid invoice is no longer selected when
            // the grid is rebound.
            LimpiarFormulario();
            await CargarAsync();
        }
        catch (Exception ex)
        {
            ShowError("No se pudo registrar el pago.", ex);
        }
        finally
        {
            BtnRegistrar.IsEnabled = true;
        }
    }
    private async void AnularPago_Click(object sender, RoutedEventArgs e)
    {
        // Voiding works on the row selected in the payments grid, not on the selected invoice.
        if (GridPagos.SelectedItem is not PagoListaDto pago)
        {
            GarveRia.WPF.UI.ModernMessageBox.Show("Seleccione el pago que desea anular.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (pago.Estado == "Anulado")
        {
            GarveRia.WPF.UI.ModernMessageBox.Show("El pago seleccionado ya está anulado.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var motivo = TxtMotivoAnulacion.Text.Trim();
        // The reason is trimmed first, so whitespace does not count toward the five-character
        // minimum.
        if (motivo.Length < 5)
        {
            GarveRia.WPF.UI.ModernMessageBox.Show("Escriba un motivo de anulación de al menos 5 caracteres.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            TxtMotivoAnulacion.Focus();
            return;
        }

        // Anything other than an explicit Yes cancels the void.
        if (GarveRia.WPF.UI.ModernMessageBox.Show(
                $"¿Confirma la anulación del recibo {pago.NumeroRecibo} por {Money(pago.Monto)}?\n\nLa operación quedará registrada y no eliminará el pago.",
                "Confirmar anulación", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            // The void is applied first, then the reason box is cleared and the data is reloaded,
            // so the success message appears over refreshed balances.
            await _service.AnularPagoAsync(pago.PagoId, motivo);
            TxtMotivoAnulacion.Clear();
            await CargarAsync();
            GarveRia.WPF.UI.ModernMessageBox.Show("El pago fue anulado y el balance de la factura fue restaurado.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo anular el pago.", ex);
        }
    }

    private async void ImprimirRecibo_Click(object sender, RoutedEventArgs e)
    {
        if (GridPagos.SelectedItem is not PagoListaDto payment)
        {
            GarveRia.WPF.UI.ModernMessageBox.Show("Seleccione un pago para generar el recibo.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The receipt only carries the invoice number, so the invoice is looked up by that
            // number and only an exact match is used to obtain its FacturaId.
            var facturas = await _service.BuscarFacturasAsync(payment.NumeroFactura, "Todos");
            var factura = facturas.FirstOrDefault(x => x.NumeroFactura == payment.NumeroFactura);
            if (factura == null)
            {
                GarveRia.WPF.UI.ModernMessageBox.Show("No se encontró la factura asociada al recibo.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The detail lookup can also come back empty, and that case shows the same warning as
            // a missing invoice.
            var detail = await _service.ObtenerFacturaDetalleAsync(factura.FacturaId);
            if (detail == null)
            {
                GarveRia.WPF.UI.ModernMessageBox.Show("No se encontró la factura asociada al recibo.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var output = new SaveFileDialog
            {
                Title = "Guardar recibo",
                Filter = "Documento PDF (*.pdf)|*.pdf",
                FileName = $"Recibo_{payment.NumeroRecibo}.pdf"
            };
            // Closing or cancelling the save dialog ends the operation silently.
            if (output.ShowDialog() != true)
                return;

            _documentos.GenerarReciboPdf(payment, detail, output.FileName);
            GarveRia.WPF.UI.ModernMessageBox.Show("El recibo fue generado correctamente.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo generar el recibo PDF.", ex);
        }
    }

    /// <summary>
    /// Returns the payment form to its initial state, including the first payment method.
    /// </summary>
    private void LimpiarFormulario()
    {
        _facturaSeleccionada = null;
        GridFacturas.SelectedItem = null;
        TxtFacturaSeleccionada.Text = "Seleccione una factura pendiente";
        TxtMonto.Clear();
        TxtReferencia.Clear();
        TxtObservacion.Clear();
        CmbMetodo.SelectedIndex = 0;
    }

    /// <summary>
    /// Formats with the current culture's N2 pattern, e.g. 1234.5 becomes "RD$ 1,234.50" where the
    /// comma is the group separator.
    /// </summary>
    private static string Money(decimal amount) => $"RD$ {amount:N2}";

    /// <summary>
    /// Appends the exception message and, if present, the message of its immediate inner exception;
    /// deeper inner exceptions are not shown.
    /// </summary>
    private static void ShowError(string message, Exception ex) =>
        GarveRia.WPF.UI.ModernMessageBox.Show($"{message}\n\n{ex.Message}{(ex.InnerException == null ? string.Empty : "\n\n" + ex.InnerException.Message)}", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
}
