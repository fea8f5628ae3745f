/*
 * Sets up and runs the desktop application. A generic host reads appsettings.json, registers a
 * database context plus the services, windows and pages, and chooses SQLite or SQL Server from the
 * connection string. Before the host is built, any pending restore is applied and three
 * process-wide exception handlers are attached. OnStartup then runs its gates in order: initialize
 * the database, set the language, check the license, run first-user setup or a forced password
 * change, log in, try an automatic backup, and finally show the main window. Declining any gate
 * ends the process.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using GarveRia.Data.Context;
using GarveRia.Data.Runtime;
using GarveRia.Security.Interfaces;
using GarveRia.Security.Services;
using GarveRia.Services.Implementations;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.Infrastructure;
using GarveRia.WPF.Pages;
using GarveRia.WPF.UI;
using GarveRia.WPF.Windows;
using Microsoft.Extensions.Hosting;

namespace GarveRia.WPF;

/// <summary>
/// Full-route application host: dependency injection, lifecycle supervision and first-run gates.
/// </summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Assigned once in the constructor and read by OnStartup and OnExit. Before the constructor
    /// runs it holds null despite the non-nullable type.
    /// </summary>
    public static IHost AppHost { get; private set; } = null!;

    public App()
    {
        // A restore must happen before EF Core opens the SQLite single file. This is
        // intentionally synchronous: no feature page may see a half-restored database.
        BackupRestoreBootstrapper.ApplyPendingRestoreIfPresent();

        // OnExit detaches these three handlers again. Only the dispatcher handler keeps the UI
        // alive by marking the exception handled; the other two only log.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        AppHost = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(config =>
            {
                // Resolving against the executable's folder means the settings file is found even
                // when the process starts from a different working directory.
                config.SetBasePath(AppContext.BaseDirectory);
                // Because the file is not optional, a missing appsettings.json makes Build throw
                // inside the constructor, outside the try block in OnStartup.
                config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
            })
            .ConfigureServices((context, services) =>
            {
                // This runs during Build, so a missing SQLite folder is created before any context
                // exists.
                var connectionString = NormalizeConnectionString(context.Configuration.GetConnectionString("DefaultConnection"));

                // The context is transient, so every resolution gets a fresh AppDbContext, while
                // the options built here are created once and shared.
                services.AddDbContext<AppDbContext>(options =>
                {
                    // For example, "Data Source=C:\x\garveria.db" selects SQLite, while "Data
                    // Source=srv;Initial Catalog=G" selects SQL Server because it does not end in
                    // .db.
                    if (IsSqliteConnection(connectionString))
                    {
                        options.UseSqlite(connectionString);
                    }
                    else
                    {
                        options.UseSqlServer(connectionString);
                    }
                }, contextLifetime: ServiceLifetime.Transient, optionsLifetime: ServiceLifetime.Singleton);
                // Singletons are shared by every window and service resolved from the host for the
                // process lifetime, unlike the transient services below.
                services.AddSingleton<UserSessionContext>();
                services.AddSingleton<MachineCodeService>();
                services.AddSingleton<LocalLicenseStateStore>();
                services.AddTransient<IAuthService, AuthService>();
                services.AddTransient<ILicenseService, LicenseService>();
                services.AddTransient<DatabaseInitializer>();
                services.AddTransient<IAcademicoService, AcademicoService>();
                services.AddTransient<IInscripcionService, InscripcionService>();
                services.AddTransient<IInscripcionComprobanteService, InscripcionComprobanteService>();
                services.AddTransient<IFinanzasService, FinanzasService>();
                services.AddSingleton<IFinanzasDocumentoService, FinanzasDocumentoService>();
                services.AddTransient<ICreditoService, CreditoService>();
                services.AddTransient<IBecaService, BecaService>();
                services.AddTransient<IHistorialAcademicoService, HistorialAcademicoService>();
                services.AddTransient<ICobranzaService, CobranzaService>();
                services.AddSingleton<ICobranzaDocumentoService, CobranzaDocumentoService>();
                services.AddSingleton<IHistorialDocumentoService, HistorialDocumentoService>();
                services.AddSingleton<ICreditoDocumentoService, CreditoDocumentoService>();
                services.AddSingleton<ILocalizationService, LocalizationService>();
                services.AddTransient<IPensumPdfImportService, PensumPdfImportService>();
                services.AddTransient<IPensumImportService, PensumImportService>();
                services.AddTransient<IRutaAcademicaService, RutaAcademicaService>();
                services.AddTransient<IPersonalWorkspaceService, PersonalWorkspaceService>();
                services.AddTransient<IPersonalBackupService, PersonalBackupService>();
                services.AddTransient<IProductionDiagnosticsService, ProductionDiagnosticsService>();
                // Windows and pages are transient, so each resolution builds a new instance with
                // its own dependencies.
                services.AddTransient<InitialSetupWindow>();
                services.AddTransient<LoginWindow>();
                services.AddTransient<ActivationWindow>();
                services.AddTransient<MainWindow>();
                services.AddTransient<DashboardPage>();
                services.AddTransient<MiPerfilPage>();
                services.AddTransient<MiCarreraPage>();
                services.AddTransient<SemestresPersonalesPage>();
                services.AddTransient<MisCalificacionesPage>();
                services.AddTransient<FinanzasPersonalesPage>();
                services.AddTransient<DocumentosPersonalesPage>();
                services.AddTransient<EstudiantesPage>();
                services.AddTransient<CarrerasPage>();
                services.AddTransient<MateriasPage>();
                services.AddTransient<PensumPage>();
                services.AddTransient<PeriodosPage>();
                services.AddTransient<InscripcionPage>();
                services.AddTransient<FacturacionPage>();
                services.AddTransient<CreditosPage>();
                services.AddTransient<PagosPage>();
                services.AddTransient<CajaPage>();
                services.AddTransient<BecasPage>();
                services.AddTransient<HistorialAcademicoPage>();
                services.AddTransient<ReportesPage>();
                services.AddTransient<EstadoCuentaPage>();
                services.AddTransient<ConfiguracionPage>();
                services.AddTransient<SeguridadPage>();
            })
            .Build();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        try
        {
            // Under the default shutdown mode, closing the first modal dialog (activation, setup
            // or login) would end the application before the main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            await AppHost.StartAsync();
            // Services resolved here are released when OnStartup returns. That is why long-lived
            // objects such as the main window come from AppHost.Services instead.
            using var startupScope = AppHost.Services.CreateScope();
            var startupServices = startupScope.ServiceProvider;

            // The database must be initialized first, because the configuration read two lines
            // below comes from it.
            await startupServices.GetRequiredService<DatabaseInitializer>().InitializeAsync();
            var localization = AppHost.Services.GetRequiredService<ILocalizationService>();
            var config = await startupServices.GetRequiredService<IAcademicoService>().ObtenerConfiguracionAsync();
            // The language is applied before any dialog is created, so every startup window
            // appears in the configured language.
            localization.SetLanguage(config.Idioma);
            UiLocalizationManager.Initialize(localization);
            // The license gate runs before the restore notice and before any user check or login.
            if (!await EnsureValidLicenseAsync(startupServices))
            {
                Shutdown();
                return;
            }

            var backupRestoreMessage = BackupRestoreBootstrapper.ConsumeLastMessage();
            if (!string.IsNullOrWhiteSpace(backupRestoreMessage))
            {
                ModernMessageBox.Show(backupRestoreMessage, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            var authService = startupServices.GetRequiredService<IAuthService>();
            // With no users, the setup dialog must succeed. The flow then still continues to the
            // login window below.
            if (!await authService.HasUsersAsync())
            {
                var initialSetupWindow = startupServices.GetRequiredService<InitialSetupWindow>();
                if (initialSetupWindow.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
            }
            else
            {
                // A non-blank name means that account must get a new password before login. The
                // dialog is built directly rather than resolved from the container.
                var legacyDefaultUser = await authService.GetLegacyDefaultUserNameAsync();
                if (!string.IsNullOrWhiteSpace(legacyDefaultUser))
                {
                    // Existing test databases may still contain the old weak bootstrap account.
                    // Keep their data, but force a replacement before reaching the new main menu.
                    var mandatoryReset = new ChangePasswordWindow(authService, legacyDefaultUser);
                    if (mandatoryReset.ShowDialog() != true)
                    {
                        Shutdown();
                        return;
                    }
                }
            }

            var login = startupServices.GetRequiredService<LoginWindow>();
            if (login.ShowDialog() != true)
            {
                Shutdown();
                return;
            }

            try
            {
                // The backup is attempted only after a successful login.
                await startupServices.GetRequiredService<IPersonalBackupService>().EnsureAutomaticBackupAsync();
            }
            catch (Exception backupException)
            {
                // The main menu must remain usable even when the external backup folder is locked,
                // removable or temporarily unavailable. The failure is logged for support.
                LogException("AUTOMATIC_BACKUP", backupException);
            }

            var main = AppHost.Services.GetRequiredService<MainWindow>();
            // The main window is assigned before the shutdown mode changes, so closing this window
            // is what ends the process from here on.
            MainWindow = main;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            main.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            main.WindowState = WindowState.Maximized;
            main.Show();
            main.Activate();

            // For example, the arguments "--open-module Caja" yield "Caja". Opening it is queued
            // on the dispatcher so it runs after the window has been shown and activated.
            var startupModule = GetStartupModule(e.Args);
            if (!string.IsNullOrWhiteSpace(startupModule))
            {
                main.Dispatcher.BeginInvoke(() => main.OpenModule(startupModule));
            }
        }
        catch (Exception exception)
        {
            // The reference uses UTC in yyyyMMdd-HHmmss form. It is both shown to the user and
            // written into the log, so the two can be matched.
            var reference = $"STARTUP-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
            LogException(reference, exception);
            ModernMessageBox.Show(
                "GARVERIA no pudo iniciar correctamente.\n\nEl detalle técnico fue guardado de forma segura para diagnóstico. Cierra cualquier otra instancia de GARVERIA y vuelve a intentarlo.\n\nCódigo: " + reference,
                "GARVERIA",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // An explicit Shutdown is required because, until the main window is shown, the mode
            // is OnExplicitShutdown and the process would otherwise stay alive with no window.
            Shutdown();
        }
    }

    protected override async void OnExit(ExitEventArgs e)
    {
        // Detaches exactly the handlers attached in the constructor.
        DispatcherUnhandledException -= OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;

        if (AppHost is not null)
        {
            await AppHost.StopAsync();
            AppHost.Dispose();
        }

        base.OnExit(e);
    }

    /// <summary>
    /// Returns true at once when the stored status is valid. Otherwise it requires both a true
    /// dialog result and a second status query that reports valid. That query uses a newly resolved
    /// transient service, not the first instance.
    /// </summary>
    private static async Task<bool> EnsureValidLicenseAsync(IServiceProvider services)
    {
        var license = services.GetRequiredService<ILicenseService>();
        var status = await license.GetStatusAsync();
        if (status.IsValid)
        {
            return true;
        }

        var activation = services.GetRequiredService<ActivationWindow>();
        return activation.ShowDialog() == true && (await services.GetRequiredService<ILicenseService>().GetStatusAsync()).IsValid;
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LogException("UI", e.Exception);
        // The user sees the top exception message plus at most one inner message. Setting Handled
        // lets the application keep running.
        ModernMessageBox.Show("Ocurrió un error inesperado. El detalle fue registrado para diagnóstico.\n\n" + BuildExceptionMessage(e.Exception), "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // An exception object that is not an Exception is ignored and not logged.
        if (e.ExceptionObject is Exception exception)
        {
            LogException("DOMAIN", exception);
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LogException("TASK", e.Exception);
        // Marking the exception observed stops the task scheduler from escalating it after it has
        // been logged.
        e.SetObserved();
    }
    /// <summary>
    /// The file name uses local time, so one log file is written per local calendar day, for
    /// example garveria-2024-01-15.log, while each entry carries the full round-trip timestamp.
    /// </summary>
    private static void LogException(string source, Exception exception)
    {
        try
        {
            // The folder follows the same local-data root as the default database, so
            // GARVERIA_LOCALAPPDATA redirects both.
            var logsDirectory = Path.Combine(ResolveLocalApplicationData(), "RENTATRO", "GARVERIA", "Logs");
            Directory.CreateDirectory(logsDirectory);
            var logPath = Path.Combine(logsDirectory, $"garveria-{DateTime.Now:yyyy-MM-dd}.log");
            // Each entry is the timestamp, the source tag and the full exception text, followed by
            // a line of 100 dashes.
            File.AppendAllText(logPath, $"[{DateTime.Now:O}] [{source}] {exception}\n{new string('-', 100)}\n");
        }
        catch
        {
            // La aplicación nunca debe bloquearse por no poder escribir el log.
        }
    }
    /// <summary>
    /// Only the first inner exception is included; deeper ones are dropped.
    /// </summary>
    private static string BuildExceptionMessage(Exception exception)
    {
        return exception.InnerException is null
            ? exception.Message
            : exception.Message + "\n\n" + exception.InnerException.Message;
    }

    /// <summary>
    /// Both checks are case-insensitive. Leading whitespace is trimmed but trailing text is not, so
    /// "Data Source=a.db;" fails the .db test and is sent to SQL Server.
    /// </summary>
    private static bool IsSqliteConnection(string connectionString)
    {
        return connectionString.TrimStart().StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)
            && connectionString.EndsWith(".db", StringComparison.OrdinalIgnoreCase);
    }

    private static string? GetStartupModule(string[] args)
    {
        // The first "--open-module" wins. If it is the last argument, there is no value and null
        // is returned.
        for (var index = 0; index < args.Length; index++)
        {
            if (args[index].Equals("--open-module", StringComparison.OrdinalIgnoreCase))
            {
                return index + 1 < args.Length ? args[index + 1] : null;
            }
        }

        return null;
    }

    private static string NormalizeConnectionString(string? connectionString)
    {
        // El valor por omisi\u00f3n no contiene credenciales ni rutas de un equipo puntual.
        // Se resuelve en LocalAppData s\u00f3lo en tiempo de ejecuci\u00f3n para no heredar la BD de Admin en Windows.
        var defaultDataSource = Path.Combine("%LOCALAPPDATA%", "RENTATRO", "GARVERIA", "garveria.db");
        // A null or blank setting falls back to the default file. The placeholder is replaced
        // wherever it appears and in any letter case.
        var normalized = string.IsNullOrWhiteSpace(connectionString) ? $"Data Source={defaultDataSource}" : connectionString;
        normalized = normalized.Replace("%LOCALAPPDATA%", ResolveLocalApplicationData(), StringComparison.OrdinalIgnoreCase);

        if (IsSqliteConnection(normalized))
        {
            // The builder extracts the file path from Data Source. A bare file name has no
            // directory part, so nothing is created and the file is relative to the working
            // directory.
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(normalized);
            var directory = Path.GetDirectoryName(builder.DataSource);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        return normalized;
    }

    private static string ResolveLocalApplicationData()
    {
        // Permite aislar una instalaci\u00f3n o una prueba cambiando \u00fanicamente la variable de entorno.
        var providedPath = Environment.GetEnvironmentVariable("GARVERIA_LOCALAPPDATA");
        if (!string.IsNullOrWhiteSpace(providedPath))
        {
            // A relative value is expanded against the current working directory.
            return Path.GetFullPath(providedPath);
        }

        // Without the variable, the per-user local application data folder is used.
        return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }
}
