/*
 * Shows a fixed-size window with a heading, a status line, a grey detail line and an optional Sign
 * in button. The owner sets the text through Set and receives clicks through the onSignIn callback
 * passed to the constructor.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace WiFiStudio.App;

internal sealed class StatusWindow : Window
{
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0), FontSize = 14 };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = Brushes.DimGray };
    /// <summary>
    /// The button starts collapsed, so it takes up no space until Set asks for it.
    /// </summary>
    private readonly Button signIn = new() { Content = "Sign in…", Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 4, 16, 4), Visibility = Visibility.Collapsed };

    public StatusWindow(Action onSignIn)
    {
        Title = "Wi-Fi Studio";
        Width = 440;
        Height = 280;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.Children.Add(new TextBlock { Text = "Wi-Fi Studio", FontSize = 22, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(status);
        stack.Children.Add(detail);
        stack.Children.Add(signIn);
        Content = stack;
        signIn.Click += (_, _) => onSignIn();
        AutomationProperties.SetName(signIn, "Sign in");
    }

    public void Set(string statusText, string detailText, bool showSignIn)
    {
        status.Text = statusText;
        // A null detail is shown as empty text. When showSignIn is false the button is collapsed
        // rather than hidden, so the layout closes up around it.
        detail.Text = detailText ?? "";
        signIn.Visibility = showSignIn ? Visibility.Visible : Visibility.Collapsed;
    }
}
