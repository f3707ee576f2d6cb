/*
 * Handles the window's close request and builds the cells for the grid rows. A close goes through
 * at once unless an export is running or there are unsaved clips. Otherwise it is cancelled, the
 * user is asked, and Close is posted again after cleanup. _forceClose makes a close skip all
 * checks.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LightCut.Core;

namespace LightCut.Views;

public partial class MainWindow : Window
{
    // === Closing =================================================================

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        if (_forceClose) return;
        try
        {
            ApplyPendingTextBoxes();
            // A dirty project with no clips does not count as unsaved, so it closes without a
            // prompt.
            bool unsaved = _dirty && _project.Clips.Count > 0;
            if (!Exporting && !unsaved)
            {
                CleanupOnExit();
                return;
            }
            // Must be set before the first await, because this async void handler returns to its
            // caller at that point.
            e.Cancel = true;
            if (Exporting)
            {
                if (!await Dialogs.Confirm(this, "Still exporting",
                        "The video is still being exported. Stop and quit?\n\nFinished pieces are kept: open the project again and press Export to continue.",
                        "Stop and quit", "Continue exporting", true))
                    return;
                StopExport();
                var render = _renderTask;
                if (render != null)
                {
                    // Waits at most 15 seconds for the render to stop. A timeout or a fault from
                    // the render is swallowed, so quitting goes on.
                    try { await render.WaitAsync(TimeSpan.FromSeconds(15)); }
                    catch { }
                }
            }
            if (!await ConfirmDiscardAsync()) return;
            CleanupOnExit();
            // The close was cancelled above, so it is asked for again once this handler has
            // finished.
            Dispatcher.UIThread.Post(Close);
        }
        catch (Exception ex)
        {
            Log.Error("Closing: " + ex);
            // On any error the window still closes, because this flag makes the posted Close skip
            // every check.
            _forceClose = true;
            Dispatcher.UIThread.Post(Close);
        }
    }

    // === Templates ===============================================================

    // Items laid out in a single row.
    private static readonly FuncTemplate<Panel> SingleRowItemsPanel =
        new FuncTemplate<Panel>(() => new UniformGrid { Rows = 1 });

    private static readonly IDataTemplate FileNameCellTemplate =
        new FuncDataTemplate<object>((_, _) => BuildFileNameCell());

    private static readonly IDataTemplate ProgressCellTemplate =
        new FuncDataTemplate<object>((_, _) => BuildProgressCell());

    private static Control BuildFileNameCell()
    {
        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // ReflectionBinding looks up these property names at runtime on the row's data context.
        text.Bind(TextBlock.TextProperty, new ReflectionBinding("FileName"));
        text.Bind(ToolTip.TipProperty, new ReflectionBinding("ToolTipText"));
        return text;
    }

    // Progress bar sits underneath the status line in the same cell.
    private static Control BuildProgressCell()
    {
        var bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Height = 20,
            MinWidth = 0,
            Opacity = 0.35,
            CornerRadius = new CornerRadius(3),
        };
        // Maximum is 1, so Progress is a fraction: 0.5 fills half the bar.
        bar.Bind(RangeBase.ValueProperty, new ReflectionBinding("Progress"));
        bar.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowProgress"));

        var status = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        };
        status.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusText"));
        status.Bind(TextBlock.ForegroundProperty, new ReflectionBinding("StatusBrush"));

        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // Both children share one grid cell. The bar is added first so the status text is drawn on
        // top of it.
        grid.Children.Add(bar);
        grid.Children.Add(status);
        return grid;
    }
}
