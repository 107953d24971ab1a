/*
 * Shows a fixed-size dialog that explains what pairing shares and takes a pairing code. The code
 * is passed to AssureCoordinator.PairAsync, and the outcome is reported in the text block below
 * the button.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WiFiStudio.Core;

namespace WiFiStudio.App;

public sealed class PairWindow : Window
{
    private readonly AssureCoordinator assure;
    private readonly TextBox code = new() { Margin = new Thickness(0, 8, 0, 8) };
    private readonly TextBlock message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    private readonly Button pair = new() { Content = "Pair", Margin = new Thickness(0, 8, 0, 4), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 4, 16, 4) };

    public PairWindow(AssureCoordinator assure)
    {
        this.assure = assure;
        Title = "Pair with code";
        Width = 480;
        Height = 360;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.Children.Add(new TextBlock
        {
            Text = "Pairing lets this Assure account receive this PC's Wi-Fi readings and ask it to scan nearby Wi-Fi networks (names, MAC addresses, band, channel, width, signal, security). Wi-Fi Studio never captures traffic. You can switch remote scans off at any time.",
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock { Text = "Pairing code", Margin = new Thickness(0, 16, 0, 0) });
        stack.Children.Add(code);
        stack.Children.Add(pair);
        stack.Children.Add(message);
        Content = stack;

        // Gives the code box and the button names for UI Automation clients such as screen
        // readers.
        AutomationProperties.SetName(code, "Pairing code");
        AutomationProperties.SetName(pair, "Pair");

        pair.Click += async (_, _) =>
        {
            // The button is disabled during the call so a second click cannot start another
            // pairing. The token is None, so closing the window does not cancel the call.
            pair.IsEnabled = false;
            var result = await assure.PairAsync(code.Text, CancellationToken.None);
            // A null result means success, and the message uses the sensor name from the
            // coordinator's view while the button stays disabled. Any other result is shown as the
            // message text and the button is enabled again for another try.
            message.Text = result ?? "Paired as " + assure.View.SensorName + ". This PC will send Wi-Fi readings to Assure.";
            if (result is not null) pair.IsEnabled = true;
        };
    }
}
