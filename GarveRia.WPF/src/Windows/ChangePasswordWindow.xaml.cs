/*
 * Dialog that sets a new password for the user name given to its constructor. It checks locally
 * only that both password boxes match, and leaves every other rule to ChangePasswordAsync. An
 * exception from that call is shown as the error text and keeps the dialog open.
 */
using System.Windows;
using GarveRia.Security.Interfaces;

namespace GarveRia.WPF.Windows
{
    public partial class ChangePasswordWindow : Window
    {
        private readonly IAuthService _authService;
        private readonly string _userName;

        public ChangePasswordWindow(IAuthService authService, string userName)
        {
            InitializeComponent();
            _authService = authService;
            _userName = userName;
            Loaded += (_, _) => TxtPassword.Focus();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Text = string.Empty;
            // Two empty boxes are equal, so they pass this check and are sent on.
            if (TxtPassword.Password != TxtConfirmPassword.Password)
            {
                TxtError.Text = "Las contraseñas no coinciden.";
                return;
            }

            try
            {
                BtnSave.IsEnabled = false;
                // Completing without an exception counts as success, and then DialogResult is set
                // to true.
                await _authService.ChangePasswordAsync(_userName, TxtPassword.Password);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                TxtError.Text = ex.Message;
            }
            finally
            {
                BtnSave.IsEnabled = true;
            }
        }
    }
}
