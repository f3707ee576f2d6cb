/*
 * Builds modal Avalonia dialogs centred on an owner window and exposes each one as a task. Info
 * and Confirm both go through Show, which resolves to true only when OK is clicked. Choose
 * resolves to the index of the clicked button. Both record the choice in a local variable that the
 * click handlers capture, then complete a TaskCompletionSource from the window's Closed event, so
 * closing the window by any means still finishes the task with whatever was recorded. ShowText
 * returns the ShowDialog task directly.
 */
namespace LightCut.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;

public static class Dialogs
{
    /// <summary>
    /// Info passes no cancel text, so its single OK button also answers Escape.
    /// </summary>
    public static Task Info(Window owner, string title, string message) =>
        Show(owner, title, message, "OK", null, false);

    /// <summary>
    /// Passing null for cancelText leaves only the OK button, so Escape then returns true, while
    /// closing from the title bar returns false.
    /// </summary>
    public static async Task<bool> Confirm(Window owner, string title, string message,
        string okText = "OK", string? cancelText = "Cancel", bool danger = false) =>
        await Show(owner, title, message, okText, cancelText, danger);

    /// <summary>
    /// Shows a prompt with several buttons; resolves to the index of the
    /// button that was clicked.
    /// </summary>
    public static Task<int> Choose(Window owner, string title, string message, params string[] buttons)
    {
        // Stays -1 when the window is closed without a button click, for example from the title
        // bar.
        var result = -1;
        var win = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 420,
            MaxWidth = 760,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        var btnRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0)
        };
        for (var i = 0; i < buttons.Length; i++)
        {
            // The for variable is shared across iterations, so each handler captures this
            // per-iteration copy to report its own index.
            var index = i;
            var b = new Button { Content = buttons[i], MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
            // The first button gets the accent style and answers Enter. The last button answers
            // Escape only when there are two or more, so a lone button is not also the cancel
            // button. With "Save", "Discard", "Cancel", Enter gives 0 and Escape gives 2.
            if (i == 0) { b.Classes.Add("accent"); b.IsDefault = true; }
            if (i == buttons.Length - 1 && buttons.Length > 1) b.IsCancel = true;
            b.Click += (_, _) => { result = index; win.Close(); };
            btnRow.Children.Add(b);
        }

        win.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 720 },
                btnRow
            }
        };
        var tcs = new TaskCompletionSource<int>();
        // Closed fires after a click handler has set result, so the task sees the clicked index,
        // or -1.
        win.Closed += (_, _) => tcs.TrySetResult(result);
        // The task from ShowDialog is not awaited; the caller waits on tcs instead.
        win.ShowDialog(owner);
        return tcs.Task;
    }

    /// <summary>
    /// Shows scrolling plain text, with a copy button.
    /// </summary>
    public static Task ShowText(Window owner, string title, string text)
    {
        var box = new TextBox
        {
            Text = text,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = new FontFamily("Cascadia Mono,Consolas,Menlo,DejaVu Sans Mono,monospace")
        };
        var copy = new Button { Content = "Copy to clipboard" };
        var close = new Button { Content = "Close", IsDefault = true, IsCancel = true };
        var win = new Window { Title = title, Width = 900, Height = 500, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Copies the text argument rather than the box contents, which is read-only. Nothing
        // happens when the window has no clipboard.
        copy.Click += async (_, _) => { if (win.Clipboard is { } c) await c.SetTextAsync(text); };
        close.Click += (_, _) => win.Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { copy, close }
        };
        // Row 1 is the Auto row, so the buttons stay at the bottom while the text box fills the
        // star row.
        Grid.SetRow(buttons, 1);
        buttons.Margin = new Thickness(0, 10, 0, 0);
        win.Content = new Grid
        {
            RowDefinitions = new("*,Auto"),
            Margin = new Thickness(12),
            Children = { box, buttons }
        };
        return win.ShowDialog(owner);
    }

    static Task<bool> Show(Window owner, string title, string message,
        string okText, string? cancelText, bool danger)
    {
        // Only the OK handler sets this to true, so cancel, Escape with a cancel button, or the
        // title bar all give false.
        var result = false;
        var win = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 380,
            MaxWidth = 720,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false
        };

        var ok = new Button
        {
            Content = okText,
            IsDefault = true,
            MinWidth = 90,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // A danger prompt paints OK red with white text instead of using the accent class.
        if (danger)
        {
            ok.Background = new SolidColorBrush(Color.Parse("#D93838"));
            ok.Foreground = Brushes.White;
        }
        else
        {
            ok.Classes.Add("accent");
        }
        ok.Click += (_, _) => { result = true; win.Close(); };

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 16, 0, 0)
        };
        if (cancelText is not null)
        {
            var cancel = new Button
            {
                Content = cancelText,
                IsCancel = true,
                MinWidth = 90,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            cancel.Click += (_, _) => win.Close();
            row.Children.Add(cancel);
        }
        else
        {
            // With no cancel button, OK takes over Escape so the dialog can still be dismissed
            // from the keyboard.
            ok.IsCancel = true;
        }
        // OK is added after any cancel button, so it sits rightmost in the right-aligned row.
        row.Children.Add(ok);

        win.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 680 },
                row
            }
        };

        var tcs = new TaskCompletionSource<bool>();
        win.Closed += (_, _) => tcs.TrySetResult(result);
        win.ShowDialog(owner);
        return tcs.Task;
    }
}
