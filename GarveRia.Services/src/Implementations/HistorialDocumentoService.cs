/*
 * Builds two A4 PDF documents with QuestPDF from a student's history DTO: a full academic record
 * grouped by academic period, and a grade report for a single period. Each public method first
 * checks its input and prepares the output directory with PrepararRuta, then sets QuestPDF's
 * global license setting, then composes one page description. That description uses the shared
 * page setup, header and footer helpers. Tarjeta, CeldaEncabezado and CeldaCuerpo are
 * container-styling functions passed to Element, so cards and table cells look the same in both
 * documents. GeneratePdf writes the result straight to the given file path.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations
{
    /// <summary>
    /// Holds no fields and uses only static helpers, so one instance can serve any number of calls.
    /// </summary>
    public sealed class HistorialDocumentoService : IHistorialDocumentoService
    {
        /// <summary>
        /// Throws ArgumentNullException for a null detalle and ArgumentException for a blank path
        /// before any layout is built. A bad request therefore fails before rendering starts.
        /// </summary>
        public void GenerarRecordAcademicoPdf(HistorialEstudianteDetalleDto detalle, string rutaArchivo)
        {
            ArgumentNullException.ThrowIfNull(detalle);
            PrepararRuta(rutaArchivo);
            // Assigned on every call because the setting is process-wide and QuestPDF needs it set
            // before GeneratePdf runs.
            QuestPDF.Settings.License = LicenseType.Community;

            Document.Create(document =>
            {
                document.Page(page =>
                {
                    ConfigurarPagina(page);
                    page.Header().Element(container => Encabezado(container, "Récord académico", detalle.Matricula));
                    page.Content().PaddingVertical(14).Column(content =>
                    {
                        content.Spacing(12);
                        // Element(Tarjeta) wraps the column in the shared border and 12-point
                        // padding before any content is added.
                        content.Item().Element(Tarjeta).Column(card =>
                        {
                            card.Spacing(4);
                            card.Item().Text(detalle.Estudiante).FontSize(16).SemiBold();
                            card.Item().Text($"Matrícula: {detalle.Matricula} · Carrera: {detalle.Carrera}");
                            card.Item().Text($"Estado académico: {detalle.EstadoAcademico}");
                        });

                        // Three equal-width RelativeItem cards, split by fixed 10-point gaps from
                        // ConstantItem(10).
                        content.Item().Row(row =>
                        {
                            row.RelativeItem().Element(Tarjeta).Column(x =>
                            {
                                x.Item().Text("Índice acumulado").FontColor(Colors.Grey.Darken1);
                                // "N2" gives two decimals with group separators in the current
                                // thread culture, so 3.456 prints as 3.46 and the decimal mark
                                // depends on the machine's culture.
                                x.Item().Text(detalle.IndiceAcumulado.ToString("N2")).FontSize(20).Bold().FontColor("#7C3AED");
                            });
                            row.ConstantItem(10);
                            row.RelativeItem().Element(Tarjeta).Column(x =>
                            {
                                x.Item().Text("Créditos aprobados").FontColor(Colors.Grey.Darken1);
                                x.Item().Text($"{detalle.CreditosAprobados} / {detalle.TotalCreditosCarrera}").FontSize(20).Bold();
                            });
                            row.ConstantItem(10);
                            row.RelativeItem().Element(Tarjeta).Column(x =>
                            {
                                x.Item().Text("Progreso").FontColor(Colors.Grey.Darken1);
                                // The value gets a literal percent sign and is not multiplied,
                                // unlike the "P" format, so 45.5 prints as "45.50%".
                                x.Item().Text($"{detalle.ProgresoPorcentaje:N2}%").FontSize(20).Bold();
                            });
                        });

                        // Groups on the anonymous pair of period id and name, so one id with two
                        // different names yields two sections. Sections are ordered by id, not by
                        // name, and OrderBy is stable, so groups with equal ids keep their
                        // first-seen order. Each group gets its own heading and table. An empty
                        // Materias list produces no period sections.
                        foreach (var period in detalle.Materias.GroupBy(x => new { x.PeriodoAcademicoId, x.Periodo }).OrderBy(x => x.Key.PeriodoAcademicoId))
                        {
                            content.Item().PaddingTop(6).Text(period.Key.Periodo).FontSize(13).SemiBold().FontColor("#312E81");
                            content.Item().Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    // Fixed point widths for code, credits, grade, literal and
                                    // status. The subject column is the only relative one, so it
                                    // takes all remaining width whatever its weight.
                                    columns.ConstantColumn(70);
                                    columns.RelativeColumn(3);
                                    columns.ConstantColumn(48);
                                    columns.ConstantColumn(62);
                                    columns.ConstantColumn(52);
                                    columns.ConstantColumn(72);
                                });

                                // QuestPDF repeats a table header on each page when the table
                                // breaks across pages.
                                table.Header(header =>
                                {
                                    header.Cell().Element(CeldaEncabezado).Text("Código");
                                    header.Cell().Element(CeldaEncabezado).Text("Materia");
                                    header.Cell().Element(CeldaEncabezado).AlignCenter().Text("Cr.");
                                    header.Cell().Element(CeldaEncabezado).AlignCenter().Text("Nota");
                                    header.Cell().Element(CeldaEncabezado).AlignCenter().Text("Literal");
                                    header.Cell().Element(CeldaEncabezado).Text("Estado");
                                });

                                // Cells fill row by row, so the six cells per item must match the
                                // six defined columns. Adding or dropping one would shift every
                                // later row out of alignment.
                                foreach (var item in period)
                                {
                                    table.Cell().Element(CeldaCuerpo).Text(item.Codigo);
                                    table.Cell().Element(CeldaCuerpo).Text(item.Materia);
                                    table.Cell().Element(CeldaCuerpo).AlignCenter().Text(item.Creditos.ToString());
                                    // CalificacionVisual is printed as an already formatted
                                    // string, with no numeric formatting here.
                                    table.Cell().Element(CeldaCuerpo).AlignCenter().Text(item.CalificacionVisual);
                                    // A null, empty or whitespace-only literal is shown as an em
                                    // dash, so the cell is never blank.
                                    table.Cell().Element(CeldaCuerpo).AlignCenter().Text(string.IsNullOrWhiteSpace(item.Literal) ? "—" : item.Literal);
                                    table.Cell().Element(CeldaCuerpo).Text(item.Estado);
                                }
                            });
                        }

                        // This summary comes from detalle.Periodos, not from Materias. A period
                        // can therefore appear here without a subject table above, or the reverse.
                        content.Item().PaddingTop(10).Text("Resumen por período").FontSize(13).SemiBold();
                        content.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.ConstantColumn(70);
                                columns.ConstantColumn(70);
                                columns.ConstantColumn(75);
                                columns.ConstantColumn(75);
                            });
                            table.Header(header =>
                            {
                                header.Cell().Element(CeldaEncabezado).Text("Período");
                                header.Cell().Element(CeldaEncabezado).AlignCenter().Text("Cursados");
                                header.Cell().Element(CeldaEncabezado).AlignCenter().Text("Aprobados");
                                // This column shows MateriasAprobadas, a count of subjects; the
                                // two columns before it show credits.
                                header.Cell().Element(CeldaEncabezado).AlignCenter().Text("Aprobadas");
                                header.Cell().Element(CeldaEncabezado).AlignCenter().Text("Índice");
                            });
                            foreach (var item in detalle.Periodos.OrderBy(x => x.PeriodoAcademicoId))
                            {
                                table.Cell().Element(CeldaCuerpo).Text(item.Periodo);
                                table.Cell().Element(CeldaCuerpo).AlignCenter().Text(item.CreditosCursados.ToString());
                                table.Cell().Element(CeldaCuerpo).AlignCenter().Text(item.CreditosAprobados.ToString());
                                table.Cell().Element(CeldaCuerpo).AlignCenter().Text(item.MateriasAprobadas.ToString());
                                table.Cell().Element(CeldaCuerpo).AlignCenter().Text(item.IndicePeriodo.ToString("N2"));
                            }
                        });

                        // Signature block of two ruled lines with captions, separated by a
                        // 34-point gap, with 26 points of space above.
                        content.Item().PaddingTop(26).Row(row =>
                        {
                            row.RelativeItem().Column(signature =>
                            {
                                signature.Item().LineHorizontal(1).LineColor("#6B7280");
                                signature.Item().AlignCenter().Text("Registro académico").FontSize(9);
                            });
                            row.ConstantItem(34);
                            row.RelativeItem().Column(signature =>
                            {
                                signature.Item().LineHorizontal(1).LineColor("#6B7280");
                                signature.Item().AlignCenter().Text("Autoridad académica").FontSize(9);
                            });
                        });
                    });
                    // The same footer as the period report, with page "x of y" numbering.
                    page.Footer().Element(PiePagina);
                });
            }).GeneratePdf(rutaArchivo);
        }

        /// <summary>
        /// Filters subjects to the requested period before touching the file system. When none
        /// match it throws InvalidOperationException, so no directory is created and no file is
        /// written.
        /// </summary>
        public void GenerarReportePeriodoPdf(HistorialEstudianteDetalleDto detalle, int periodoAcademicoId, string rutaArchivo)
        {
            ArgumentNullException.ThrowIfNull(detalle);
            // Materialized once, because the list is reused for the count check, the period
            // caption and the table rows.
            var rows = detalle.Materias.Where(x => x.PeriodoAcademicoId == periodoAcademicoId).ToList();
            if (rows.Count == 0)
            {
                throw new InvalidOperationException("El estudiante no tiene registros en el período seleccionado.");
            }

            // Optional: if no summary matches, the totals card is left out; if several match, the
            // first is used.
            var summary = detalle.Periodos.FirstOrDefault(x => x.PeriodoAcademicoId == periodoAcademicoId);
            PrepararRuta(rutaArchivo);
            QuestPDF.Settings.License = LicenseType.Community;

            Document.Create(document =>
            {
                document.Page(page =>
                {
                    ConfigurarPagina(page);
                    page.Header().Element(container => Encabezado(container, "Reporte de calificaciones", detalle.Matricula));
                    page.Content().PaddingVertical(14).Column(content =>
                    {
                        content.Spacing(12);
                        content.Item().Element(Tarjeta).Column(card =>
                        {
                            card.Item().Text(detalle.Estudiante).FontSize(16).SemiBold();
                            card.Item().Text($"Carrera: {detalle.Carrera}");
                            // Indexing is safe because the earlier count check guarantees at least
                            // one row. The period name comes from the first matching subject.
                            card.Item().Text($"Período: {rows[0].Periodo}");
                        });

                        content.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(75);
                                columns.RelativeColumn();
                                columns.ConstantColumn(50);
                                columns.ConstantColumn(65);
                                columns.ConstantColumn(55);
                                columns.ConstantColumn(75);
                            });
                            table.Header(header =>
                            {
                                header.Cell().Element(CeldaEncabezado).Text("Código");
                                header.Cell().Element(CeldaEncabezado).Text("Materia");
                                header.Cell().Element(CeldaEncabezado).AlignCenter().Text("Cr.");
                                header.Cell().Element(CeldaEncabezado).AlignCenter().Text("Nota");
                                header.Cell().Element(CeldaEncabezado).AlignCenter().Text("Literal");
                                header.Cell().Element(CeldaEncabezado).Text("Estado");
                            });
                            foreach (var item in rows)
                            {
                                table.Cell().Element(CeldaCuerpo).Text(item.Codigo);
                                table.Cell().Element(CeldaCuerpo).Text(item.Materia);
                                table.Cell().Element(CeldaCuerpo).AlignCenter().Text(item.Creditos.ToString());
                                table.Cell().Element(CeldaCuerpo).AlignCenter().Text(item.CalificacionVisual);
                                table.Cell().Element(CeldaCuerpo).AlignCenter().Text(string.IsNullOrWhiteSpace(item.Literal) ? "—" : item.Literal);
                                table.Cell().Element(CeldaCuerpo).Text(item.Estado);
                            }
                        });

                        // Materias reprobadas appears only in this per-period card, not in the
                        // academic record's summary table.
                        if (summary is not null)
                        {
                            // The card is limited to 300 points wide and pushed to the right edge
                            // of the content area.
                            content.Item().AlignRight().Width(300).Element(Tarjeta).Column(card =>
                            {
                                card.Spacing(4);
                                Fila(card, "Créditos cursados", summary.CreditosCursados.ToString());
                                Fila(card, "Créditos aprobados", summary.CreditosAprobados.ToString());
                                Fila(card, "Materias aprobadas", summary.MateriasAprobadas.ToString());
                                Fila(card, "Materias reprobadas", summary.MateriasReprobadas.ToString());
                                // Passing true makes the period index the emphasized last line of
                                // the card.
                                Fila(card, "Índice del período", summary.IndicePeriodo.ToString("N2"), true);
                            });
                        }
                    });
                    page.Footer().Element(PiePagina);
                });
            }).GeneratePdf(rutaArchivo);
        }

        /// <summary>
        /// A4 paper, a 34-point margin on every side, and a 9.5-point default font for all text
        /// that sets no size of its own.
        /// </summary>
        private static void ConfigurarPagina(PageDescriptor page)
        {
            page.Size(PageSizes.A4);
            page.Margin(34);
            page.DefaultTextStyle(x => x.FontSize(9.5f));
        }

        /// <summary>
        /// The left side takes the flexible width for the brand and document title. The right side
        /// is a fixed 210-point column holding the identifier passed as number and the issue time.
        /// </summary>
        private static void Encabezado(IContainer container, string title, string number)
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
                    // Reads local time while the document is composed, formatted as two-digit day
                    // and month, four-digit year and 24-hour hours and minutes.
                    column.Item().AlignRight().Text($"Emitido: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(9).FontColor(Colors.Grey.Darken1);
                });
            });
        }

        /// <summary>
        /// CurrentPageNumber and TotalPages are placeholders that QuestPDF fills in for each page
        /// when it renders.
        /// </summary>
        private static void PiePagina(IContainer container)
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
        /// A null, empty or whitespace path throws. For a bare file name, GetDirectoryName returns
        /// an empty string, so no directory is created and the file lands in the current working
        /// directory. Otherwise CreateDirectory builds any missing parent folders and does nothing
        /// if they already exist.
        /// </summary>
        private static void PrepararRuta(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Debe indicar la ruta del documento.", nameof(path));
            }

            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        /// <summary>
        /// Returns the inner padded container so the caller's chain continues inside the border.
        /// </summary>
        private static IContainer Tarjeta(IContainer container)
        {
            return container.Border(1).BorderColor("#D8DEE9").Padding(12);
        }

        private static IContainer CeldaEncabezado(IContainer container)
        {
            // DefaultTextStyle makes all text placed in a header cell semi-bold and indigo without
            // styling each Text call.
            return container.Background("#EDE9FE").BorderBottom(1).BorderColor("#C4B5FD").PaddingVertical(7).PaddingHorizontal(5).DefaultTextStyle(x => x.SemiBold().FontColor("#312E81"));
        }

        private static IContainer CeldaCuerpo(IContainer container)
        {
            // Body cells have only a light bottom rule and padding, so rows are separated without
            // vertical grid lines.
            return container.BorderBottom(1).BorderColor("#E5E7EB").PaddingVertical(6).PaddingHorizontal(5);
        }

        /// <summary>
        /// Adds one label/value line to a card. The label takes the flexible width and the value
        /// sits right-aligned in a fixed 90-point column. With bold set, the label becomes
        /// semi-bold and the value bold.
        /// </summary>
        private static void Fila(ColumnDescriptor column, string label, string value, bool bold = false)
        {
            column.Item().Row(row =>
            {
                // Text returns a descriptor, which lets styling be applied after both cells exist.
                var left = row.RelativeItem().Text(label);
                var right = row.ConstantItem(90).AlignRight().Text(value);
                if (bold)
                {
                    left.SemiBold();
                    right.Bold();
                }
            });
        }
    }
}
