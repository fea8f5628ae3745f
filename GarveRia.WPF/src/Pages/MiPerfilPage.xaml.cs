/*
 * Loads and saves the user's personal profile. LoadAsync fetches the career list, then the stored
 * profile, and copies its fields into the form; Save_Click sends the form back as a
 * PersonalProfileSaveDto. Both methods share the _loading flag and disable the save button while
 * they work, so a save cannot start during a load or another save.
 */
using System.Windows;
using System.Windows.Controls;
using GarveRia.Services.DTOs;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class MiPerfilPage : Page
{
    private readonly IPersonalWorkspaceService _personal;
    private bool _loading;

    public MiPerfilPage(IPersonalWorkspaceService personal)
    {
        InitializeComponent();
        _personal = personal;
        Loaded += MiPerfilPage_Loaded;
    }

    private async void MiPerfilPage_Loaded(object sender, RoutedEventArgs e)
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_loading) return;
        try
        {
            _loading = true;
            BtnSave.IsEnabled = false;

            // Careers are loaded before the profile so the combo box already holds its items when
            // SelectedValue is set to the profile's CarreraId.
            var careers = await _personal.ObtenerCarrerasAsync();
            CmbCarrera.ItemsSource = careers;

            var profile = await _personal.ObtenerPerfilAsync();
            TxtMatricula.Text = profile.Matricula;
            TxtNombres.Text = profile.Nombres;
            TxtApellidos.Text = profile.Apellidos;
            TxtDocumento.Text = profile.Documento;
            TxtTelefono.Text = profile.Telefono;
            TxtEmail.Text = profile.Email;
            // A profile that does not exist yet starts with today's date instead of a stored entry
            // date.
            DpFechaIngreso.SelectedDate = profile.Existe ? profile.FechaIngreso : DateTime.Today;
            CmbCarrera.SelectedValue = profile.CarreraId;
            TxtIndex.Text = profile.IndiceAcademico.ToString("N2");
            // An empty career list takes precedence over the profile state, since saving needs a
            // selected career.
            TxtStatus.Text = careers.Count == 0
                ? "Primero crea tu carrera usando el botón Organizar."
                : profile.Existe ? "Perfil personal cargado." : "Completa los datos para crear tu perfil personal.";
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show("No se pudo cargar tu perfil.\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _loading = false;
            // Runs after failures too, so the save button is re-enabled even when loading failed.
            BtnSave.IsEnabled = true;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        try
        {
            _loading = true;
            BtnSave.IsEnabled = false;
            // With no selection SelectedValue is null and fails this pattern. The exception is
            // caught below and shown as a warning like any service error.
            if (CmbCarrera.SelectedValue is not int carreraId)
                throw new InvalidOperationException("Selecciona tu carrera. Si todavía no existe, utiliza Organizar.");

            var saved = await _personal.GuardarPerfilAsync(new PersonalProfileSaveDto
            {
                Matricula = TxtMatricula.Text,
                Nombres = TxtNombres.Text,
                Apellidos = TxtApellidos.Text,
                Documento = TxtDocumento.Text,
                FechaIngreso = DpFechaIngreso.SelectedDate ?? DateTime.Today,
                Telefono = TxtTelefono.Text,
                Email = TxtEmail.Text,
                CarreraId = carreraId
            });

            // Only the index and status are refreshed from the saved result; the other fields keep
            // what the user typed.
            TxtIndex.Text = saved.IndiceAcademico.ToString("N2");
            TxtStatus.Text = "Perfil guardado correctamente.";
            ModernMessageBox.Show("Tu perfil personal fue guardado.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ModernMessageBox.Show("No se pudo guardar tu perfil.\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _loading = false;
            BtnSave.IsEnabled = true;
        }
    }

    private void OpenCareerSetup_Click(object sender, RoutedEventArgs e)
    {
        if (Application.Current.MainWindow is MainWindow main)
        {
            main.OpenModule("Carreras");
        }
    }
}
