/*
 * Loads the signed-in user's personal finance summary on each Loaded event or refresh click and
 * fills the text fields and the recent-movements grid. A _loading flag keeps these loads from
 * overlapping. The shortcut buttons ask the main window to open another module by its name string.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class FinanzasPersonalesPage : Page
{
    private readonly IPersonalWorkspaceService _personal;
    /// <summary>
    /// True while a load is awaiting the service. A second Loaded or refresh click in that window
    /// returns at once instead of starting a parallel request. The flag is reset in finally, so a
    /// failed load does not block later ones.
    /// </summary>
    private bool _loading;

    public FinanzasPersonalesPage(IPersonalWorkspaceService personal)
    {
        InitializeComponent();
        _personal = personal;
        Loaded += FinanzasPersonalesPage_Loaded;
    }

    private async void FinanzasPersonalesPage_Loaded(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        if (_loading)
        {
            return;
        }

        try
        {
            _loading = true;
            var data = await _personal.ObtenerFinanzasAsync();
            // "C2" takes the currency symbol and separators from the current culture, not from a
            // fixed prefix.
            TxtBilled.Text = data.TotalFacturado.ToString("C2", CultureInfo.CurrentCulture);
            TxtPaid.Text = data.TotalPagado.ToString("C2", CultureInfo.CurrentCulture);
            TxtBenefits.Text = data.BeneficiosAplicados.ToString("C2", CultureInfo.CurrentCulture);
            TxtBalance.Text = data.BalancePendiente.ToString("C2", CultureInfo.CurrentCulture);
            TxtNextConcept.Text = data.ProximoConcepto;
            // A null due date shows "Sin fecha pendiente". Otherwise the month name follows the
            // current culture.
            TxtNextDate.Text = data.ProximoVencimiento?.ToString("dd MMMM yyyy", CultureInfo.CurrentCulture) ?? "Sin fecha pendiente";
            TxtNextAmount.Text = data.ProximoMonto.ToString("C2", CultureInfo.CurrentCulture);
            // Pending financing takes priority. Only when it is zero or less does the line fall
            // back to the count of pending invoices, so 3 shows "3 compromisos pendientes".
            TxtFinanceStatus.Text = data.FinanciamientoPendiente > 0
                ? $"Financiamiento pendiente: {data.FinanciamientoPendiente.ToString("C2", CultureInfo.CurrentCulture)}"
                : $"{data.FacturasPendientes:N0} compromisos pendientes";
            GridMovements.ItemsSource = data.MovimientosRecientes;
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show("No se pudieron cargar tus finanzas.\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _loading = false;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private void OpenPayments_Click(object sender, RoutedEventArgs e) => Open("Pagos");
    private void OpenBenefits_Click(object sender, RoutedEventArgs e) => Open("Becas");
    private void OpenCredits_Click(object sender, RoutedEventArgs e) => Open("Creditos");
    private void OpenInvoices_Click(object sender, RoutedEventArgs e) => Open("Facturacion");
    private void OpenCashDesk_Click(object sender, RoutedEventArgs e) => Open("Caja");
    private void OpenAccountStatement_Click(object sender, RoutedEventArgs e) => Open("EstadoCuenta");

    /// <summary>
    /// Does nothing when the application's main window is absent or is not a MainWindow. The module
    /// name is passed through unchanged.
    /// </summary>
    private static void Open(string module)
    {
        if (Application.Current.MainWindow is MainWindow main)
        {
            main.OpenModule(module);
        }
    }
}
