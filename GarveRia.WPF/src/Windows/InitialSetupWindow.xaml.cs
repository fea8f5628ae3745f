/*
 * Dialog that creates the initial administrator account from a full name, a user name and a
 * password entered twice. Only the password match is checked here, and validation of the fields is
 * left to CreateInitialAdministratorAsync. A result without Success shows its Message, an
 * exception shows a prefixed message, and both keep the dialog open. Only a successful result sets
 * DialogResult to true.
 */
using System.Windows;
using GarveRia.Security.Interfaces;

namespace GarveRia.WPF.Windows
{
    public partial class InitialSetupWindow : Window
    {
        private readonly IAuthService _authService;

        public InitialSetupWindow(IAuthService authService)
        {
            InitializeComponent();
            _authService = authService;
            Loaded += (_, _) => TxtFullName.Focus();
        }

        private async void Create_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Text = string.Empty;

            // On a mismatch, focus goes to the confirmation box, which is the one to retype.
            if (TxtPassword.Password != TxtConfirmPassword.Password)
            {
                TxtError.Text = "Las contraseñas no coinciden.";
                TxtConfirmPassword.Focus();
                return;
            }

            try
            {
                BtnCreate.IsEnabled = false;
                var result = await _authService.CreateInitialAdministratorAsync(
                    TxtFullName.Text,
                    TxtUserName.Text,
                    TxtPassword.Password);

                // A rejected request leaves the button re-enabled by finally so the user can
                // correct the fields.
                if (!result.Success)
                {
                    TxtError.Text = result.Message;
                    return;
                }

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                TxtError.Text = "No se pudo crear la cuenta administradora: " + ex.Message;
            }
            finally
            {
                BtnCreate.IsEnabled = true;
            }
        }
    }
}
