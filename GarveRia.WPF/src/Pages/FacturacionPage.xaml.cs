/*
 * Shows a filterable list of invoices with overall totals, the detail and payments of the selected
 * invoice, and a PDF export of that detail. The Loaded event and the search and refresh buttons
 * each run CargarAsync, which refills the invoice grid and the summary figures. Selecting a row
 * fetches its detail into _detalleActual, and the export button reads that field. Every service
 * failure is caught and shown through ShowError, so the page stays open.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class FacturacionPage : Page
{
    private readonly IFinanzasService _service;
    private readonly IFinanzasDocumentoService _documentos;
    /// <summary>
    /// Holds the detail currently shown. It is null when no invoice is selected or when no detail
    /// came back, and export refuses to run while it is null.
    /// </summary>
    private FacturaDetalleDto? _detalleActual;

    public FacturacionPage(
        IFinanzasService service,
        IFinanzasDocumentoService documentos)
    {
        InitializeComponent();
        _service = service;
        _documentos = documentos;

        Loaded += async (_, _) => await CargarAsync();
    }

    private async Task CargarAsync()
    {
        try
        {
            var estado = (CmbEstado.SelectedItem as ComboBoxItem)?.Content?.ToString()
                ?? "Todos";

            // The grid is filled before the summary request. If the summary call fails, the grid
            // shows the new rows while the totals keep their old values, and one error is shown.
            GridFacturas.ItemsSource = await _service.BuscarFacturasAsync(
                TxtFiltro.Text,
                estado);
            var resumen = await _service.ObtenerResumenFacturasAsync();
            TxtTotalFacturado.Text = Money(resumen.TotalFacturado);
            TxtTotalCobrado.Text = Money(resumen.TotalCobrado);
            TxtBalance.Text = Money(resumen.BalancePendiente);
            // Counts use culture-aware grouping with no decimals, so 1234 shows as "1,234" under
            // an English culture.
            TxtPendientes.Text = resumen.FacturasPendientes.ToString("N0");
            TxtVencidas.Text = resumen.FacturasVencidas.ToString("N0");
        }
        catch (Exception ex)
        {
            ShowError("No se pudo cargar la facturación.", ex);
        }
    }

    private async void Buscar_Click(object sender, RoutedEventArgs e) => await CargarAsync();

    private async void Actualizar_Click(object sender, RoutedEventArgs e)
    {
        TxtFiltro.Clear();
        // Both filter controls are reset before reloading, so the reload reads the cleared text
        // and the first status entry.
        CmbEstado.SelectedIndex = 0;
        await CargarAsync();
    }

    private async void GridFacturas_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any state without a FacturaListaDto selected, including an empty selection, clears the
        // panel and _detalleActual, which also blocks export.
        if (GridFacturas.SelectedItem is not FacturaListaDto seleccionada)
        {
            _detalleActual = null;
            GridPagosFactura.ItemsSource = null;
            TxtDetalleFactura.Text = "Seleccione una factura para consultar su detalle.";
            return;
        }

        try
        {
            var detalle = await _service.ObtenerFacturaDetalleAsync(seleccionada.FacturaId);
            // A reply for an invoice that is no longer selected is discarded.
            if (!ReferenceEquals(GridFacturas.SelectedItem, seleccionada))
            {
                return;
            }

            _detalleActual = detalle;
            // When the service returns no detail, the panel keeps its previous text and payments.
            // Only _detalleActual is cleared.
            if (_detalleActual is null)
            {
                return;
            }

            var d = _detalleActual;
            TxtDetalleFactura.Text =
                $"{d.NumeroFactura}\n" +
                $"{d.Estudiante} · {d.Matricula}\n" +
                $"Carrera: {d.Carrera}\n" +
                $"Período: {d.Periodo}\n" +
                $"Créditos: {d.TotalCreditos:N0}\n\n" +
                $"Subtotal: {Money(d.Subtotal)}\n" +
                $"Descuento: {Money(d.Descuento)}\n" +
                $"Mora: {Money(d.Mora)}\n" +
                (d.CargoFinanciamiento > 0m
                    ? $"Financiamiento: {Money(d.CargoFinanciamiento)}\n"
                    : string.Empty) +
                $"Total: {Money(d.Total)}\n" +
                $"Pagado: {Money(d.TotalPagado)}\n" +
                $"Balance: {Money(d.BalancePendiente)} · {d.Estado}";

            GridPagosFactura.ItemsSource = d.Pagos;
        }
        catch (Exception ex)
        {
            ShowError("No se pudo abrir el detalle de la factura.", ex);
        }
    }

    private void ExportarFactura_Click(object sender, RoutedEventArgs e)
    {
        if (_detalleActual is null)
        {
            ModernMessageBox.Show(
                "Seleccione una factura antes de exportarla.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The suggested name is built from the invoice number, so "F-0001" becomes
        // "Factura_F-0001.pdf".
        var dialogo = new SaveFileDialog
        {
            Title = "Guardar factura",
            Filter = "Documento PDF (*.pdf)|*.pdf",
            FileName = "Factura_" + _detalleActual.NumeroFactura + ".pdf"
        };

        // ShowDialog returns a nullable bool. A cancel or a closed dialog yields false, and only
        // true continues to the export.
        if (dialogo.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // The PDF is generated synchronously on the UI thread, so the window does not respond
            // until writing finishes. It uses the detail held at click time.
            _documentos.GenerarFacturaPdf(_detalleActual, dialogo.FileName);
            ModernMessageBox.Show(
                "La factura fue exportada correctamente.",
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowError("No se pudo generar la factura PDF.", ex);
        }
    }

    /// <summary>
    /// Two decimals with the current culture's group separators, for example 1234.5 becomes "RD$
    /// 1,234.50" under an English culture.
    /// </summary>
    private static string Money(decimal amount) => $"RD$ {amount:N2}";

    /// <summary>
    /// Appends the exception message and, if present, one level of inner exception message. Deeper
    /// inner exceptions are not shown.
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
