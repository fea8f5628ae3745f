/*
 * Code-behind for a page that sets its title text to "GARVERIA" when constructed.
 */
using System.Windows.Controls;

namespace GarveRia.WPF.Pages;

public partial class ModuloPage : Page
{
    public ModuloPage()
    {
        InitializeComponent();

        Titulo.Text = "GARVERIA";
    }
}
