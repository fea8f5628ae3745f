/*
 * Lets the user export an academic record or an account statement as a PDF. Each export first
 * resolves the personal student id, then fetches the detail from the history or billing service.
 * It then asks for a save path, suggesting a name built from the enrollment number and today's
 * date, and hands the detail and path to the matching document service. A missing profile, missing
 * detail or generation error becomes an exception that the handler shows in a warning box with its
 * message. Cancelling the dialog stops the export without changing the status text.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages
{
    public partial class DocumentosPersonalesPage : System.Windows.Controls.Page
    {
        private readonly IPersonalWorkspaceService _personal;
        private readonly IHistorialAcademicoService _history;
        private readonly IHistorialDocumentoService _historyDocuments;
        private readonly ICobranzaService _accounts;
        private readonly ICobranzaDocumentoService _accountDocuments;

        public DocumentosPersonalesPage(IPersonalWorkspaceService personal, IHistorialAcademicoService history, IHistorialDocumentoService historyDocuments, ICobranzaService accounts, ICobranzaDocumentoService accountDocuments)
        {
            InitializeComponent();
            _personal = personal;
            _history = history;
            _historyDocuments = historyDocuments;
            _accounts = accounts;
            _accountDocuments = accountDocuments;
        }

        private async void ExportAcademic_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var studentId = await RequireStudentIdAsync();
                // The null-coalescing throw routes a missing detail through the same catch as any
                // other error, so its message reaches the user.
                var detail = await _history.ObtenerDetalleEstudianteAsync(studentId)
                    ?? throw new InvalidOperationException("Todavía no existe información académica para generar el documento.");
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Guardar récord académico",
                    Filter = "Documento PDF (*.pdf)|*.pdf",
                    FileName = $"Record_Academico_{SafeName(detail.Matricula)}_{DateTime.Now:yyyyMMdd}.pdf"
                };
                // ShowDialog returns bool?, so both false and null count as a cancel.
                if (dialog.ShowDialog() != true)
                    return;
                // Runs synchronously on the UI thread, so the window waits until the file is
                // written.
                _historyDocuments.GenerarRecordAcademicoPdf(detail, dialog.FileName);
                TxtStatus.Text = "Récord académico generado correctamente.";
                ModernMessageBox.Show("Tu récord académico fue generado.");
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("No se pudo generar el récord académico.\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void ExportFinance_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var studentId = await RequireStudentIdAsync();
                var detail = await _accounts.ObtenerEstadoCuentaAsync(studentId)
                    ?? throw new InvalidOperationException("Todavía no existe información financiera para generar el documento.");
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Guardar estado de cuenta personal",
                    Filter = "Documento PDF (*.pdf)|*.pdf",
                    FileName = $"Estado_Cuenta_{SafeName(detail.Matricula)}_{DateTime.Now:yyyyMMdd}.pdf"
                };
                if (dialog.ShowDialog() != true)
                    return;
                _accountDocuments.GenerarEstadoCuentaPdf(detail, dialog.FileName);
                TxtStatus.Text = "Estado de cuenta generado correctamente.";
                ModernMessageBox.Show("Tu estado de cuenta fue generado.");
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show("No se pudo generar el estado de cuenta.\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task<int> RequireStudentIdAsync()
        {
            // A null id means no personal profile exists. The thrown message asks the user to
            // complete it and is displayed by the calling handler's catch.
            return await _personal.ObtenerEstudiantePersonalIdAsync() ?? throw new InvalidOperationException("Completa Mi perfil antes de generar documentos.");
        }

        private static string SafeName(string value)
        {
            // A blank or null value becomes "Personal", so the suggested file name never has an
            // empty segment.
            var name = string.IsNullOrWhiteSpace(value) ? "Personal" : value.Trim();
            // Each character the platform forbids in file names is replaced with an underscore,
            // for example "A/B" becomes "A_B" on Windows.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }
    }
}
