/*
 * Hosts the signed-in shell: a sidebar whose buttons carry string tags, a frame that shows the
 * page for the chosen tag, and a periodic license check. Each navigation resolves its page from a
 * new dependency-injection scope and keeps that scope alive until the next successful navigation
 * or until the window closes. On load the window shows the Dashboard, then reads the license
 * status once and starts a ten-minute timer. Each tick re-reads the status, and if it is not
 * valid, asks for activation in a modal window. The application shuts down when that activation is
 * declined or fails, or when a status check throws.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GarveRia.Security.Interfaces;
using GarveRia.WPF.Pages;
using GarveRia.WPF.Windows;
using Microsoft.Extensions.DependencyInjection;
using GarveRia.WPF.UI;
using System.Windows.Threading;

namespace GarveRia.WPF
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Root provider that every page navigation and every license check creates its own scope
        /// from.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        private readonly DispatcherTimer _licenseTimer;
        /// <summary>
        /// Owns the services resolved for the page now shown in MainFrame, and is disposed when it
        /// is replaced or when the window closes.
        /// </summary>
        private IServiceScope? _currentPageScope;
        /// <summary>
        /// Set while a tick's check is in progress, so a tick that fires during its awaits returns
        /// at once instead of starting a second check.
        /// </summary>
        private bool _checkingLicense;

        public MainWindow(IServiceProvider serviceProvider)
        {
            InitializeComponent();
            _serviceProvider = serviceProvider;
            // The timer is only started in MainWindow_Loaded, after the first status read
            // succeeds.
            _licenseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(10)
            };
            _licenseTimer.Tick += LicenseTimer_Tick;
            Loaded += MainWindow_Loaded;
            Closed += MainWindow_Closed;
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The Dashboard is shown before the license read finishes, and if that read throws,
            // the application is shut down.
            NavigateTo("Dashboard");

            try
            {
                using var licenseScope = _serviceProvider.CreateScope();
                var licenseService = licenseScope.ServiceProvider.GetRequiredService<ILicenseService>();
                // The status text is shown here without testing IsValid, and validity is acted on
                // by LicenseTimer_Tick.
                UpdateLicenseStatusText(await licenseService.GetStatusAsync());
                _licenseTimer.Start();
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show(
                    "No se pudo comprobar la licencia al abrir la sesión.\n\n" + ex.Message,
                    "GARVERIA",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            // Stopping and unhooking the timer keeps a tick from running after the window is gone,
            // and disposing the scope releases the services resolved for the last page.
            _licenseTimer.Stop();
            _licenseTimer.Tick -= LicenseTimer_Tick;
            _currentPageScope?.Dispose();
            _currentPageScope = null;
        }

        private void Nav_Click(object sender, RoutedEventArgs e)
        {
            // Only elements whose Tag is a string navigate, and any other sender is ignored.
            if (sender is FrameworkElement fe && fe.Tag is string tag)
            {
                NavigateTo(tag);
            }
        }

        /// <summary>
        /// Lets other code open a module with the same tags the sidebar buttons use.
        /// </summary>
        public void OpenModule(string tag)
        {
            NavigateTo(tag);
        }

        private void NavigateTo(string tag)
        {
            IServiceScope? newScope = null;

            try
            {
                // A fresh scope per navigation gives the page new scoped services, and a tag not
                // listed below still opens the Dashboard.
                newScope = _serviceProvider.CreateScope();
                var services = newScope.ServiceProvider;

                object page = tag switch
                {
                    "Dashboard" => services.GetRequiredService<DashboardPage>(),
                    "MiPerfil" => services.GetRequiredService<MiPerfilPage>(),
                    "MiCarrera" => services.GetRequiredService<MiCarreraPage>(),
                    "SemestresPersonales" => services.GetRequiredService<SemestresPersonalesPage>(),
                    "MisCalificaciones" => services.GetRequiredService<MisCalificacionesPage>(),
                    "FinanzasPersonales" => services.GetRequiredService<FinanzasPersonalesPage>(),
                    "DocumentosPersonales" => services.GetRequiredService<DocumentosPersonalesPage>(),
                    "Estudiantes" => services.GetRequiredService<EstudiantesPage>(),
                    "Materias" => services.GetRequiredService<MateriasPage>(),
                    "Carreras" => services.GetRequiredService<CarrerasPage>(),
                    "Pensum" => services.GetRequiredService<PensumPage>(),
                    "Periodos" => services.GetRequiredService<PeriodosPage>(),
                    "Inscripcion" => services.GetRequiredService<InscripcionPage>(),
                    "Creditos" => services.GetRequiredService<CreditosPage>(),
                    "Facturacion" => services.GetRequiredService<FacturacionPage>(),
                    "Pagos" => services.GetRequiredService<PagosPage>(),
                    "Caja" => services.GetRequiredService<CajaPage>(),
                    "Becas" => services.GetRequiredService<BecasPage>(),
                    "HistorialAcademico" => services.GetRequiredService<HistorialAcademicoPage>(),
                    "Reportes" => services.GetRequiredService<ReportesPage>(),
                    "EstadoCuenta" => services.GetRequiredService<EstadoCuentaPage>(),
                    "Configuracion" => services.GetRequiredService<ConfiguracionPage>(),
                    "Seguridad" => services.GetRequiredService<SeguridadPage>(),
                    _ => services.GetRequiredService<DashboardPage>()
                };

                MainFrame.Navigate(page);
                // The highlighted button is the tag's root, so "Pagos" shows PagosPage but
                // highlights the "FinanzasPersonales" button.
                UpdateActiveButton(ResolveRootTag(tag));

                // Las pantallas cambian su interfaz según permisos. No conservar
                // el historial evita restaurar una pantalla antes de reevaluar
                // el nuevo perfil de acceso.
                while (MainFrame.NavigationService?.CanGoBack == true)
                {
                    MainFrame.NavigationService.RemoveBackEntry();
                }

                // Ownership passes to the field here, and nulling newScope stops the finally block
                // from disposing it. If any earlier step throws, finally disposes the new scope
                // and the previous page's scope stays current.
                _currentPageScope?.Dispose();
                _currentPageScope = newScope;
                newScope = null;
            }
            catch (Exception ex)
            {
                // The inner exception's message is appended when there is one.
                ModernMessageBox.Show(
                    "No se pudo abrir el módulo seleccionado.\n\n" + ex.Message + (ex.InnerException is null ? string.Empty : "\n\n" + ex.InnerException.Message),
                    "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                newScope?.Dispose();
            }
        }

        private void UpdateActiveButton(string activeTag)
        {
            // Only Buttons that are direct children of NavPanel are restyled, matched by an
            // ordinal comparison of their Tag text.
            foreach (var child in NavPanel.Children.OfType<Button>())
            {
                var isActive = string.Equals(child.Tag?.ToString(), activeTag, StringComparison.Ordinal);
                // FindResource throws if the PrimaryBrush resource is not found, and each inactive
                // button gets a transparent background and a newly created slate-coloured brush.
                child.Background = isActive ? (System.Windows.Media.Brush)FindResource("PrimaryBrush") : System.Windows.Media.Brushes.Transparent;
                child.Foreground = isActive ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225));
            }
        }

        /// <summary>
        /// Maps sub-module tags to the sidebar button they belong under. Any tag not listed,
        /// including the root tags themselves, maps to itself.
        /// </summary>
        private static string ResolveRootTag(string tag)
        {
            return tag switch
            {
                "Carreras" or "Materias" or "Pensum" => "MiCarrera",
                "Periodos" or "Inscripcion" => "SemestresPersonales",
                "HistorialAcademico" => "MisCalificaciones",
                "Creditos" or "Facturacion" or "Pagos" or "Becas" or "Caja" or "EstadoCuenta" => "FinanzasPersonales",
                _ => tag
            };
        }

        private async void LicenseTimer_Tick(object? sender, EventArgs e)
        {
            if (_checkingLicense) return;

            try
            {
                _checkingLicense = true;
                // The scope lives until the handler ends, so the activation window and the second
                // status read below come from it.
                using var licenseScope = _serviceProvider.CreateScope();
                var licenseServices = licenseScope.ServiceProvider;
                var licenseService = licenseServices.GetRequiredService<ILicenseService>();
                var status = await licenseService.GetStatusAsync();
                if (status.IsValid)
                {
                    UpdateLicenseStatusText(status);
                    return;
                }

                // The timer stays stopped while the user is in the dialog and is restarted only
                // after a valid status is read again.
                _licenseTimer.Stop();
                var activationWindow = licenseServices.GetRequiredService<ActivationWindow>();
                activationWindow.Owner = this;

                // Any result other than true, such as cancelling or closing the dialog, shuts the
                // application down.
                var result = activationWindow.ShowDialog();
                if (result != true)
                {
                    Application.Current.Shutdown();
                    return;
                }

                // Activation is trusted only if a fresh status read then reports the license as
                // valid.
                status = await licenseServices.GetRequiredService<ILicenseService>().GetStatusAsync();
                if (!status.IsValid)
                {
                    Application.Current.Shutdown();
                    return;
                }

                _licenseTimer.Start();
            }
            catch (Exception ex)
            {
                // Any exception, whether from the status read or the dialog, stops the checks and
                // shuts the application down.
                _licenseTimer.Stop();
                ModernMessageBox.Show(
                    "No se pudo verificar el estado de la licencia. GARVERIA se cerrará para proteger la información.\n\n" + ex.Message,
                    "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
            finally
            {
                _checkingLicense = false;
            }
        }

        private void UpdateLicenseStatusText(GarveRia.Security.Models.LicenseStatus status)
        {
            // For LicenseType "Demo" with DaysRemaining 5, the text is "Prueba · 5 días", while
            // any other type shows "Licencia " followed by the type.
            TxtSystemStatus.Text = status.LicenseType == "Demo"
                ? $"Prueba · {status.DaysRemaining} días"
                : $"Licencia " + status.LicenseType;
            TxtSystemStatus.Foreground = System.Windows.Media.Brushes.LightGreen;
        }
    }
}
