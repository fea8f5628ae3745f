/*
 * Shows the personal dashboard. Each time the page's Loaded event fires, it asks the personal
 * workspace service for one summary object and copies its fields into the page's text blocks,
 * progress bar and subjects grid. A flag keeps a second load from starting while a fetch is still
 * pending. A failure shows a warning box, and fields not yet assigned keep their previous values.
 * The click handlers pass a module key to the main window so it can switch views.
 */
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages
{
    public partial class DashboardPage : System.Windows.Controls.Page
    {
        private readonly IPersonalWorkspaceService _personal;
        /// <summary>
        /// Set before the service call and cleared in finally, so a call that arrives while a fetch
        /// is pending returns at once instead of running a second, overlapping load.
        /// </summary>
        private bool _isLoading;

        public DashboardPage(IPersonalWorkspaceService personal)
        {
            InitializeComponent();

            _personal = personal;

            // Loaded can fire more than once in WPF, so every time it fires the dashboard data is
            // fetched again.
            Loaded += DashboardPage_Loaded;
        }

        /// <summary>
        /// Must be async void to match the event signature. LoadAsync catches its own exceptions,
        /// so none escape this handler.
        /// </summary>
        private async void DashboardPage_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            if (_isLoading)
                return;

            try
            {
                _isLoading = true;

                var data = await _personal.ObtenerDashboardAsync();

                // The profile notice is shown only when no profile exists. The welcome and
                // subtitle texts below switch on the same flag.
                ProfileNotice.Visibility = data.TienePerfil
                    ? Visibility.Collapsed
                    : Visibility.Visible;

                TxtWelcome.Text = data.TienePerfil
                    ? $"Hola, {data.Nombre}"
                    : "Bienvenido a GARVERIA";

                TxtSubtitle.Text = data.TienePerfil
                    ? "Tu vida universitaria, clara y organizada."
                    : "Crea tu perfil personal para comenzar.";

                TxtCareer.Text = data.Carrera;

                // N2 rounds to two decimals using the current culture's separators, so 3.456
                // becomes "3.46". The interpolated progress also uses the current culture, so
                // 45.67 becomes "45.7%".
                ValIndex.Text = data.IndiceAcumulado.ToString("N2", CultureInfo.CurrentCulture);
                ValProgress.Text = $"{data.ProgresoPorcentaje:N1}%";
                ProgressCareer.Value = (double)data.ProgresoPorcentaje;

                ValSubjects.Text = data.MateriasActuales.ToString("N0", CultureInfo.CurrentCulture);
                ValCurrentCredits.Text = $"{data.CreditosActuales:N0} créditos";
                // C2 adds the current culture's currency symbol and uses two decimals.
                ValBalance.Text = data.BalancePendiente.ToString("C2", CultureInfo.CurrentCulture);

                TxtCurrentPeriod.Text = data.PeriodoActual;
                GridCurrentSubjects.ItemsSource = data.Materias;
                TxtCreditsProgress.Text = $"{data.CreditosAprobados:N0} de {data.CreditosTotales:N0}";

                TxtNextDueConcept.Text = data.ProximoConcepto;

                // A null due date falls back to the placeholder text. Otherwise the date is shown
                // as a two-digit day, the full month name and a four-digit year.
                TxtNextDueDate.Text = data.ProximoVencimiento?
                    .ToString("dd MMMM yyyy", CultureInfo.CurrentCulture)
                    ?? "Sin fecha pendiente";

                TxtNextDueAmount.Text = data.ProximoMonto.ToString(
                    "C2",
                    CultureInfo.CurrentCulture);

                // A blank code shows only the subject name. Otherwise the code and name are joined
                // with " · ".
                TxtNextAcademicSubject.Text = string.IsNullOrWhiteSpace(data.ProximaMateriaCodigo) ? data.ProximaMateria : $"{data.ProximaMateriaCodigo} · {data.ProximaMateria}";
                // With positive credits, 4 credits and 3 available give "4 créditos · 3
                // disponible(s)". With zero or fewer credits, only the blocked count is shown.
                TxtNextAcademicMeta.Text = data.ProximaMateriaCreditos > 0 ? $"{data.ProximaMateriaCreditos:N0} créditos · {data.MateriasDisponibles:N0} disponible(s)" : $"{data.MateriasBloqueadas:N0} materia(s) bloqueada(s)";
                TxtNextAcademicReason.Text = data.ProximaMateriaMotivo;
            }
            catch (System.Exception)
            {
                // The exception detail is not shown here, only a general retry hint.
                ModernMessageBox.Show("No se pudo actualizar el resumen personal en este momento. Abre Mi carrera o pulsa Actualizar para volver a intentarlo.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isLoading = false;
            }
        }

        private void OpenProfile_Click(object sender, RoutedEventArgs e)
        {
            Open("MiPerfil");
        }

        private void OpenCareer_Click(object sender, RoutedEventArgs e)
        {
            Open("MiCarrera");
        }

        private void OpenSemesters_Click(object sender, RoutedEventArgs e)
        {
            Open("SemestresPersonales");
        }

        private void OpenFinances_Click(object sender, RoutedEventArgs e)
        {
            Open("FinanzasPersonales");
        }

        /// <summary>
        /// Does nothing when the application's main window is not a MainWindow.
        /// </summary>
        private static void Open(string module)
        {
            if (Application.Current.MainWindow is MainWindow main)
                main.OpenModule(module);
        }
    }
}
