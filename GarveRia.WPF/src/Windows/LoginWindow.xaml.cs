/*
 * Login dialog that checks its two fields locally, then calls LoginAsync and starts the shared
 * UserSessionContext from the result. The session is started only when the result is successful
 * and carries a user id, and only then is DialogResult set to true. The close button sets it to
 * false. Failed attempts keep the dialog open with a message.
 */
using System.Windows;
using GarveRia.Security.Interfaces;
using GarveRia.Data.Runtime;

namespace GarveRia.WPF.Windows
{
    public partial class LoginWindow : Window
    {
        private readonly IAuthService _authService;
        private readonly UserSessionContext _session;

        public LoginWindow(IAuthService authService, UserSessionContext session)
        {
            InitializeComponent();
            _authService = authService;
            _session = session;
            Loaded += (_, _) => TxtUsuario.Focus();
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            TxtError.Text = string.Empty;

            // The user name is trimmed, so a name made only of spaces is rejected, while the
            // password is sent unchanged.
            var userName = TxtUsuario.Text.Trim();
            var password = TxtPassword.Password;

            if (string.IsNullOrWhiteSpace(userName))
            {
                TxtError.Text = "Debe ingresar el usuario.";
                TxtUsuario.Focus();
                return;
            }

            // Only an empty password is refused here, so a password of spaces still reaches
            // LoginAsync.
            if (string.IsNullOrEmpty(password))
            {
                TxtError.Text = "Debe ingresar la contraseña.";
                TxtPassword.Focus();
                return;
            }

            try
            {
                BtnLogin.IsEnabled = false;
                var result = await _authService.LoginAsync(userName, password);
                if (!result.Success)
                {
                    TxtError.Text = result.Message;
                    // After a rejected login the password box is cleared and refocused, while the
                    // user name is kept.
                    TxtPassword.Clear();
                    TxtPassword.Focus();
                    return;
                }

                // A successful result without a user id is treated as a failure, and no session is
                // started.
                if (result.UserId is null)
                {
                    TxtError.Text = "No se pudo establecer la sesión del usuario.";
                    return;
                }

                // The session takes the user name and full name from the result, not the typed
                // text.
                _session.Start(result.UserId.Value, result.UserName, result.FullName);

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                TxtError.Text = "No se pudo iniciar sesión: " + ex.Message;
            }
            finally
            {
                BtnLogin.IsEnabled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Returning false lets the caller tell a closed dialog from a successful login.
            DialogResult = false;
            Close();
        }
    }
}
