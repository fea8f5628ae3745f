/*
 * Builds a modal message dialog whose title, icon badge and buttons are chosen from the caption,
 * image kind and button set passed to the constructor. The constructor stores a default result.
 * Each click handler then overwrites that result and sets DialogResult, which closes the window,
 * so callers read Result once ShowDialog returns.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace GarveRia.WPF.UI;

public partial class ModernDialogWindow : Window
{
    private readonly MessageBoxButton _buttons;
    private MessageBoxResult _result;

    public ModernDialogWindow(string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
    {
        InitializeComponent();
        _buttons = buttons;
        // This is the result if the window closes without a click handler running, such as through
        // the system close command: No for YesNo, OK for every other button set.
        _result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.OK;

        MessageText.Text = message ?? string.Empty;
        TitleText.Text = ResolveTitle(caption, image);
        ConfigureAppearance(image);
        ConfigureButtons(buttons);

        // Focus is requested only once the window has loaded and its controls are in place, which
        // puts the keyboard on the primary button.
        Loaded += (_, _) => PrimaryButton.Focus();
    }

    public MessageBoxResult Result => _result;

    private static string ResolveTitle(string caption, MessageBoxImage image)
    {
        // The application-wide default caption "GARVERIA" is treated as missing so the dialog
        // shows a title describing the kind of message instead.
        if (!string.IsNullOrWhiteSpace(caption) &&
            !caption.Equals("GARVERIA", StringComparison.OrdinalIgnoreCase))
        {
            return caption.Trim();
        }

        return image switch
        {
            MessageBoxImage.Error => "No se pudo completar la operación",
            MessageBoxImage.Warning => "Revisa esta información",
            MessageBoxImage.Question => "Confirma la operación",
            _ => "Información"
        };
    }

    private void ConfigureAppearance(MessageBoxImage image)
    {
        // MessageBoxImage aliases share values (Hand and Stop equal Error, Exclamation equals
        // Warning), so they match the same arms; None and Information fall to the last tuple.
        var (icon, background, foreground) = image switch
        {
            MessageBoxImage.Error => ("×", "#4C1528", "#FB7185"),
            MessageBoxImage.Warning => ("!", "#4A2B0A", "#FBBF24"),
            MessageBoxImage.Question => ("?", "#312E81", "#C4B5FD"),
            _ => ("i", "#0C3B52", "#7DD3FC")
        };

        IconText.Text = icon;
        IconBadge.Background = BrushFrom(background);
        IconText.Foreground = BrushFrom(foreground);
    }

    private void ConfigureButtons(MessageBoxButton buttons)
    {
        // Only YesNo shows two buttons; OK, OKCancel and YesNoCancel all take the single-button
        // branch and can only yield OK.
        if (buttons == MessageBoxButton.YesNo)
        {
            SecondaryButton.Visibility = Visibility.Visible;
            SecondaryButton.Content = "No";
            PrimaryButton.Content = "Sí, continuar";
            PrimaryButton.IsDefault = true;
            SecondaryButton.IsCancel = true;
        }
        else
        {
            SecondaryButton.Visibility = Visibility.Collapsed;
            PrimaryButton.Content = "Aceptar";
            PrimaryButton.IsDefault = true;
            // With one button it is both default and cancel, so Enter and Escape both act on it.
            PrimaryButton.IsCancel = true;
        }
    }

    private void Primary_Click(object sender, RoutedEventArgs e)
    {
        _result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.Yes : MessageBoxResult.OK;
        DialogResult = true;
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        _result = MessageBoxResult.No;
        DialogResult = false;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // This gives the same value as the constructor default, so dismissing the dialog never
        // counts as Yes.
        _result = _buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.OK;
        DialogResult = false;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so this check guards it.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private static SolidColorBrush BrushFrom(string value) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(value)!;
}
