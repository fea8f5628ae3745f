/*
 * Builds two PDF files with QuestPDF from one CreditoDetalleDto: a portrait A4 financing contract
 * and a landscape A4 amortization table. Both public methods follow the same order: reject a null
 * credit, validate the path and create its folder, set the library license, then compose the page
 * and write it with GeneratePdf. The page layout draws on shared static helpers for the header,
 * footer, bordered cards, table cells and RD$ money text. The header stamps the local time of
 * rendering, so two runs of the same credit never yield identical files.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed class CreditoDocumentoService : ICreditoDocumentoService
{
    public void GenerarContratoPdf(CreditoDetalleDto credito, string rutaArchivo)
    {
        // The null check runs before PrepararRuta, so a missing credit fails before any directory
        // is created.
        ArgumentNullException.ThrowIfNull(credito);
        PrepararRuta(rutaArchivo);
        // QuestPDF.Settings.License is a process-wide static, so assigning it on every call simply
        // repeats the same value before GeneratePdf renders.
        QuestPDF.Settings.License = LicenseType.Community;

        Document.Create(document =>
        {
            document.Page(page =>
            {
                ConfigurarPagina(page);
                page.Header().Element(container => Encabezado(container, "Contrato de financiamiento estudiantil", credito.NumeroCredito));
                page.Content().PaddingVertical(18).Column(content =>
                {
                    content.Spacing(13);
                    // Tarjeta returns the bordered, padded container, and the Column is placed
                    // inside that border.
                    content.Item().Element(Tarjeta).Column(block =>
                    {
                        block.Spacing(4);
                        block.Item().Text("DATOS DEL ESTUDIANTE").FontSize(9).SemiBold().FontColor(Colors.Grey.Darken1);
                        block.Item().Text(credito.Estudiante).FontSize(14).SemiBold();
                        block.Item().Text($"Matrícula: {credito.Matricula}");
                        block.Item().Text($"Documento: {credito.Documento}");
                        block.Item().Text($"Carrera: {credito.Carrera}");
                        block.Item().Text($"Factura financiada: {credito.NumeroFactura}");
                    });

                    content.Item().Text("Condiciones financieras").FontSize(13).SemiBold();
                    // Fila always adds exactly two cells, so with these two equal-width columns
                    // each call fills one full row.
                    content.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn();
                            columns.RelativeColumn();
                        });

                        Fila(table, "Capital financiado", Dinero(credito.MontoFinanciado));
                        Fila(table, "Interés total", Dinero(credito.InteresTotal));
                        Fila(table, "Monto total del crédito", Dinero(credito.MontoTotalCredito));
                        Fila(table, "Plazo", $"{credito.PlazoMeses} meses");
                        // N2 uses the current culture and prints the stored rate as is, e.g. 12.5
                        // becomes "12.50 %"; nothing converts a fraction to a percentage here.
                        Fila(table, "Tasa anual", $"{credito.TasaInteresAnual:N2} %");
                        Fila(table, "Mora mensual", $"{credito.TasaMoraMensual:N2} %");
                        // In a .NET custom format the "/" is replaced by the current culture's
                        // date separator.
                        Fila(table, "Primera cuota", credito.FechaPrimeraCuota.ToString("dd/MM/yyyy"));
                        Fila(table, "Cuota estimada", Dinero(credito.CuotaMensual));
                    });

                    content.Item().Text("Declaraciones").FontSize(13).SemiBold();
                    content.Item().Text(
                        "El estudiante declara haber recibido la información completa sobre el capital financiado, la tasa de interés, el plazo, las fechas de vencimiento y los cargos por mora. " +
                        "Los pagos serán aplicados primero a la mora vencida, luego a los intereses y finalmente al capital, conforme a la tabla de amortización emitida por GARVERIA.");
                    content.Item().Text(
                        "El incumplimiento de una cuota podrá colocar el crédito en estado de mora. Cualquier modificación, refinanciamiento, cancelación o ajuste deberá quedar autorizado y registrado dentro del sistema para conservar la trazabilidad financiera.");
                    // The observations card appears only when the text has non-whitespace content;
                    // null, empty and blank values are all skipped.
                    if (!string.IsNullOrWhiteSpace(credito.Observaciones))
                        content.Item().Element(Tarjeta).Text($"Observaciones: {credito.Observaciones}");

                    // The top padding leaves room to sign above the two signature lines.
                    content.Item().PaddingTop(28).Element(Firmas);
                });
                page.Footer().Element(PiePagina);
            });
        }).GeneratePdf(rutaArchivo);
    }

    public void GenerarTablaAmortizacionPdf(CreditoDetalleDto credito, string rutaArchivo)
    {
        ArgumentNullException.ThrowIfNull(credito);
        PrepararRuta(rutaArchivo);
        QuestPDF.Settings.License = LicenseType.Community;

        Document.Create(document =>
        {
            document.Page(page =>
            {
                // Landscape is needed to fit nine columns: the eight fixed widths total 638
                // points, and 842 minus 56 for margins minus 638 leaves about 148 points for the
                // relative Estado column.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(9));
                page.Header().Element(container => Encabezado(container, "Tabla de amortización", credito.NumeroCredito));
                page.Content().PaddingVertical(14).Column(content =>
                {
                    content.Spacing(10);
                    content.Item().Row(row =>
                    {
                        row.RelativeItem().Text($"Estudiante: {credito.Estudiante} · Matrícula: {credito.Matricula}").SemiBold();
                        row.RelativeItem().AlignRight().Text($"Estado: {credito.Estado}").SemiBold();
                    });

                    content.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(38);
                            columns.ConstantColumn(78);
                            columns.ConstantColumn(90);
                            columns.ConstantColumn(82);
                            columns.ConstantColumn(90);
                            columns.ConstantColumn(90);
                            columns.ConstantColumn(88);
                            columns.ConstantColumn(82);
                            columns.RelativeColumn();
                        });

                        // QuestPDF repeats a table header on each page when the rows overflow, so
                        // long schedules keep their column titles.
                        table.Header(header =>
                        {
                            header.Cell().Element(CeldaEncabezado).AlignCenter().Text("#");
                            header.Cell().Element(CeldaEncabezado).Text("Vencimiento");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Capital");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Interés");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Cuota");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Pagado");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Mora");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Saldo");
                            header.Cell().Element(CeldaEncabezado).Text("Estado");
                        });

                        // Cells fill left to right, so each installment must add exactly nine
                        // cells to match the nine columns. An empty Cuotas list prints only the
                        // header, and a null list throws when the loop starts.
                        foreach (var cuota in credito.Cuotas)
                        {
                            // Paid is the sum of its three parts, e.g. capital 1,000 + interest
                            // 150 + mora 25 shows RD$ 1,175.00.
                            var pagado = cuota.CapitalPagado + cuota.InteresPagado + cuota.MoraPagada;
                            table.Cell().Element(CeldaCuerpo).AlignCenter().Text(cuota.NumeroCuota.ToString());
                            table.Cell().Element(CeldaCuerpo).Text(cuota.FechaVencimiento.ToString("dd/MM/yyyy"));
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.Capital));
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.Interes));
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.MontoCuota));
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(pagado));
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.MoraPendiente));
                            // The Saldo column adds pending mora to the installment balance, e.g.
                            // 500 + 20 prints RD$ 520.00.
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.SaldoCuota + cuota.MoraPendiente));
                            table.Cell().Element(CeldaCuerpo).Text(cuota.Estado);
                        }
                    });

                    content.Item().AlignRight().Width(320).Element(Tarjeta).Column(summary =>
                    {
                        summary.Spacing(5);
                        FilaDinero(summary, "Capital financiado", credito.MontoFinanciado);
                        FilaDinero(summary, "Interés total", credito.InteresTotal);
                        FilaDinero(summary, "Mora pendiente", credito.MoraPendiente);
                        summary.Item().LineHorizontal(1).LineColor("#D8DEE9");
                        // The total is read from credito.SaldoPendiente instead of being summed
                        // from the rows, so it shows whatever the DTO holds even if the rows
                        // differ.
                        FilaDinero(summary, "Saldo total", credito.SaldoPendiente, true);
                    });
                });
                page.Footer().Element(PiePagina);
            });
        }).GeneratePdf(rutaArchivo);
    }

    /// <summary>
    /// Only the contract uses this setup; the amortization table sets its own size, margin and font
    /// size.
    /// </summary>
    internal static void ConfigurarPagina(PageDescriptor page)
    {
        page.Size(PageSizes.A4);
        page.Margin(36);
        page.DefaultTextStyle(x => x.FontSize(10));
    }

    /// <summary>
    /// The student's and the institution's signature lines, side by side.
    /// </summary>
    internal static void Firmas(IContainer container)
    {
        // The 34-point constant item is the gap, and the two relative items split the remaining
        // width equally.
        container.Row(row =>
        {
            row.RelativeItem().Column(signature =>
            {
                signature.Item().LineHorizontal(1).LineColor("#6B7280");
                signature.Item().AlignCenter().Text("Firma del estudiante").FontSize(9);
            });
            row.ConstantItem(34);
            row.RelativeItem().Column(signature =>
            {
                signature.Item().LineHorizontal(1).LineColor("#6B7280");
                signature.Item().AlignCenter().Text("Representante autorizado").FontSize(9);
            });
        });
    }

    /// <summary>
    /// The right block is fixed at 210 points, and its issue time comes from DateTime.Now, the
    /// local clock at the moment the page is composed.
    /// </summary>
    internal static void Encabezado(IContainer container, string title, string number)
    {
        container.Row(row =>
        {
            row.RelativeItem().Column(column =>
            {
                column.Item().Text("GARVERIA").FontSize(22).Bold().FontColor("#7C3AED");
                column.Item().Text(title).FontSize(14).SemiBold();
            });
            row.ConstantItem(210).AlignRight().Column(column =>
            {
                column.Item().AlignRight().Text(number).FontSize(12).Bold();
                column.Item().AlignRight().Text($"Emitido: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(9).FontColor(Colors.Grey.Darken1);
            });
        });
    }

    /// <summary>
    /// CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in during layout,
    /// giving text such as "Página 2 de 3".
    /// </summary>
    internal static void PiePagina(IContainer container)
    {
        container.AlignCenter().Text(text =>
        {
            text.Span("GARVERIA · TU CRÉDITO, TU FUTURO · Página ");
            text.CurrentPageNumber();
            text.Span(" de ");
            text.TotalPages();
        });
    }

    /// <summary>
    /// Null, empty or whitespace paths throw ArgumentException. A bare file name such as
    /// "contrato.pdf" has an empty directory part, so no folder is created and the file resolves
    /// against the current directory. CreateDirectory does nothing when the folder already exists.
    /// </summary>
    internal static void PrepararRuta(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Debe indicar la ruta del documento.", nameof(path));

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// The light border and the 12-point padding give the grouped blocks in both documents the same
    /// look.
    /// </summary>
    internal static IContainer Tarjeta(IContainer container) =>
        container.Border(1).BorderColor("#D8DEE9").Padding(12);

    /// <summary>
    /// The default text style applies to any text placed inside, so callers only add alignment and
    /// the label.
    /// </summary>
    internal static IContainer CeldaEncabezado(IContainer container) =>
        container.Background("#EDE9FE").BorderBottom(1).BorderColor("#C4B5FD").PaddingVertical(7).PaddingHorizontal(5)
            .DefaultTextStyle(x => x.SemiBold().FontColor("#312E81"));

    internal static IContainer CeldaCuerpo(IContainer container) =>
        container.BorderBottom(1).BorderColor("#E5E7EB").PaddingVertical(6).PaddingHorizontal(5);

    /// <summary>
    /// The label cell is semibold and the value cell uses the page's default style.
    /// </summary>
    internal static void Fila(TableDescriptor table, string label, string value)
    {
        table.Cell().Element(CeldaCuerpo).Text(label).SemiBold();
        table.Cell().Element(CeldaCuerpo).Text(value);
    }

    /// <summary>
    /// The amount sits in a 130-point right-aligned column, so the figures line up across rows. The
    /// bold flag styles both label and value and is used only for the final total.
    /// </summary>
    internal static void FilaDinero(ColumnDescriptor column, string label, decimal amount, bool bold = false)
    {
        column.Item().Row(row =>
        {
            var labelText = row.RelativeItem().Text(label);
            var valueText = row.ConstantItem(130).AlignRight().Text(Dinero(amount));
            if (bold)
            {
                labelText.SemiBold();
                valueText.Bold();
            }
        });
    }

    /// <summary>
    /// The amount is formatted under the current culture, e.g. 12345.6 gives "RD$ 12,345.60" where
    /// the comma is the group separator; negative values keep the culture's sign after the prefix.
    /// </summary>
    internal static string Dinero(decimal value) => $"RD$ {value:N2}";
}
