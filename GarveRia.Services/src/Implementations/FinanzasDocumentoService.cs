/*
 * Renders finance PDFs with QuestPDF: an academic invoice, a payment receipt and a cash-session
 * closing report, each written to a file path. Every public method checks its arguments, runs
 * PrepareOutput so the target folder exists, sets the QuestPDF community license and then builds a
 * single page description that GeneratePdf lays out and saves. The three documents share one look
 * through the static helpers: ConfigurePage, BuildHeader and BuildFooter frame the page, Card,
 * HeaderCell and BodyCell style containers, and MoneyRow with Money formats amounts. No instance
 * state is kept, so a call depends only on its arguments and the current clock and culture.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed class FinanzasDocumentoService : IFinanzasDocumentoService
{
    /// <summary>
    /// Builds an invoice from a FacturaDetalleDto and writes it to rutaArchivo; a blank path throws
    /// ArgumentException before any rendering starts, and the target file is only written by the
    /// final GeneratePdf call.
    /// </summary>
    public void GenerarFacturaPdf(FacturaDetalleDto factura, string rutaArchivo)
    {
        ArgumentNullException.ThrowIfNull(factura);
        // Runs before GeneratePdf so that a missing parent directory is created first; saving into
        // a folder that does not exist would fail.
        PrepareOutput(rutaArchivo);
        // The license must be set before QuestPDF generates a document, so each public method sets
        // it again rather than relying on another method having run first.
        QuestPDF.Settings.License = LicenseType.Community;

        Document.Create(document =>
        {
            document.Page(page =>
            {
                ConfigurePage(page);
                page.Header().Element(container => BuildHeader(container, "Factura académica", factura.NumeroFactura));

                // The student and information cards sit side by side, then the subject table, the
                // money summary and the optional payments table follow in one column spaced 14
                // points apart.
                page.Content().PaddingVertical(18).Column(content =>
                {
                    content.Spacing(14);
                    content.Item().Row(row =>
                    {
                        row.RelativeItem().Element(Card).Column(block =>
                        {
                            block.Spacing(4);
                            block.Item().Text("ESTUDIANTE").FontSize(9).SemiBold().FontColor(Colors.Grey.Darken1);
                            block.Item().Text(factura.Estudiante).FontSize(13).SemiBold();
                            block.Item().Text("Matrícula: " + factura.Matricula);
                            block.Item().Text("Documento: " + factura.Documento);
                            block.Item().Text("Carrera: " + factura.Carrera);
                        });
                        // Fixed 18-point gap between the two relative cards, which share the
                        // remaining width equally.
                        row.ConstantItem(18);
                        row.RelativeItem().Element(Card).Column(block =>
                        {
                            block.Spacing(4);
                            block.Item().Text("INFORMACIÓN").FontSize(9).SemiBold().FontColor(Colors.Grey.Darken1);
                            // The "/" in a custom date format is replaced by the current culture's
                            // date separator, so the printed separator depends on the machine
                            // running this.
                            block.Item().Text($"Fecha: {factura.Fecha:dd/MM/yyyy HH:mm}");
                            block.Item().Text("Período: " + factura.Periodo);
                            block.Item().Text($"Créditos: {factura.TotalCreditos:N0}");
                            block.Item().Text("Estado: " + factura.Estado).SemiBold();
                        });
                    });

                    content.Item().Text("Detalle académico").FontSize(13).SemiBold();
                    content.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // Code and credits get fixed widths (78 and 60 points); subject and
                            // schedule split the rest 3 to 1.3, so subject takes about 70% of the
                            // leftover width.
                            columns.ConstantColumn(78);
                            columns.RelativeColumn(3);
                            columns.ConstantColumn(60);
                            columns.RelativeColumn(1.3f);
                        });
                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCell).Text("Código");
                            header.Cell().Element(HeaderCell).Text("Materia");
                            header.Cell().Element(HeaderCell).AlignCenter().Text("Créditos");
                            header.Cell().Element(HeaderCell).Text("Horario");
                        });

                        // An empty subject list yields one row spanning all four columns; the
                        // return only leaves this table-building lambda, so the summary and
                        // payments below are still rendered.
                        if (factura.Materias.Count == 0)
                        {
                            table.Cell().ColumnSpan(4).Element(BodyCell).Text("Factura sin detalle académico asociado.");
                            return;
                        }

                        foreach (var materia in factura.Materias)
                        {
                            table.Cell().Element(BodyCell).Text(materia.Codigo);
                            table.Cell().Element(BodyCell).Text(materia.Materia);
                            table.Cell().Element(BodyCell).AlignCenter().Text(materia.Creditos.ToString());
                            table.Cell().Element(BodyCell).Text(materia.Horario);
                        }
                    });

                    // Summary card is right-aligned and fixed at 285 points wide so the 120-point
                    // amount column in MoneyRow leaves room for the label.
                    content.Item().AlignRight().Width(285).Element(Card).Column(summary =>
                    {
                        summary.Spacing(6);
                        MoneyRow(summary, "Subtotal", factura.Subtotal);
                        // Discount is negated so it prints as a deduction, e.g. Descuento 500
                        // shows as "RD$ -500.00" under a culture whose negative pattern is a
                        // leading minus.
                        MoneyRow(summary, "Descuento", -factura.Descuento);
                        MoneyRow(summary, "Mora", factura.Mora);
                        // The financing charge row appears only when positive; zero or negative
                        // values are left out of the summary, while Total still comes straight
                        // from the DTO.
                        if (factura.CargoFinanciamiento > decimal.Zero)
                        {
                            MoneyRow(summary, "Cargo de financiamiento", factura.CargoFinanciamiento);
                        }

                        summary.Item().LineHorizontal(1).LineColor("#D8DEE9");
                        // Total and pending balance are taken as given by the DTO; nothing here
                        // recomputes them from the rows above, so they show whatever the caller
                        // calculated.
                        MoneyRow(summary, "Total", factura.Total, true);
                        MoneyRow(summary, "Pagado", factura.TotalPagado);
                        MoneyRow(summary, "Balance pendiente", factura.BalancePendiente, true);
                    });

                    // The payments heading and table are emitted only when at least one payment
                    // exists, unlike the subject table, which always shows a placeholder row.
                    if (factura.Pagos.Count > 0)
                    {
                        content.Item().Text("Pagos aplicados").FontSize(13).SemiBold();
                        content.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(92);
                                columns.ConstantColumn(105);
                                columns.RelativeColumn();
                                columns.ConstantColumn(90);
                                columns.ConstantColumn(70);
                            });
                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderCell).Text("Fecha");
                                header.Cell().Element(HeaderCell).Text("Recibo");
                                header.Cell().Element(HeaderCell).Text("Método");
                                header.Cell().Element(HeaderCell).AlignRight().Text("Monto");
                                header.Cell().Element(HeaderCell).Text("Estado");
                            });
                            foreach (var pago in factura.Pagos)
                            {
                                // Payment rows show only the date, while the header cards include
                                // the time.
                                table.Cell().Element(BodyCell).Text(pago.Fecha.ToString("dd/MM/yyyy"));
                                table.Cell().Element(BodyCell).Text(pago.NumeroRecibo);
                                table.Cell().Element(BodyCell).Text(pago.TipoPago);
                                table.Cell().Element(BodyCell).AlignRight().Text(Money(pago.Monto));
                                table.Cell().Element(BodyCell).Text(pago.Estado);
                            }
                        });
                    }
                });

                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(rutaArchivo);
    }

    /// <summary>
    /// Builds a receipt for one payment; the invoice is needed only for the totals block, which
    /// reports the whole invoice rather than this payment.
    /// </summary>
    public void GenerarReciboPdf(PagoListaDto pago, FacturaDetalleDto factura, string rutaArchivo)
    {
        ArgumentNullException.ThrowIfNull(pago);
        ArgumentNullException.ThrowIfNull(factura);
        PrepareOutput(rutaArchivo);
        QuestPDF.Settings.License = LicenseType.Community;

        Document.Create(document =>
        {
            document.Page(page =>
            {
                // Uses an A5 page with a 30-point margin set inline instead of ConfigurePage,
                // which would force A4.
                page.Size(PageSizes.A5);
                page.Margin(30);
                page.DefaultTextStyle(x => x.FontSize(10));
                page.Header().Element(container => BuildHeader(container, "Recibo de pago", pago.NumeroRecibo));

                page.Content().PaddingVertical(18).Column(content =>
                {
                    content.Spacing(14);
                    content.Item().Element(Card).Column(block =>
                    {
                        block.Spacing(5);
                        block.Item().Text("Recibimos de: " + pago.Estudiante).FontSize(13).SemiBold();
                        block.Item().Text("Matrícula: " + pago.Matricula);
                        block.Item().Text("Factura: " + pago.NumeroFactura);
                        block.Item().Text($"Fecha: {pago.Fecha:dd/MM/yyyy HH:mm}");
                        block.Item().Text("Método de pago: " + pago.TipoPago);
                        // Reference line is skipped for null, empty or whitespace-only values so
                        // no dangling "Referencia:" label appears.
                        if (!string.IsNullOrWhiteSpace(pago.Referencia))
                        {
                            block.Item().Text("Referencia: " + pago.Referencia);
                        }
                    });

                    // Highlighted box holding the received amount in large type; it is centered,
                    // so its width follows its content.
                    content.Item().AlignCenter().Background("#EDE9FE").Border(1).BorderColor("#C4B5FD").Padding(18).Column(amount =>
                    {
                        amount.Item().Text("MONTO RECIBIDO").FontSize(10).SemiBold().FontColor("#5B21B6");
                        amount.Item().Text(Money(pago.Monto)).FontSize(26).Bold().FontColor("#4C1D95");
                    });

                    content.Item().Element(Card).Column(summary =>
                    {
                        summary.Spacing(5);
                        MoneyRow(summary, "Total de la factura", factura.Total);
                        MoneyRow(summary, "Total pagado", factura.TotalPagado);
                        MoneyRow(summary, "Balance pendiente", factura.BalancePendiente, true);
                    });

                    if (!string.IsNullOrWhiteSpace(pago.Observacion))
                    {
                        content.Item().Text("Observación: " + pago.Observacion);
                    }

                    // Exact, case-sensitive match: only the state text "Anulado" adds the red
                    // cancellation banner, and any other spelling prints a normal receipt.
                    if (pago.Estado == "Anulado")
                    {
                        content.Item().Background("#FEE2E2").Padding(10).Text("RECIBO ANULADO · " + pago.MotivoAnulacion).Bold().FontColor("#991B1B");
                    }

                    // Two signature lines share the width equally around a fixed 28-point gap,
                    // pushed 26 points below the previous block.
                    content.Item().PaddingTop(26).Row(row =>
                    {
                        row.RelativeItem().Column(signature =>
                        {
                            signature.Item().LineHorizontal(1).LineColor("#6B7280");
                            signature.Item().AlignCenter().Text("Recibido por").FontSize(9);
                        });
                        row.ConstantItem(28);
                        row.RelativeItem().Column(signature =>
                        {
                            signature.Item().LineHorizontal(1).LineColor("#6B7280");
                            signature.Item().AlignCenter().Text("Firma del estudiante").FontSize(9);
                        });
                    });
                });

                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(rutaArchivo);
    }

    /// <summary>
    /// Builds the cash-closing report from a session and its movements; both must be non-null,
    /// though an empty movement list still yields a table with only its header.
    /// </summary>
    public void GenerarCierreCajaPdf(CajaSesionDto caja, IReadOnlyCollection<MovimientoCajaDto> movimientos, string rutaArchivo)
    {
        ArgumentNullException.ThrowIfNull(caja);
        ArgumentNullException.ThrowIfNull(movimientos);
        PrepareOutput(rutaArchivo);
        QuestPDF.Settings.License = LicenseType.Community;

        Document.Create(document =>
        {
            document.Page(page =>
            {
                ConfigurePage(page);
                // The header number is built from the session id, e.g. id 42 shows "Caja #42".
                page.Header().Element(container => BuildHeader(container, "Reporte de cierre de caja", $"Caja #{caja.CajaSesionId}"));

                page.Content().PaddingVertical(18).Column(content =>
                {
                    content.Spacing(14);
                    content.Item().Row(row =>
                    {
                        row.RelativeItem().Element(Card).Column(block =>
                        {
                            block.Spacing(4);
                            block.Item().Text($"Apertura: {caja.FechaApertura:dd/MM/yyyy HH:mm}");
                            block.Item().Text($"Cierre: {caja.FechaCierre:dd/MM/yyyy HH:mm}");
                            block.Item().Text("Abierta por: " + caja.AbiertaPor);
                            block.Item().Text("Cerrada por: " + caja.CerradaPor);
                        });
                        row.ConstantItem(18);
                        row.RelativeItem().Element(Card).Column(block =>
                        {
                            block.Spacing(4);
                            MoneyRow(block, "Fondo inicial", caja.MontoInicial);
                            MoneyRow(block, "Efectivo esperado", caja.EfectivoEsperado);
                            // A null counted amount prints as zero instead of leaving the row
                            // blank.
                            MoneyRow(block, "Efectivo contado", caja.MontoContado ?? decimal.Zero);
                            // Difference comes from the DTO; with fondo 1000 and counted 950 it is
                            // not recomputed here, so a caller value inconsistent with the rows
                            // above is shown unchanged.
                            MoneyRow(block, "Diferencia", caja.Diferencia, true);
                        });
                    });

                    content.Item().Text("Movimientos de la sesión").FontSize(13).SemiBold();
                    content.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(82);
                            columns.ConstantColumn(75);
                            columns.RelativeColumn(2.4f);
                            columns.ConstantColumn(82);
                            columns.ConstantColumn(88);
                        });
                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCell).Text("Hora");
                            header.Cell().Element(HeaderCell).Text("Tipo");
                            header.Cell().Element(HeaderCell).Text("Concepto");
                            header.Cell().Element(HeaderCell).Text("Método");
                            header.Cell().Element(HeaderCell).AlignRight().Text("Monto");
                        });
                        // Movements are listed oldest first; OrderBy is stable, so entries with
                        // the same timestamp keep their incoming order.
                        foreach (var movimiento in movimientos.OrderBy(x => x.Fecha))
                        {
                            // Only the time of day is printed, so movements from different dates
                            // in one session cannot be told apart by this column.
                            table.Cell().Element(BodyCell).Text(movimiento.Fecha.ToString("HH:mm:ss"));
                            table.Cell().Element(BodyCell).Text(movimiento.Tipo);
                            table.Cell().Element(BodyCell).Text(movimiento.Concepto);
                            table.Cell().Element(BodyCell).Text(movimiento.MetodoPago);
                            table.Cell().Element(BodyCell).AlignRight().Text(Money(movimiento.Monto));
                        }
                    });

                    content.Item().AlignRight().Width(300).Element(Card).Column(summary =>
                    {
                        summary.Spacing(6);
                        MoneyRow(summary, "Total cobrado", caja.TotalCobrado);
                        MoneyRow(summary, "Efectivo cobrado", caja.EfectivoCobrado);
                        MoneyRow(summary, "Otros ingresos", caja.OtrosIngresosEfectivo);
                        // Cash outflows are negated so they read as subtractions in the summary,
                        // matching the discount row of the invoice.
                        MoneyRow(summary, "Egresos", -caja.EgresosEfectivo);
                        MoneyRow(summary, "Diferencia", caja.Diferencia, true);
                    });
                });

                page.Footer().Element(BuildFooter);
            });
        }).GeneratePdf(rutaArchivo);
    }

    /// <summary>
    /// Shared A4 page setup for the invoice and closing report: 36-point margins and 10-point
    /// default text.
    /// </summary>
    private static void ConfigurePage(PageDescriptor page)
    {
        page.Size(PageSizes.A4);
        page.Margin(36);
        page.DefaultTextStyle(x => x.FontSize(10));
    }

    /// <summary>
    /// Left side shows the brand and document title; the right 190-point column holds the document
    /// number and the issue time.
    /// </summary>
    private static void BuildHeader(IContainer container, string title, string number)
    {
        container.Row(row =>
        {
            row.RelativeItem().Column(column =>
            {
                column.Item().Text("GARVERIA").FontSize(22).Bold().FontColor("#7C3AED");
                column.Item().Text(title).FontSize(14).SemiBold();
            });
            row.ConstantItem(190).AlignRight().Column(column =>
            {
                column.Item().AlignRight().Text(number).Bold().FontSize(12);
                // Uses the local clock at rendering time, so "Emitido" is when the PDF was
                // generated, not the invoice or payment date.
                column.Item().AlignRight().Text($"Emitido: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(9).FontColor(Colors.Grey.Darken1);
            });
        });
    }

    /// <summary>
    /// QuestPDF fills the current and total page numbers during layout, so the footer stays right
    /// when a long table spills onto more pages.
    /// </summary>
    private static void BuildFooter(IContainer container)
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
    /// Throws ArgumentException for a null, empty or whitespace path; when the path has no
    /// directory part, e.g. "recibo.pdf", nothing is created and the file goes to the current
    /// working directory.
    /// </summary>
    private static void PrepareOutput(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Debe indicar la ruta del documento.", nameof(path));
        }

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            // CreateDirectory succeeds when the folder already exists, so repeated exports to the
            // same folder do not fail here.
            Directory.CreateDirectory(directory);
        }
    }

    /// <summary>
    /// Shared bordered, padded box used for the info cards and money summaries.
    /// </summary>
    private static IContainer Card(IContainer container)
        => container.Border(1).BorderColor("#D8DEE9").Padding(12);

    /// <summary>
    /// Header cell style; the default text style applies to the text placed inside, so callers only
    /// supply the label.
    /// </summary>
    private static IContainer HeaderCell(IContainer container)
        => container.Background("#EDE9FE").BorderBottom(1).BorderColor("#C4B5FD").PaddingVertical(7).PaddingHorizontal(5).DefaultTextStyle(x => x.SemiBold().FontColor("#312E81"));

    private static IContainer BodyCell(IContainer container)
        => container.BorderBottom(1).BorderColor("#E5E7EB").PaddingVertical(7).PaddingHorizontal(5);

    /// <summary>
    /// Adds one label–amount line to a column: the label takes the remaining width and the amount
    /// sits in a right-aligned 120-point slot; with bold set the label becomes semibold and the
    /// amount bold, used for totals, balances and differences.
    /// </summary>
    private static void MoneyRow(ColumnDescriptor column, string label, decimal amount, bool bold = false)
    {
        column.Item().Row(row =>
        {
            var left = row.RelativeItem().Text(label);
            var right = row.ConstantItem(120).AlignRight().Text(Money(amount));
            if (bold)
            {
                left.SemiBold();
                right.Bold();
            }
        });
    }

    /// <summary>
    /// Formats with two decimals and group separators from the current culture, e.g. 1234.5 becomes
    /// "RD$ 1,234.50" under en-US; the prefix is fixed regardless of culture.
    /// </summary>
    private static string Money(decimal value) => $"RD$ {value:N2}";
}
