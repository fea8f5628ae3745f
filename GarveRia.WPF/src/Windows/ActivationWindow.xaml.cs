/*
 * Modal dialog that shows this machine's code from the license service and sends the serial the
 * user types to ActivateAsync. It sets DialogResult to true only when activation reports success,
 * which is the value MainWindow reads from ShowDialog. A failure or an exception leaves the window
 * open with a red message so the user can try again.
 */
using System.Windows;
using GarveRia.Security.Interfaces;

namespace GarveRia.WPF.Windows
{
    public partial class ActivationWindow : Window
    {
        private readonly ILicenseService _licenseService;

        public ActivationWindow(ILicenseService licenseService)
        {
            InitializeComponent();
            _licenseService = licenseService;
            // The machine code is read once, when the window is constructed.
            TxtMachine.Text = _licenseService.GetMachineCode();
            Loaded += (_, _) => TxtSerial.Focus();
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            TxtResult.Text = string.Empty;
            try
            {
                BtnActivate.IsEnabled = false;
                // The serial is sent as typed, and the button stays disabled until the call ends
                // so it cannot be sent twice at once.
                var result = await _licenseService.ActivateAsync(TxtSerial.Text);
                TxtResult.Text = result.Message;
                TxtResult.Foreground = result.Success ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.IndianRed;
                if (result.Success)
                {
                    // Setting DialogResult on a modal window also closes it, and Close follows.
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                TxtResult.Text = "No se pudo completar la activación: " + ex.Message;
                TxtResult.Foreground = System.Windows.Media.Brushes.IndianRed;
            }
            finally
            {
                BtnActivate.IsEnabled = true;
            }
        }

        /// <summary>
        /// Puts the shown machine code on the clipboard and confirms it in green.
        /// </summary>
        private void CopyMachine_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Clipboard.SetText(TxtMachine.Text);
            TxtResult.Text = "Código de equipo copiado.";
            TxtResult.Foreground = System.Windows.Media.Brushes.LightGreen;
        }
    }
}
