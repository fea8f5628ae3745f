/*
 * Backs a settings page that loads the stored language, font and primary color through the
 * academic service and applies them to the whole application through shared resources. Each later
 * change is saved by reading the full configuration, changing one field and writing it back. The
 * _loading flag, raised while LoadAsync fills the combo boxes, stops the selection handlers from
 * saving during that fill. Other handlers show license status, test and store the connection
 * string in appsettings.json next to the executable, create, restore and locate backups, and run a
 * diagnostics report. Labels are retranslated whenever the localization service raises
 * LanguageChanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GarveRia.Data.Entities;
using GarveRia.Security.Interfaces;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;
using GarveRia.WPF.Windows;

namespace GarveRia.WPF.Pages;

public partial class ConfiguracionPage : Page
{
    private readonly IAcademicoService _academico;
    private readonly ILocalizationService _loc;
    private readonly ILicenseService _license;
    private readonly IPersonalBackupService _backup;
    private readonly IProductionDiagnosticsService _diagnostics;
    /// <summary>
    /// True only while LoadAsync sets the combo boxes from stored configuration; setting
    /// SelectedIndex raises SelectionChanged, and the handlers return early on this flag so they do
    /// not save again.
    /// </summary>
    private bool _loading;

    public ConfiguracionPage(
        IAcademicoService academico,
        ILocalizationService loc,
        ILicenseService license,
        IPersonalBackupService backup,
        IProductionDiagnosticsService diagnostics)
    {
        InitializeComponent();
        _academico = academico;
        _loc = loc;
        _license = license;
        _backup = backup;
        _diagnostics = diagnostics;
        // Loading runs on Loaded rather than in the constructor, so the configuration is read
        // again whenever WPF raises Loaded for the page.
        Loaded += async (_, _) => await LoadAsync();
        _loc.LanguageChanged += OnLanguageChanged;
        // Detaches the handler when the page leaves the visual tree, so the localization service
        // no longer holds a reference to this page.
        Unloaded += (_, _) => _loc.LanguageChanged -= OnLanguageChanged;
    }

    private async Task LoadAsync()
    {
        _loading = true;
        var cfg = await _academico.ObtenerConfiguracionAsync();
        // Turns the stored language code into a combo box position, and any unknown or missing
        // code falls to 0; for example "fr" selects index 2 while "de" selects 0. The positions
        // assume CmbIdioma lists its items in this order.
        CmbIdioma.SelectedIndex = cfg.Idioma switch { "en" => 1, "fr" => 2, "pt" => 3, _ => 0 };
        // Same mapping for the font name, where any other name selects index 0. ApplyFont below
        // still receives the stored name itself, not the selected item.
        CmbFuente.SelectedIndex = cfg.Fuente switch { "Poppins" => 1, "Segoe UI" => 2, "Roboto" => 3, "Montserrat" => 4, _ => 0 };
        // Aplicar fuente persistida
        ApplyFont(cfg.Fuente);
        // Aplicar color primario persistido
        ApplyPrimaryColor(cfg.ColorPrincipal);
        // Set explicitly here because the selection change made above is ignored while _loading is
        // true.
        _loc.SetLanguage(cfg.Idioma);
        TxtConnectionString.Text = ReadConnectionString();
        _loading = false;
        await RefreshLicenseStatusAsync();
        await RefreshBackupStatusAsync();
        // Labels are refreshed last so they match the language set above.
        ApplyLanguage();
    }

    private async void Idioma_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // The language code comes from the item's Tag, not its visible text, and an item without a
        // string Tag is ignored.
        if (CmbIdioma.SelectedItem is not ComboBoxItem item || item.Tag is not string lang) return;
        _loc.SetLanguage(lang);
        // Persistir idioma en BD
        var cfg = await _academico.ObtenerConfiguracionAsync();
        cfg.Idioma = lang;
        await _academico.GuardarConfiguracionAsync(cfg);
    }

    private async void Fuente_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Unlike the language handler, the font name is the item's Content, so the visible text is
        // what gets applied and stored.
        if (CmbFuente.SelectedItem is not ComboBoxItem item || item.Content is not string fontName) return;
        ApplyFont(fontName);
        // Persistir fuente en BD
        var cfg = await _academico.ObtenerConfiguracionAsync();
        cfg.Fuente = fontName;
        await _academico.GuardarConfiguracionAsync(cfg);
    }

    private void OnLanguageChanged(object? sender, EventArgs e) => ApplyLanguage();

    private void ApplyLanguage()
    {
        LblIdioma.Text  = _loc.T("Language");
        LblFuente.Text  = _loc.T("Font");
        LblColor.Text   = _loc.T("PrimaryColor");
    }

    private async void Color_Click(object sender, RoutedEventArgs e)
    {
        // Each color button carries its color in Tag as a string that ColorConverter can parse; it
        // is applied at once and then saved.
        if (sender is not Button btn || btn.Tag is not string hex) return;
        ApplyPrimaryColor(hex);
        // Persistir color primario en BD
        var cfg = await _academico.ObtenerConfiguracionAsync();
        cfg.ColorPrincipal = hex;
        await _academico.GuardarConfiguracionAsync(cfg);
    }

    private async Task RefreshLicenseStatusAsync()
    {
        var status = await _license.GetStatusAsync();
        TxtLicense.Text = $"Estado: {status.StatusText}\nTipo: {status.LicenseType}\nContrato: {status.ContractVersion}\nVence: {status.ExpirationDate:dd/MM/yyyy}\nDías restantes: {status.DaysRemaining}\nCódigo de equipo: {status.MachineCode}";
    }

    private async void Activar_Click(object sender, RoutedEventArgs e)
    {
        var activation = new ActivationWindow(_license);
        // Status is refreshed only when the dialog returns true; cancelling or closing it leaves
        // the text unchanged.
        if (activation.ShowDialog() == true)
        {
            await RefreshLicenseStatusAsync();
        }
    }
    
    /// <summary>
    /// Verifica si se puede conectar a la cadena de conexión actual
    /// </summary>
    private async void ProbarConexion_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The text is normalized before the test, so an empty box tests the default local
            // SQLite path, %LOCALAPPDATA% is expanded, and the database folder may be created.
            var connectionString = NormalizeConnectionString(TxtConnectionString.Text.Trim());

            // The provider is chosen by shape: only strings starting with Data Source= and ending
            // in .db go to SQLite, and anything else is tried as SQL Server.
            if (IsSqliteConnection(connectionString))
            {
                // With its default open mode Microsoft.Data.Sqlite creates a missing file, so
                // success shows the path can be opened rather than that a database already
                // existed.
                await using var sqliteConnection = new SqliteConnection(connectionString);
                await sqliteConnection.OpenAsync();
                ModernMessageBox.Show("Conexión SQLite local correcta.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await using var connection = new Microsoft.Data.SqlClient.SqlConnection(connectionString);
            await connection.OpenAsync();
            ModernMessageBox.Show("Conexión SQL Server correcta.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure, from a malformed string to an unreachable server, is shown with its
            // message instead of escaping the async void handler.
            ModernMessageBox.Show("No se pudo conectar a la base de datos:\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Guarda la cadena de conexión SOLO en appsettings.json
    /// </summary>
    private void GuardarConexion_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var settingsPath = GetAppSettingsPath();
            var json = File.ReadAllText(settingsPath);
            // A file whose content is the JSON literal null yields a null node, which is replaced
            // by an empty object; a missing file or invalid JSON throws into the catch below.
            JsonNode root = JsonNode.Parse(json) ?? new JsonObject();
            if (root["ConnectionStrings"] == null)
                root["ConnectionStrings"] = new JsonObject();

            // Stores the trimmed text as typed, without the normalization used when testing, so
            // %LOCALAPPDATA% and an empty value are written unexpanded.
            root["ConnectionStrings"]!["DefaultConnection"] = TxtConnectionString.Text.Trim();
            // The whole document is rewritten indented; other settings are kept because they
            // remain in the parsed tree.
            File.WriteAllText(settingsPath, root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            ModernMessageBox.Show("Conexión guardada. Reinicie GARVERIA para aplicar el cambio.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show("No se pudo guardar appsettings.json:\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private async Task RefreshBackupStatusAsync()
    {
        var status = await _backup.GetStatusAsync();
        // Creating a backup is enabled only when the backup service reports backups as available.
        BtnCreateBackup.IsEnabled = status.BackupAvailable;
        // The stored UTC time is shown in local time on a 12-hour clock, for example 14:05 UTC at
        // UTC−5 shows as 9:05 followed by the culture's AM/PM designator.
        var ultimoRespaldo = status.LastBackupUtc.HasValue ? status.LastBackupUtc.Value.ToLocalTime().ToString("dd/MM/yyyy h:mm tt") : "Todavía no has creado un respaldo";
        TxtBackupStatus.Text = status.BackupAvailable
            ? $"Último respaldo: {ultimoRespaldo} · Copias conservadas: {status.BackupCount}"
            : "La protección automática está disponible cuando GARVERIA utiliza su base local SQLite.";
        // A message left by the last restore, if any, is added on its own line.
        if (!string.IsNullOrWhiteSpace(status.LastRestoreMessage))
            TxtBackupStatus.Text += "\n" + status.LastRestoreMessage;
        TxtBackupFolder.Text = "Carpeta protegida: " + status.BackupDirectory;
    }

    private async void CrearRespaldo_Click(object sender, RoutedEventArgs e)
    {
        // Status is read here only to start the dialog in the backup folder; the suggested file
        // name carries the local year, month, day, hour and minute.
        var status = await _backup.GetStatusAsync();
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar respaldo de GARVERIA",
            Filter = "Respaldo de GARVERIA (*.ucbackup)|*.ucbackup",
            DefaultExt = ".ucbackup",
            AddExtension = true,
            InitialDirectory = status.BackupDirectory,
            FileName = $"GARVERIA-Respaldo-{DateTime.Now:yyyyMMdd-HHmm}.ucbackup"
        };
        // Returning when the dialog is cancelled or closed creates nothing.
        if (save.ShowDialog() != true) return;

        // Disabled while the backup runs so repeated clicks cannot start a second one; the finally
        // block turns it back on even if CreateBackupAsync throws.
        BtnCreateBackup.IsEnabled = false;
        try
        {
            var result = await _backup.CreateBackupAsync(save.FileName, false);
            ModernMessageBox.Show(result.Message, "GARVERIA", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // The status line is refreshed only after a successful backup, so a failure leaves the
            // previous count and time shown.
            if (result.Success) await RefreshBackupStatusAsync();
        }
        finally
        {
            BtnCreateBackup.IsEnabled = true;
        }
    }

    private async void RestaurarRespaldo_Click(object sender, RoutedEventArgs e)
    {
        var status = await _backup.GetStatusAsync();
        var open = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Seleccionar respaldo de GARVERIA",
            Filter = "Respaldo de GARVERIA (*.ucbackup)|*.ucbackup",
            DefaultExt = ".ucbackup",
            CheckFileExists = true,
            Multiselect = false,
            InitialDirectory = status.BackupDirectory
        };
        if (open.ShowDialog() != true) return;

        // After a file is chosen, any answer other than Yes aborts before the service is called.
        var confirmacion = ModernMessageBox.Show("GARVERIA validará el respaldo y reemplazará la información actual al reiniciar.\n\nAntes de restaurar se conservará automáticamente una copia de recuperación. ¿Deseas continuar?", "Confirmar restauración", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirmacion != MessageBoxResult.Yes) return;

        // The service validates and stages the file; as the messages state, replacement of current
        // data happens on the next start.
        var result = await _backup.ValidateAndStageRestoreAsync(open.FileName);
        ModernMessageBox.Show(result.Message + (result.RestartRequired ? "\n\nGARVERIA se cerrará ahora. Ábrelo nuevamente para completar el proceso." : string.Empty), "GARVERIA", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        // The application exits only when staging succeeded and the service asks for a restart; a
        // failed validation leaves it running.
        if (result.Success && result.RestartRequired)
            System.Windows.Application.Current.Shutdown();
    }

    private async void AbrirCarpetaRespaldos_Click(object sender, RoutedEventArgs e)
    {
        var status = await _backup.GetStatusAsync();
        // The folder is created first so the shell has an existing directory to open; with
        // UseShellExecute the path opens in the system file browser.
        Directory.CreateDirectory(status.BackupDirectory);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = status.BackupDirectory,
            UseShellExecute = true
        });
    }

    private async void EjecutarDiagnostico_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the finally block, so only one diagnostic run happens at
        // a time.
        BtnRunDiagnostics.IsEnabled = false;
        TxtDiagnosticsStatus.Text = "Comprobando la instalación y tus datos…";
        try
        {
            var report = await _diagnostics.RunAsync();
            // The first line summarizes the report, showing the error count only when
            // IsProductionReady is false.
            var lines = new List<string>
            {
                report.IsProductionReady ? $"Diagnóstico correcto · versión {report.Version}" : $"Diagnóstico con {report.ErrorCount} error(es) · versión {report.Version}"
            };
            foreach (var item in report.Items)
            {
                // Any status other than the two known strings, including an unexpected one, is
                // shown as ×.
                var symbol = item.Status switch { "Correcto" => "✓", "Advertencia" => "!", _ => "×" };
                lines.Add($"{symbol} {item.Area}: {item.Detail}");
            }
            TxtDiagnosticsStatus.Text = string.Join(Environment.NewLine, lines);
            // The text color reflects the overall result; the not-ready case uses the same brush
            // as the error path below.
            TxtDiagnosticsStatus.Foreground = report.IsProductionReady
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(134, 239, 172))
                : new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
        }
        catch (Exception ex)
        {
            TxtDiagnosticsStatus.Text = "No se pudo completar el diagnóstico. Revisa el registro de errores de GARVERIA.";
            TxtDiagnosticsStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(252, 165, 165));
            ModernMessageBox.Show("No se pudo completar el diagnóstico del sistema." + Environment.NewLine + Environment.NewLine + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnRunDiagnostics.IsEnabled = true;
        }
    }

    private static void ApplyPrimaryColor(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return;
        // Replacing the PrimaryBrush resource updates elements that reference it as a dynamic
        // resource; ConvertFromString throws on a string it cannot parse.
        System.Windows.Application.Current.Resources["PrimaryBrush"] = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
    }

    /// <summary>
    /// Aplica la fuente seleccionada a toda la aplicación
    /// </summary>
    private static void ApplyFont(string fontName)
    {
        if (string.IsNullOrWhiteSpace(fontName)) return;
        // The resource serves elements that reference AppFontFamily, while the main window is also
        // set directly so elements inheriting the font through the visual tree follow it.
        var family = new System.Windows.Media.FontFamily(fontName);
        System.Windows.Application.Current.Resources["AppFontFamily"] = family;
        // Aplicar a la ventana principal
        if (System.Windows.Application.Current.MainWindow is System.Windows.Controls.Control mainCtrl)
            mainCtrl.FontFamily = family;
    }

    /// <summary>
    /// Lee la cadena de conexión directamente del archivo appsettings.json
    /// en el directorio de salida para evitar caché de IConfiguration
    /// </summary>
    private static string ReadConnectionString()
    {
        try
        {
            var settingsPath = GetAppSettingsPath();
            var json = File.ReadAllText(settingsPath);
            var root = JsonNode.Parse(json);
            // Any missing level gives an empty string; a non-string value makes GetValue throw,
            // which the catch also turns into an empty string.
            return root?["ConnectionStrings"]?["DefaultConnection"]?.GetValue<string>()
                   ?? string.Empty;
        }
        catch
        {
            // A missing or unreadable file or invalid JSON all leave the text box blank instead of
            // failing the page load.
            return string.Empty;
        }
    }

    /// <summary>
    /// Resolved next to the running executable, not against the current working directory.
    /// </summary>
    private static string GetAppSettingsPath() => Path.Combine(AppContext.BaseDirectory, "appsettings.json");

    /// <summary>
    /// For example "Data Source=C:\data\app.db" counts as SQLite, while "Data
    /// Source=app.db;Cache=Shared" does not because it does not end in .db.
    /// </summary>
    private static bool IsSqliteConnection(string connectionString) =>
        connectionString.TrimStart().StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)
        && connectionString.EndsWith(".db", StringComparison.OrdinalIgnoreCase);

    private static string NormalizeConnectionString(string connectionString)
    {
        // An empty or whitespace entry falls back to the default local database under
        // %LOCALAPPDATA%.
        var normalized = string.IsNullOrWhiteSpace(connectionString)
            ? "Data Source=%LOCALAPPDATA%\\RENTATRO\\GARVERIA\\garveria.db"
            : connectionString;
        // The placeholder is replaced without regard to case, so %localappdata% is expanded too,
        // using the environment override when it is set.
        normalized = normalized.Replace("%LOCALAPPDATA%", ResolveLocalApplicationData(), StringComparison.OrdinalIgnoreCase);

        if (IsSqliteConnection(normalized))
        {
            // The builder extracts the file path so its folder exists before SQLite opens the
            // file; a bare file name has no directory part and nothing is created.
            var directory = Path.GetDirectoryName(new SqliteConnectionStringBuilder(normalized).DataSource);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        }

        return normalized;
    }

    private static string ResolveLocalApplicationData()
    {
        // The GARVERIA_LOCALAPPDATA environment variable, when set, replaces the user's
        // LocalApplicationData folder. A relative value is resolved against the current directory.
        var sandboxRoot = Environment.GetEnvironmentVariable("GARVERIA_LOCALAPPDATA");
        return string.IsNullOrWhiteSpace(sandboxRoot)
            ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
            : Path.GetFullPath(sandboxRoot);
    }
}
