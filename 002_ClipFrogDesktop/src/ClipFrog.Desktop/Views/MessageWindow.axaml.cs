/*
 * Shows a topmost message window from any thread and returns a task that completes once the window
 * closes.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace ClipFrog.Desktop.Views;

public partial class MessageWindow : Window
{
    public MessageWindow() => InitializeComponent();

    /// <summary>Modal-ish popup.</summary>
    public static Task ShowAsync(string title, string message, Window? owner = null)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside the Closed
        // handler.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() =>
        {
            var w = new MessageWindow { Title = title, Topmost = true };
            w.BodyText.Text = message;
            w.Closed += (_, _) => tcs.TrySetResult();
            // A visible owner gets a dialog window over it; otherwise the window is shown on its
            // own and brought to the front.
            if (owner is { IsVisible: true })
                w.ShowDialog(owner);
            else
            {
                w.Show();
                w.Activate();
            }
        });
        return tcs.Task;
    }

    private void OnOk(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();
}
