/*
 * Renders an enrollment receipt as a PDF file on disk from an enrollment detail DTO, using
 * QuestPDF's fluent layout API. GenerarPdf checks its arguments, makes sure the target folder
 * exists and sets the QuestPDF license. It then describes one page template: a header with the
 * enrollment number and issue time, a student data box, a course table, a totals box, two
 * signature lines and a numbered footer. The header and footer repeat on every page QuestPDF
 * produces if the content overflows. Every amount shown comes already computed in the DTO, and
 * nothing is stored between calls.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;

namespace GarveRia.Services.Implementations;

public sealed class InscripcionComprobanteService : IInscripcionComprobanteService
{
    /// <summary>
    /// Both argument checks run before any folder or file is touched.
    /// </summary>
    public void GenerarPdf(InscripcionDetalleProfesionalDto inscripcion, string rutaArchivo)
    {
        if (inscripcion == null) throw new ArgumentNullException(nameof(inscripcion));
        if (string.IsNullOrWhiteSpace(rutaArchivo)) throw new ArgumentException("Debe indicar la ruta del comprobante.", nameof(rutaArchivo));

        // A bare file name such as "comprobante.pdf" yields an empty directory, so creation is
        // skipped and the file is written relative to the working directory; for "C:\out\a.pdf"
        // the folder "C:\out" is created, or left alone if it already exists.
        var directory = Path.GetDirectoryName(rutaArchivo);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // QuestPDF needs a license type before it generates; this is a process-wide static
        // setting, assigned again on each call.
        QuestPDF.Settings.License = LicenseType.Community;
        Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.DefaultTextStyle(x => x.FontSize(10));

                page.Header().Column(header =>
                {
                    header.Item().Text("GARVERIA").FontSize(22).Bold().FontColor("#7C3AED");
                    header.Item().Text("Comprobante oficial de inscripción").FontSize(14).SemiBold();
                    // DateTime.Now is the local time of generation, not the enrollment date
                    // printed in the data box.
                    header.Item().PaddingTop(4).Text($"Inscripción #{inscripcion.InscripcionId} · Emitido {DateTime.Now:dd/MM/yyyy HH:mm}")
                        .FontColor(Colors.Grey.Darken1);
                });

                page.Content().PaddingVertical(20).Column(content =>
                {
                    content.Spacing(16);

                    content.Item().Border(1).BorderColor("#D8DEE9").Padding(14).Column(block =>
                    {
                        block.Spacing(5);
                        block.Item().Text($"Estudiante: {inscripcion.Estudiante}").Bold();
                        block.Item().Text($"Matrícula: {inscripcion.Matricula}");
                        block.Item().Text($"Documento: {inscripcion.Documento}");
                        block.Item().Text($"Carrera: {inscripcion.Carrera}");
                        block.Item().Text($"Período: {inscripcion.Periodo} ({inscripcion.PeriodoInicio:dd/MM/yyyy} - {inscripcion.PeriodoFin:dd/MM/yyyy})");
                        block.Item().Text($"Fecha de inscripción: {inscripcion.Fecha:dd/MM/yyyy HH:mm}");
                        block.Item().Text($"Estado: {inscripcion.Estado}");
                    });

                    content.Item().Text("Carga académica").FontSize(13).SemiBold();
                    content.Item().Table(table =>
                    {
                        // Three columns are fixed and the other two share what is left 3 to 1.4;
                        // on A4 (595.3 pt wide, minus 2 × 36 margins = 523.3), the 201 fixed
                        // points leave 322.3, so Materia gets about 219.8 pt and Horario about
                        // 102.6 pt.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(78);
                            columns.RelativeColumn(3);
                            columns.ConstantColumn(58);
                            columns.ConstantColumn(65);
                            columns.RelativeColumn(1.4f);
                        });

                        // Static local styling functions passed to Element, so every header or
                        // body cell gets the same borders and padding without capturing outer
                        // variables.
                        static IContainer HeaderCell(IContainer container) =>
                            container.Background("#EDE9FE")
                                .BorderBottom(1)
                                .BorderColor("#C4B5FD")
                                .PaddingVertical(7)
                                .PaddingHorizontal(5)
                                .DefaultTextStyle(x => x.SemiBold().FontColor("#312E81"));

                        static IContainer BodyCell(IContainer container) =>
                            container.BorderBottom(1)
                                .BorderColor("#E5E7EB")
                                .PaddingVertical(7)
                                .PaddingHorizontal(5);

                        // QuestPDF repeats the table header at the top of each page the table
                        // spills onto.
                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderCell).Text("Código");
                            header.Cell().Element(HeaderCell).Text("Materia");
                            header.Cell().Element(HeaderCell).AlignCenter().Text("Créditos");
                            header.Cell().Element(HeaderCell).AlignCenter().Text("Semestre");
                            header.Cell().Element(HeaderCell).Text("Horario");
                        });

                        // Cells fill the five columns left to right, so each course must add
                        // exactly five cells or later rows shift out of line; an empty Materias
                        // list leaves only the header row.
                        foreach (var materia in inscripcion.Materias)
                        {
                            table.Cell().Element(BodyCell).Text(materia.Codigo);
                            table.Cell().Element(BodyCell).Text(materia.Nombre);
                            // Numeric ToString uses the current thread culture.
                            table.Cell().Element(BodyCell).AlignCenter().Text(materia.Creditos.ToString());
                            table.Cell().Element(BodyCell).AlignCenter().Text(materia.Semestre.ToString());
                            table.Cell().Element(BodyCell).Text(materia.Horario);
                        }
                    });

                    // The totals box is 270 pt wide and right-aligned, and each value gets a 90 pt
                    // right-aligned slot beside its label.
                    content.Item().AlignRight().Width(270).Border(1).BorderColor("#D8DEE9").Padding(12).Column(summary =>
                    {
                        summary.Spacing(5);
                        summary.Item().Row(row =>
                        {
                            row.RelativeItem().Text("Total de créditos");
                            // "N0" means grouped digits with no decimals, so 1234 becomes "1,234"
                            // under en-US; the "C2" amounts below take the currency symbol from
                            // the current culture, so 1500.5 prints as "$1,500.50" there.
                            row.ConstantItem(90).AlignRight().Text(inscripcion.TotalCreditos.ToString("N0")).Bold();
                        });
                        summary.Item().Row(row =>
                        {
                            row.RelativeItem().Text("Subtotal");
                            row.ConstantItem(90).AlignRight().Text(inscripcion.Subtotal.ToString("C2"));
                        });
                        summary.Item().Row(row =>
                        {
                            row.RelativeItem().Text("Descuento");
                            row.ConstantItem(90).AlignRight().Text(inscripcion.Descuento.ToString("C2"));
                        });
                        summary.Item().LineHorizontal(1).LineColor("#D8DEE9");
                        summary.Item().Row(row =>
                        {
                            row.RelativeItem().Text("Total facturado").SemiBold();
                            row.ConstantItem(90).AlignRight().Text(inscripcion.Total.ToString("C2")).Bold();
                        });
                        summary.Item().Row(row =>
                        {
                            row.RelativeItem().Text("Balance pendiente");
                            row.ConstantItem(90).AlignRight().Text(inscripcion.BalancePendiente.ToString("C2")).Bold();
                        });
                        summary.Item().Text($"Factura: {inscripcion.NumeroFactura}").FontSize(9).FontColor(Colors.Grey.Darken1);
                    });

                    content.Item().PaddingTop(22).Row(row =>
                    {
                        row.RelativeItem().Column(signature =>
                        {
                            signature.Item().PaddingTop(28).LineHorizontal(1).LineColor("#6B7280");
                            signature.Item().AlignCenter().Text("Firma del estudiante").FontSize(9);
                        });
                        // A 36 pt spacer; the two signature columns split the rest of the width
                        // equally.
                        row.ConstantItem(36);
                        row.RelativeItem().Column(signature =>
                        {
                            signature.Item().PaddingTop(28).LineHorizontal(1).LineColor("#6B7280");
                            signature.Item().AlignCenter().Text("Autorizado por la institución").FontSize(9);
                        });
                    });
                });

                // Page number and page count are filled in at render time, so a two-page receipt
                // ends with "Página 1 de 2" and "Página 2 de 2".
                page.Footer().AlignCenter().Text(text =>
                {
                    text.Span("GARVERIA · TU CRÉDITO, TU FUTURO · Página ");
                    text.CurrentPageNumber();
                    text.Span(" de ");
                    text.TotalPages();
                });
            });
        }).GeneratePdf(rutaArchivo);
    }
}
