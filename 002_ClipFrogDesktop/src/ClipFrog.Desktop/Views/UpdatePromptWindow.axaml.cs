/*
 * Shows an update prompt and turns the user's answer into a Task<bool>. ShowAsync builds the
 * window on the UI thread, so it can be called from any thread. The task completes from the Closed
 * event with UpdateChosen, which only the update button sets to true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace ClipFrog.Desktop.Views;

public partial class UpdatePromptWindow : Window
{
    public UpdatePromptWindow()
    {
        InitializeComponent();
        Opened += (_, _) =>
        {
            Activate();
            UpdateButton.Focus(NavigationMethod.Unspecified);
        };
    }

    public bool UpdateChosen { get; private set; }

    public static Task<bool> ShowAsync(string message, Window? owner)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(message);

        // Continuations run asynchronously, so awaiting code does not run inside the Closed
        // handler.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(() =>
        {
            var window = new UpdatePromptWindow { Topmost = true };
            window.BodyText.Text = message;
            window.Closed += (_, _) => tcs.TrySetResult(window.UpdateChosen);
            // The prompt is modal over a visible owner; otherwise it opens as a standalone topmost
            // window.
            if (owner is { IsVisible: true })
            {
                window.ShowDialog(owner);
                return;
            }

            window.Show();
            window.Activate();
        });
        return tcs.Task;
    }

    private void OnUpdate(object? sender, RoutedEventArgs e)
    {
        UpdateChosen = true;
        Close();
    }

    private void OnLater(object? sender, RoutedEventArgs e) => Close();
}
