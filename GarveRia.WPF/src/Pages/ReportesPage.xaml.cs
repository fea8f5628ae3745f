/*
 * Shows invoices from IAcademicoService in a grid and exports that same in-memory list to CSV or
 * PDF. LoadAsync runs on every Loaded and replaces _facturas, which both export handlers read, so
 * exports reflect the last load rather than a fresh query. The CSV export quotes text fields and
 * writes dates and amounts in invariant culture. The PDF export builds a six-column QuestPDF table
 * through small header and cell helpers.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using GarveRia.Data.Entities;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class ReportesPage : Page
{
    private readonly IAcademicoService _service;
    /// <summary>
    /// Starts empty, so an export before loading writes only the header row.
    /// </summary>
    private List<Factura> _facturas = new();

    public ReportesPage(IAcademicoService service)
    {
        InitializeComponent();
        _service = service;
        // Runs on every Loaded, so invoices are queried again each time the page is shown.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _facturas = await _service.ObtenerFacturasAsync();
        GridData.ItemsSource = _facturas;

        // The List assigned above implements ICollection, so its count is shown.
        if (GridData.ItemsSource is System.Collections.ICollection coll)
            TxtTotal.Text = coll.Count.ToString();
    }

    private void ExportarExcel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exportar reporte financiero",
            Filter = "CSV compatible con Excel (*.csv)|*.csv",
            FileName = $"reporte-financiero-{DateTime.Now:yyyyMMdd}.csv"
        };

        // Cancelling the dialog writes nothing.
        if (dialog.ShowDialog() != true)
            return;

        var sb = new StringBuilder();
        // The column order here must match the order of the values joined below.
        sb.AppendLine("Factura,Fecha,Estudiante,Subtotal,Descuento,Mora,Total,Balance,Estado");

        foreach (var f in _facturas)
        {
            // Text goes through Csv quoting. Numbers and dates use invariant culture, so 1500.5
            // keeps a dot instead of a culture comma that would split the field. The student
            // column falls back to EstudianteId when Estudiante is null.
            sb.AppendLine(string.Join(",",
                Csv(f.NumeroFactura),
                f.Fecha.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Csv(f.Estudiante?.Matricula ?? f.EstudianteId.ToString(CultureInfo.InvariantCulture)),
                f.Subtotal.ToString(CultureInfo.InvariantCulture),
                f.Descuento.ToString(CultureInfo.InvariantCulture),
                f.Mora.ToString(CultureInfo.InvariantCulture),
                f.Total.ToString(CultureInfo.InvariantCulture),
                f.BalancePendiente.ToString(CultureInfo.InvariantCulture),
                Csv(f.Estado)));
        }

        // Encoding.UTF8 writes a byte order mark, which Excel uses to read accented text
        // correctly.
        File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
        ModernMessageBox.Show("Reporte exportado correctamente.", "GARVERIA",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void ExportarPdf_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Exportar reporte financiero PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = $"reporte-financiero-{DateTime.Now:yyyyMMdd}.pdf"
        };

        if (dialog.ShowDialog() != true)
            return;

        // QuestPDF requires a license type to be set before a document is generated.
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Margin(32);
                page.Header().Text("GARVERIA - Reporte financiero").FontSize(18).Bold();
                page.Content().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // Relative widths: the first column gets 1.2 of 6.2 units, about 19
                        // percent, and each of the others gets 1 unit.
                        columns.RelativeColumn(1.2f);
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    // Cells fill the table row by row across the six columns, so each invoice must
                    // add exactly six cells in this header order.
                    Header(table, "Factura");
                    Header(table, "Fecha");
                    Header(table, "Total");
                    Header(table, "Balance");
                    Header(table, "Estado");
                    Header(table, "Estudiante");

                    foreach (var f in _facturas)
                    {
                        Cell(table, f.NumeroFactura);
                        Cell(table, f.Fecha.ToString("dd/MM/yyyy"));
                        // Amounts use the current culture and an RD$ prefix here, unlike the
                        // invariant CSV values.
                        Cell(table, $"RD${f.Total:N2}");
                        Cell(table, $"RD${f.BalancePendiente:N2}");
                        Cell(table, f.Estado);
                        Cell(table, f.Estudiante?.Matricula ?? f.EstudianteId.ToString(CultureInfo.InvariantCulture));
                    }
                });
                page.Footer().AlignRight().Text(DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            });
        }).GeneratePdf(dialog.FileName);

        ModernMessageBox.Show("PDF exportado correctamente.", "GARVERIA",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any embedded quote, so Pago "A" becomes "Pago
    /// ""A""" and commas stay inside one field.
    /// </summary>
    private static string Csv(string value)
        => "\"" + value.Replace("\"", "\"\"") + "\"";

    private static void Header(TableDescriptor table, string text)
        => table.Cell().Background(Colors.Grey.Lighten2).Padding(4).Text(text).Bold();

    private static void Cell(TableDescriptor table, string text)
        => table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).Padding(4).Text(text).FontSize(9);
}
