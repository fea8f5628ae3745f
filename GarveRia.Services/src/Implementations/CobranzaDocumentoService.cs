/*
 * Writes an account statement and a payment agreement as PDF files with QuestPDF, and a
 * receivables portfolio as an Excel workbook with ClosedXML. Each public method null-checks its
 * DTO arguments and passes the output path to PrepararRuta. It then describes the whole document
 * and writes it with a single GeneratePdf or SaveAs at the end. Helpers such as Encabezado,
 * Tarjeta, Dinero, CeldaCuerpo and PiePagina come from CreditoDocumentoService through the static
 * using, and the private DatosEstudiante block is drawn in both PDFs. There is no instance field,
 * so calls share nothing but QuestPDF's process-wide license setting.
 */
using ClosedXML.Excel;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using static GarveRia.Services.Implementations.CreditoDocumentoService;

namespace GarveRia.Services.Implementations;

/// <summary>
/// Account statement and payment agreement PDFs, drawn with CreditoDocumentoService's page parts, and
/// the receivables portfolio as an Excel workbook. Stateless: App registers it as a singleton.
/// </summary>
public sealed class CobranzaDocumentoService : ICobranzaDocumentoService
{
    /// <summary>
    /// The statement is one page description. Student and summary cards sit side by side, then the
    /// movements table, then the invoice and credit-installment tables when their lists have
    /// entries. Rows that do not fit continue onto further pages, each with the same header and
    /// footer.
    /// </summary>
    public void GenerarEstadoCuentaPdf(EstadoCuentaDetalleDto estadoCuenta, string rutaArchivo)
    {
        ArgumentNullException.ThrowIfNull(estadoCuenta);
        PrepararRuta(rutaArchivo);
        // This is a static, process-wide QuestPDF setting. Assigning it on each call keeps the
        // method working even when it is the first QuestPDF use in the process.
        QuestPDF.Settings.License = LicenseType.Community;

        // Document.Create only records the composition lambdas. They run when GeneratePdf is
        // called at the end, so exceptions caused by the DTO data surface from that call.
        Document.Create(document =>
        {
            document.Page(page =>
            {
                // Landscape, like the amortization table, so the money columns fit on one line.
                page.Size(PageSizes.A4.Landscape());
                // Size, margin and font size are set here directly, not through ConfigurarPagina
                // as in the agreement, so changes to ConfigurarPagina do not reach the statement.
                page.Margin(28);
                page.DefaultTextStyle(x => x.FontSize(9));
                // The header reference is the student's enrollment; the agreement uses its own
                // agreement number instead.
                page.Header().Element(container => Encabezado(container, "Estado de cuenta", estadoCuenta.Matricula));
                page.Content().PaddingVertical(18).Column(content =>
                {
                    content.Spacing(13);
                    // Two relative items of equal weight share the width left after the 18-point
                    // spacer. A4 landscape is about 842 points wide, and 28-point margins on both
                    // sides leave about 786, so each card gets about 384.
                    content.Item().Row(row =>
                    {
                        row.RelativeItem().Element(container => DatosEstudiante(container, estadoCuenta));
                        row.ConstantItem(18);
                        row.RelativeItem().Element(Tarjeta).Column(summary =>
                        {
                            summary.Spacing(4);
                            FilaDinero(summary, "Total cargos", estadoCuenta.TotalCargos);
                            // Benefits and payments are passed negated to show them as deductions.
                            // With charges 50000, benefits 5000 and paid 20000, the rows receive
                            // 50000, -5000 and -20000. The balance row below is read from the DTO,
                            // not summed here.
                            FilaDinero(summary, "Beneficios", -estadoCuenta.TotalBeneficios);
                            FilaDinero(summary, "Pagado", -estadoCuenta.TotalPagado);
                            summary.Item().LineHorizontal(1).LineColor("#D8DEE9");
                            FilaDinero(summary, "Balance pendiente", estadoCuenta.BalancePendiente, true);
                            FilaDinero(summary, "Balance vencido", estadoCuenta.BalanceVencido);
                            summary.Item().Text($"Nivel de riesgo: {estadoCuenta.NivelRiesgo}").SemiBold();
                        });
                    });

                    content.Item().Text("Movimientos").FontSize(13).SemiBold();
                    content.Item().Table(table =>
                    {
                        // Six fixed columns take 536 points (66 + 64 + 118 + 3 × 96), so the
                        // description column gets the rest: about 250 of the 786 available.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(66);
                            columns.ConstantColumn(64);
                            columns.ConstantColumn(118);
                            columns.RelativeColumn();
                            columns.ConstantColumn(96);
                            columns.ConstantColumn(96);
                            columns.ConstantColumn(96);
                        });
                        table.Header(header =>
                        {
                            header.Cell().Element(CeldaEncabezado).Text("Fecha");
                            header.Cell().Element(CeldaEncabezado).Text("Tipo");
                            header.Cell().Element(CeldaEncabezado).Text("Documento");
                            header.Cell().Element(CeldaEncabezado).Text("Descripción");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Cargo");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Abono");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Balance");
                        });
                        // With no movements, a single cell spans all seven columns. The return
                        // leaves only this table lambda, so the invoice and installment sections
                        // below are still drawn.
                        if (estadoCuenta.Movimientos.Count == 0)
                        {
                            table.Cell().ColumnSpan(7).Element(CeldaCuerpo).Text("El estudiante no tiene movimientos registrados.");
                            return;
                        }
                        // Movements come ordered from the service with their running balance.
                        foreach (var movimiento in estadoCuenta.Movimientos)
                        {
                            table.Cell().Element(CeldaCuerpo).Text(movimiento.Fecha.ToString("dd/MM/yyyy"));
                            table.Cell().Element(CeldaCuerpo).Text(movimiento.Tipo);
                            table.Cell().Element(CeldaCuerpo).Text(movimiento.Documento);
                            table.Cell().Element(CeldaCuerpo).Text(movimiento.Descripcion);
                            // Only amounts above zero print; a zero or negative charge or credit
                            // leaves its cell blank. The running balance is always printed, zero
                            // included.
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(movimiento.Cargo > 0 ? Dinero(movimiento.Cargo) : string.Empty);
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(movimiento.Abono > 0 ? Dinero(movimiento.Abono) : string.Empty);
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(movimiento.Balance));
                        }
                    });

                    // When there are no invoices, both the title and the table are skipped with no
                    // placeholder row, unlike the movements table.
                    if (estadoCuenta.Facturas.Count > 0)
                    {
                        content.Item().Text("Facturas").FontSize(13).SemiBold();
                        content.Item().Table(table =>
                        {
                            // Fixed widths total 496 points (66 + 66 + 3 × 96 + 76), so the
                            // invoice number column gets about 290 points.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.ConstantColumn(66);
                                columns.ConstantColumn(66);
                                columns.ConstantColumn(96);
                                columns.ConstantColumn(96);
                                columns.ConstantColumn(96);
                                columns.ConstantColumn(76);
                            });
                            table.Header(header =>
                            {
                                header.Cell().Element(CeldaEncabezado).Text("Factura");
                                header.Cell().Element(CeldaEncabezado).Text("Fecha");
                                header.Cell().Element(CeldaEncabezado).Text("Vence");
                                header.Cell().Element(CeldaEncabezado).AlignRight().Text("Total");
                                header.Cell().Element(CeldaEncabezado).AlignRight().Text("Pagado");
                                header.Cell().Element(CeldaEncabezado).AlignRight().Text("Balance");
                                header.Cell().Element(CeldaEncabezado).Text("Estado");
                            });
                            foreach (var factura in estadoCuenta.Facturas)
                            {
                                table.Cell().Element(CeldaCuerpo).Text(factura.NumeroFactura);
                                table.Cell().Element(CeldaCuerpo).Text(factura.Fecha.ToString("dd/MM/yyyy"));
                                table.Cell().Element(CeldaCuerpo).Text(factura.FechaVencimiento.ToString("dd/MM/yyyy"));
                                table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(factura.Total));
                                table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(factura.Pagado));
                                table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(factura.Balance));
                                table.Cell().Element(CeldaCuerpo).Text(factura.Estado);
                            }
                        });
                    }

                    // Same pattern as the invoices: the title and table appear only when
                    // installments exist. Fixed widths total 550 points, leaving about 236 for the
                    // credit number.
                    if (estadoCuenta.CuotasCredito.Count > 0)
                    {
                        content.Item().Text("Cuotas de crédito").FontSize(13).SemiBold();
                        content.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.ConstantColumn(34);
                                columns.ConstantColumn(66);
                                columns.ConstantColumn(96);
                                columns.ConstantColumn(96);
                                columns.ConstantColumn(86);
                                columns.ConstantColumn(96);
                                columns.ConstantColumn(76);
                            });
                            table.Header(header =>
                            {
                                header.Cell().Element(CeldaEncabezado).Text("Crédito");
                                header.Cell().Element(CeldaEncabezado).AlignCenter().Text("#");
                                header.Cell().Element(CeldaEncabezado).Text("Vence");
                                header.Cell().Element(CeldaEncabezado).AlignRight().Text("Cuota");
                                header.Cell().Element(CeldaEncabezado).AlignRight().Text("Pagado");
                                header.Cell().Element(CeldaEncabezado).AlignRight().Text("Mora");
                                header.Cell().Element(CeldaEncabezado).AlignRight().Text("Balance");
                                header.Cell().Element(CeldaEncabezado).Text("Estado");
                            });
                            foreach (var cuota in estadoCuenta.CuotasCredito)
                            {
                                table.Cell().Element(CeldaCuerpo).Text(cuota.NumeroCredito);
                                table.Cell().Element(CeldaCuerpo).AlignCenter().Text(cuota.NumeroCuota.ToString());
                                table.Cell().Element(CeldaCuerpo).Text(cuota.FechaVencimiento.ToString("dd/MM/yyyy"));
                                table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.Monto));
                                table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.Pagado));
                                table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.Mora));
                                table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.Balance));
                                table.Cell().Element(CeldaCuerpo).Text(cuota.Estado);
                            }
                        });
                    }
                });
                page.Footer().Element(PiePagina);
            });
        }).GeneratePdf(rutaArchivo);
    }

    /// <summary>
    /// Takes the student data from the statement DTO and everything else from the agreement; both
    /// must be non-null. The page holds the student card, the terms, the payment calendar, fixed
    /// declarations, optional observations and the signatures.
    /// </summary>
    public void GenerarAcuerdoPagoPdf(EstadoCuentaDetalleDto estadoCuenta, AcuerdoPagoDto acuerdo, string rutaArchivo)
    {
        ArgumentNullException.ThrowIfNull(estadoCuenta);
        ArgumentNullException.ThrowIfNull(acuerdo);
        PrepararRuta(rutaArchivo);
        QuestPDF.Settings.License = LicenseType.Community;

        Document.Create(document =>
        {
            document.Page(page =>
            {
                // Page size, margin and text style come from ConfigurarPagina here, so this page's
                // width is set there, not in this method.
                ConfigurarPagina(page);
                page.Header().Element(container => Encabezado(container, "Acuerdo de pago", acuerdo.NumeroAcuerdo));
                page.Content().PaddingVertical(18).Column(content =>
                {
                    content.Spacing(13);
                    content.Item().Element(container => DatosEstudiante(container, estadoCuenta));

                    content.Item().Text("Condiciones del acuerdo").FontSize(13).SemiBold();
                    content.Item().Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn();
                            columns.RelativeColumn();
                        });
                        Fila(table, "Factura", acuerdo.NumeroFactura);
                        Fila(table, "Fecha del acuerdo", acuerdo.FechaCreacion.ToString("dd/MM/yyyy"));
                        Fila(table, "Monto acordado", Dinero(acuerdo.MontoAcordado));
                        Fila(table, "Monto cubierto", Dinero(acuerdo.MontoCubierto));
                        Fila(table, "Saldo pendiente", Dinero(acuerdo.SaldoPendiente));
                        // Count and frequency share one row, joined by a middle dot: 6 and
                        // "Mensual" give "6 · Mensual".
                        Fila(table, "Cuotas", $"{acuerdo.CantidadCuotas} · {acuerdo.Frecuencia}");
                        Fila(table, "Primera cuota", acuerdo.FechaPrimeraCuota.ToString("dd/MM/yyyy"));
                        Fila(table, "Estado", acuerdo.Estado);
                        Fila(table, "Registrado por", acuerdo.CreadoPor);
                    });

                    content.Item().Text("Calendario de pagos").FontSize(13).SemiBold();
                    content.Item().Table(table =>
                    {
                        // Fixed columns take 378 points (38 + 3 × 90 + 70); the due-date column
                        // absorbs whatever width the page leaves.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(38);
                            columns.RelativeColumn();
                            columns.ConstantColumn(90);
                            columns.ConstantColumn(90);
                            columns.ConstantColumn(90);
                            columns.ConstantColumn(70);
                        });
                        table.Header(header =>
                        {
                            header.Cell().Element(CeldaEncabezado).AlignCenter().Text("#");
                            header.Cell().Element(CeldaEncabezado).Text("Vencimiento");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Monto");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Pagado");
                            header.Cell().Element(CeldaEncabezado).AlignRight().Text("Balance");
                            header.Cell().Element(CeldaEncabezado).Text("Estado");
                        });
                        // There is no empty check here, so an agreement without installments
                        // prints the table with only its header row.
                        foreach (var cuota in acuerdo.Cuotas)
                        {
                            table.Cell().Element(CeldaCuerpo).AlignCenter().Text(cuota.NumeroCuota.ToString());
                            table.Cell().Element(CeldaCuerpo).Text(cuota.FechaVencimiento.ToString("dd/MM/yyyy"));
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.Monto));
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.MontoPagado));
                            table.Cell().Element(CeldaCuerpo).AlignRight().Text(Dinero(cuota.Balance));
                            table.Cell().Element(CeldaCuerpo).Text(cuota.Estado);
                        }
                    });

                    content.Item().Text("Declaraciones").FontSize(13).SemiBold();
                    content.Item().Text(
                        "El estudiante reconoce el balance indicado y se compromete a pagarlo en las fechas del calendario. " +
                        "Los pagos registrados en la factura cubren las cuotas en orden; una cuota sin pago después de su vencimiento coloca el acuerdo en mora.");
                    // IsNullOrWhiteSpace also covers null, so the observations card appears only
                    // when there is visible text.
                    if (!string.IsNullOrWhiteSpace(acuerdo.Observaciones))
                        content.Item().Element(Tarjeta).Text($"Observaciones: {acuerdo.Observaciones}");

                    // The 28-point top padding keeps the signature block apart from the text above
                    // it.
                    content.Item().PaddingTop(28).Element(Firmas);
                });
                page.Footer().Element(PiePagina);
            });
        }).GeneratePdf(rutaArchivo);
    }

    /// <summary>
    /// Writes one header row, then one row per portfolio entry from row 2 onward, in the
    /// collection's own order. The header array and the cell numbers 1 to 15 in the loop must stay
    /// aligned, so adding a column means adding a header and a cell index together.
    /// </summary>
    public void GenerarCarteraExcel(IReadOnlyCollection<CarteraEstudianteDto> cartera, string rutaArchivo)
    {
        ArgumentNullException.ThrowIfNull(cartera);
        PrepararRuta(rutaArchivo);

        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Cartera");
        string[] headers =
        [
            "Matrícula", "Estudiante", "Carrera", "Teléfono", "Email", "Total facturado", "Total pagado",
            "Balance pendiente", "Balance vencido", "Días de mora", "Nivel de riesgo", "Última gestión",
            "Próxima gestión", "Crédito activo", "Acuerdo activo"
        ];
        // The array is zero-based and worksheet cells are one-based, hence column + 1.
        for (var column = 0; column < headers.Length; column++)
            sheet.Cell(1, column + 1).Value = headers[column];
        // The styled range is sized from headers.Length, so a new header picks up bold and fill
        // without touching this line.
        var headerRow = sheet.Range(1, 1, 1, headers.Length);
        headerRow.Style.Font.Bold = true;
        headerRow.Style.Fill.BackgroundColor = XLColor.FromHtml("#EDE9FE");

        var row = 2;
        foreach (var item in cartera)
        {
            sheet.Cell(row, 1).Value = item.Matricula;
            sheet.Cell(row, 2).Value = item.Estudiante;
            sheet.Cell(row, 3).Value = item.Carrera;
            sheet.Cell(row, 4).Value = item.Telefono;
            sheet.Cell(row, 5).Value = item.Email;
            sheet.Cell(row, 6).Value = item.TotalFacturado;
            sheet.Cell(row, 7).Value = item.TotalPagado;
            sheet.Cell(row, 8).Value = item.BalancePendiente;
            sheet.Cell(row, 9).Value = item.BalanceVencido;
            sheet.Cell(row, 10).Value = item.DiasMoraMaximos;
            sheet.Cell(row, 11).Value = item.NivelRiesgo;
            // A null date leaves the cell empty instead of writing a default value; the property
            // pattern binds the non-null value.
            if (item.UltimaGestion is { } ultima) sheet.Cell(row, 12).Value = ultima;
            if (item.ProximaGestion is { } proxima) sheet.Cell(row, 13).Value = proxima;
            // Flags are written as the text "Sí" or "No", not as Excel booleans, so the cells hold
            // those words.
            sheet.Cell(row, 14).Value = item.TieneCreditoActivo ? "Sí" : "No";
            sheet.Cell(row, 15).Value = item.TieneAcuerdoActivo ? "Sí" : "No";
            row++;
        }

        // Money columns 6 to 9 get two decimals with thousands separators, and columns 12 and 13
        // get a day-first date format; column 10 keeps the default format. Math.Max keeps the
        // ranges off the header row. With no entries, row stays 2 and row - 1 is 1, so the range
        // becomes row 2 alone; with three entries it covers rows 2 to 4.
        sheet.Range(2, 6, Math.Max(2, row - 1), 9).Style.NumberFormat.Format = "#,##0.00";
        sheet.Range(2, 12, Math.Max(2, row - 1), 13).Style.DateFormat.Format = "dd/MM/yyyy";
        // Freezing row 1 keeps the headers visible while scrolling.
        sheet.SheetView.FreezeRows(1);
        // SaveAs writes the file inside the using scope, before the workbook is disposed.
        workbook.SaveAs(rutaArchivo);
    }

    /// <summary>
    /// Shared by both PDFs, this wraps the student lines in a Tarjeta card. Phone and email share
    /// one line joined by a middle dot, so the dot prints even when one of them is empty.
    /// </summary>
    private static void DatosEstudiante(IContainer container, EstadoCuentaDetalleDto estadoCuenta)
    {
        container.Element(Tarjeta).Column(block =>
        {
            block.Spacing(4);
            block.Item().Text("DATOS DEL ESTUDIANTE").FontSize(9).SemiBold().FontColor(Colors.Grey.Darken1);
            block.Item().Text(estadoCuenta.Estudiante).FontSize(13).SemiBold();
            block.Item().Text($"Matrícula: {estadoCuenta.Matricula}");
            block.Item().Text($"Documento: {estadoCuenta.Documento}");
            block.Item().Text($"Carrera: {estadoCuenta.Carrera}");
            block.Item().Text($"Teléfono: {estadoCuenta.Telefono} · {estadoCuenta.Email}");
        });
    }
}
