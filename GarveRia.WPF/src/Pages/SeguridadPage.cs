/*
 * Manages login accounts: it loads users from the academic service into a grid with total and
 * active counts, and uses the same form both to create and to edit an account. Selecting a grid
 * row copies that user into the form and stores its id, which puts the form into edit mode;
 * clearing the form resets the id to zero, which means create mode. Saving or deactivating calls
 * the service, then clears the form and reloads the list, so the grid and counters always reflect
 * the stored state after a successful change.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GarveRia.Data.Entities;
using GarveRia.Services.Interfaces;
using GarveRia.WPF.UI;

namespace GarveRia.WPF.Pages;

public partial class SeguridadPage : Page
{
    private readonly IAcademicoService _service;
    /// <summary>
    /// Zero means the form is creating a new account; a positive value is the id of the user being
    /// edited. It is set by row selection and reset by ClearForm.
    /// </summary>
    private int _selectedUserId;

    public SeguridadPage(IAcademicoService service)
    {
        InitializeComponent();
        _service = service;
        // The page reloads every time Loaded fires, including when it is navigated to again.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var data = await _service.ObtenerUsuariosAsync();
            GridData.ItemsSource = data;
            TxtTotal.Text = data.Count.ToString();
            // For example, four users of whom three have Activo set show 4 and 3.
            TxtActivos.Text = data.Count(x => x.Activo).ToString();
        }
        catch (Exception ex) { ShowError("No se pudieron cargar los usuarios.", ex); }
    }

    private async void Guardar_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtNombre.Text.Trim();
        var login = TxtUsuario.Text.Trim();
        var password = TxtPassword.Password;
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(login)) { ModernMessageBox.Show("Completa el nombre y el usuario de acceso.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // The password minimum applies only to new accounts. When editing, an empty password box
        // is accepted.
        if (_selectedUserId == 0 && password.Length < 10) { ModernMessageBox.Show("La contraseña inicial debe tener al menos 10 caracteres.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        try
        {
            BtnGuardar.IsEnabled = false;
            // An empty password box is passed as null instead of an empty string.
            await _service.GuardarUsuarioAsync(new Usuario { UsuarioId = _selectedUserId, NombreCompleto = name, UsuarioLogin = login, Activo = ChkActivo.IsChecked == true }, string.IsNullOrEmpty(password) ? null : password);
            // The message is chosen here, before ClearForm resets the id, so it still tells a
            // creation apart from an update.
            ModernMessageBox.Show(_selectedUserId == 0 ? "Usuario creado correctamente." : "Usuario actualizado correctamente.", "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
            ClearForm();
            await LoadAsync();
        }
        catch (Exception ex) { ShowError("No se pudo guardar la cuenta.", ex); }
        finally { BtnGuardar.IsEnabled = true; }
    }

    private async void Desactivar_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedUserId <= 0) return;
        if (ModernMessageBox.Show("¿Deseas desactivar esta cuenta? El usuario dejará de poder iniciar sesión.", "GARVERIA", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // The deactivation is carried out through EliminarUsuarioAsync. On success the form is
        // reset and the list reloaded.
        try { await _service.EliminarUsuarioAsync(_selectedUserId); ClearForm(); await LoadAsync(); }
        catch (Exception ex) { ShowError("No se pudo desactivar la cuenta.", ex); }
    }

    private void GridData_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // ClearForm sets SelectedItem to null, which raises this event too; the pattern match
        // returns early then, so the cleared form is not overwritten.
        if (GridData.SelectedItem is not Usuario item) return;
        _selectedUserId = item.UsuarioId;
        TxtNombre.Text = item.NombreCompleto;
        TxtUsuario.Text = item.UsuarioLogin;
        TxtPassword.Clear();
        ChkActivo.IsChecked = item.Activo;
        // Deactivation is offered only for accounts that are currently active.
        BtnDesactivar.IsEnabled = item.Activo;
        TxtSelectionHint.Text = "Editando: " + item.NombreCompleto + ". La contraseña permanece protegida.";
    }

    private void Nuevo_Click(object sender, RoutedEventArgs e) => ClearForm();
    private async void Actualizar_Click(object sender, RoutedEventArgs e) { ClearForm(); await LoadAsync(); }

    private void ClearForm()
    {
        _selectedUserId = 0;
        TxtNombre.Clear();
        TxtUsuario.Clear();
        TxtPassword.Clear();
        ChkActivo.IsChecked = true;
        GridData.SelectedItem = null;
        BtnDesactivar.IsEnabled = false;
        TxtSelectionHint.Text = "Creando una cuenta nueva.";
        TxtNombre.Focus();
    }

    private static void ShowError(string title, Exception ex) => ModernMessageBox.Show(title + "\n\n" + ex.Message, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Error);
}
