/*
 * Gives MessageBox-style Show overloads for ModernDialogWindow: the shorter ones fill in a
 * caption, button set or image and forward to the full overload, which picks an owner window,
 * shows the dialog modally and returns its Result.
 */
using System.Windows;

namespace GarveRia.WPF.UI;

public static class ModernMessageBox
{
    public static MessageBoxResult Show(string messageBoxText)
    {
        // ResolveTitle treats this default caption as missing, so the title comes from the
        // Information image.
        return Show(messageBoxText, "GARVERIA", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static MessageBoxResult Show(string messageBoxText, string caption)
    {
        return Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
    {
        return Show(messageBoxText, caption, button, MessageBoxImage.None);
    }

    public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None)
    {
        var dialog = new ModernDialogWindow(messageBoxText, caption, button, icon);
        var owner = ResolveOwner();
        if (owner is not null && !ReferenceEquals(owner, dialog))
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // ShowDialog blocks until the window closes, so Result already holds the value set by the
        // last handler.
        dialog.ShowDialog();
        return dialog.Result;
    }

    /// <summary>
    /// This returns the first window that is both visible and active, otherwise the main window if
    /// it is visible, and otherwise null, for example when there is no application or every window
    /// is hidden.
    /// </summary>
    private static Window? ResolveOwner()
    {
        var app = Application.Current;
        if (app is null) return null;

        foreach (Window window in app.Windows)
        {
            if (window.IsVisible && window.IsActive)
                return window;
        }

        var main = app.MainWindow;
        return main is not null && main.IsVisible ? main : null;
    }
}
