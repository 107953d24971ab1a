/*
 * Runs email-link sign-in. Send asks AccountManager to start the sign-in, and the manager's
 * SignInChanged and Changed events update the status text and the buttons. Both handlers move
 * their work onto the UI thread through Dispatcher.InvokeAsync. A one-second timer enables Send
 * again once the resendAfter time from the manager has passed. Closing the window stops the timer,
 * detaches both handlers and cancels any sign-in in progress.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WiFiStudio.Core;

namespace WiFiStudio.App;

public sealed class SignInWindow : Window
{
    private readonly AccountManager manager;
    private readonly TextBox email = new() { Margin = new Thickness(0, 8, 0, 8) };
    private readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 12) };
    private readonly Button send = new() { Content = "Send sign-in link", Margin = new Thickness(0, 4, 0, 4) };
    private readonly Button resend = new() { Content = "Send again", IsEnabled = false, Margin = new Thickness(0, 4, 0, 4) };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// The earliest time Send again may be used; null keeps that button disabled. A waiting event
    /// sets it, and signing in clears it.
    /// </summary>
    private DateTimeOffset? resendAfter;

    public SignInWindow(AccountManager manager)
    {
        this.manager = manager;
        Title = "Sign in to Wi-Fi Studio";
        Width = 400;
        Height = 340;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.Children.Add(new TextBlock { Text = "Email address" });
        stack.Children.Add(email);
        stack.Children.Add(send);
        stack.Children.Add(state);
        stack.Children.Add(resend);
        stack.Children.Add(new TextBlock
        {
            Text = "Open the link in your email and check the code shown here.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        });
        Content = stack;

        send.Click += async (_, _) =>
        {
            // Send stays disabled until a message event, or a SignedIn or NotEntitled snapshot,
            // enables it again.
            send.IsEnabled = false;
            await manager.StartSignInAsync(email.Text);
        };
        resend.Click += async (_, _) =>
        {
            resend.IsEnabled = false;
            await manager.SendAgainAsync();
        };
        manager.SignInChanged += Event;
        manager.Changed += Changed;

        // Recomputed on every tick, so it replaces the disabling done by the resend handler at the
        // next tick unless a newer resendAfter lies ahead.
        timer.Tick += (_, _) => resend.IsEnabled = resendAfter.HasValue && DateTimeOffset.UtcNow >= resendAfter.Value;
        timer.Start();
        Closed += (_, _) =>
        {
            timer.Stop();
            // Detaching the handlers stops the manager from holding this closed window and
            // updating its controls.
            manager.SignInChanged -= Event;
            manager.Changed -= Changed;
            manager.CancelSignIn();
        };
    }

    private void Event(SignInEvent e)
    {
        Dispatcher.InvokeAsync(() =>
        {
            // Event kinds other than these three change nothing.
            if (e.Kind == "waiting")
            {
                state.Text = "Check your email.\nCode: " + e.Code;
                resendAfter = e.ResendAfter;
            }
            else if (e.Kind == "approved")
            {
                state.Text = "Sign-in approved. Confirming your account…";
            }
            else if (e.Kind == "message")
            {
                state.Text = e.Message;
                send.IsEnabled = true;
            }
        });
    }

    private void Changed(AccountSnapshot s)
    {
        Dispatcher.InvokeAsync(() =>
        {
            if (s.State == AccountState.SignedIn)
            {
                state.Text = "Signed in as " + s.Email;
                send.IsEnabled = true;
                resendAfter = null;
            }
            else if (s.State == AccountState.NotEntitled)
            {
                state.Text = manager.Gate.Note;
                send.IsEnabled = true;
            }
        });
    }
}
