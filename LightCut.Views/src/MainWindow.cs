/*
 * The constructor builds the editor window's starting state. It sizes the window from saved
 * settings, pushes saved options into their controls, and wires buttons, transport, overlay, grid
 * and drag-and-drop events to their handler methods. It also starts a 200 ms timer that calls
 * Tick. While `_loading` is set, change handlers that check it ignore the programmatic updates.
 * The clip grid shows `_view` rows, while `_sel` indexes `_project.Clips`; `Sel`, `SelText` and
 * `SelBlur` yield null whenever an index falls outside its list. The constructor ends by resetting
 * history, clearing the selection and refreshing export fields, title and enabled states.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using LightCut.Core;

namespace LightCut.Views;

public partial class MainWindow : Window
{
    // Paths passed on the command line.
    public string[] StartupPaths { get; set; }

    // --- projects and the selection -------------------------------------

    readonly AppSettings _settings = AppSettings.Load();
    Project _project = new();
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so each Tick call may touch controls
    /// directly.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };

    readonly List<ClipRow> _rows = new();
    ObservableCollection<ClipRow> _view = new();
    int _sel = -1;
    /// <summary>
    /// Guards both ends of the range, so -1 or a stale index such as 3 with three clips gives null
    /// rather than throwing.
    /// </summary>
    Clip? Sel => _sel >= 0 && _sel < _project.Clips.Count ? _project.Clips[_sel] : null;

    readonly List<Action> _clipUi = new();
    readonly List<Action> _exportUi = new();

    // --- undo and dirty tracking ----------------------------------------

    readonly List<string> _history = new();
    /// <summary>
    /// -1 means no snapshot yet; ResetHistory at the end of the constructor sets the starting
    /// point.
    /// </summary>
    int _historyPos = -1;
    DateTime _lastChange = DateTime.MinValue;
    DateTime _lastAutosave = DateTime.Now;

    bool _summaryDirty = true;

    // --- the selected text overlay and blur region ----------------------

    int _textIndex = -1, _blurIndex = -1;
    /// <summary>
    /// Null unless a clip is selected and `_textIndex` is inside that clip's Texts; `SelBlur`
    /// applies the same rule to Blurs.
    /// </summary>
    TextOverlay? SelText => Sel is { } c && _textIndex >= 0 && _textIndex < c.Texts.Count ? c.Texts[_textIndex] : null;
    BlurRegion? SelBlur => Sel is { } c && _blurIndex >= 0 && _blurIndex < c.Blurs.Count ? c.Blurs[_blurIndex] : null;

    // --- FFmpeg ---------------------------------------------------------

    (VideoCodec Codec, HwAccel Hw) _hwFor = ((VideoCodec)(-1), (HwAccel)(-1));

    /// <summary>
    /// A null task and a finished or faulted one both count as not exporting.
    /// </summary>
    bool Exporting => _renderTask is { IsCompleted: false };

    string _previewKey = "";
    readonly Dictionary<string, bool> _missing = new();
    DateTime _missingChecked = DateTime.MinValue;
    readonly List<(double, double, int)> _resultHits = new();

    // =====================================================================

    public MainWindow()
    {
        InitializeComponent();
        // Raised before settings reach the controls so that handlers checking it, such as the
        // scrubber's, ignore these writes.
        _loading = true;
        // A saved size below the minimum, including zero, is raised to MinWidth or MinHeight.
        Width = Math.Max(MinWidth, _settings.WindowWidth);
        Height = Math.Max(MinHeight, _settings.WindowHeight);
        if (_settings.WindowMaximized) WindowState = WindowState.Maximized;

        SetupClipControls();
        SetupExportControls();

        // Export settings persist between runs, but the output path is worth
        // starting blank rather than reusing yesterday's.
        _project.Export = _settings.DefaultExport.Clone();
        _project.Export.OutputPath = "";

        WhenDoneBox.ItemsSource = new[] { "Do nothing", "Sleep", "Shut down" };
        // The enum value is used as the list index, so the three items must stay in WhenDone's
        // order.
        WhenDoneBox.SelectedIndex = (int)_settings.WhenDone;
        // An empty selection (-1) is mapped to 0, the first option.
        WhenDoneBox.SelectionChanged += (_, _) => _settings.WhenDone = (WhenDone)Math.Max(0, WhenDoneBox.SelectedIndex);
        LowPriorityBox.IsChecked = _settings.LowPriority;
        // A null check state is stored as false.
        LowPriorityBox.IsCheckedChanged += (_, _) => _settings.LowPriority = LowPriorityBox.IsChecked ?? false;
        ScreenOnBox.IsChecked = _settings.KeepScreenOn;
        ScreenOnBox.IsCheckedChanged += (_, _) => _settings.KeepScreenOn = ScreenOnBox.IsChecked ?? false;
        FFmpegPathBox.Text = _settings.FFmpegPath;
        _loading = false;

        // Drop videos anywhere on the window.
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Bubble, true);
        AddHandler(DragDrop.DragLeaveEvent, (_, _) => DropZone.Classes.Set("dragover", false),
                   RoutingStrategies.Bubble, true);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Bubble, true);

        AddVideosButton.Click += async (_, _) => await AddVideosDialogAsync();
        NewButton.Click += async (_, _) => await NewProjectAsync();
        OpenButton.Click += async (_, _) => await OpenProjectDialogAsync();
        RecentButton.Click += (_, _) => ShowRecent();
        SaveButton.Click += async (_, _) => await SaveAsync(false);
        SaveAsButton.Click += async (_, _) => await SaveAsync(true);
        UndoButton.Click += (_, _) => Undo();
        RedoButton.Click += (_, _) => Redo();

        DownloadFFmpegButton.Click += async (_, _) => await DownloadFFmpegAsync();
        LocateFFmpegButton.Click += async (_, _) => await BrowseFFmpegAsync();
        FFmpegBrowseButton.Click += async (_, _) => await BrowseFFmpegAsync();
        FFmpegPathBox.LostFocus += async (_, _) =>
        {
            var p = FFmpegPathBox.Text?.Trim() ?? "";
            // Only a changed path is saved and re-initialised, so leaving the box untouched does
            // not restart FFmpeg setup.
            if (p != _settings.FFmpegPath) { _settings.FFmpegPath = p; await InitFFmpegAsync(); }
        };
        DetectHwButton.Click += async (_, _) => await DetectHardwareAsync();

        PendingButton.Click += async (_, _) => await OfferPendingExportsAsync(false);
        ExportButton.Click += async (_, _) => await StartExportAsync();
        PauseButton.Click += (_, _) => TogglePause();
        StopButton.Click += (_, _) => StopExport();
        PreviewClipButton.Click += async (_, _) => await PreviewClipAsync();
        OpenResultButton.Click += async (_, _) => await OpenFileAsync(_lastOutput);
        RevealResultButton.Click += (_, _) => Reveal(_lastOutput);
        CloseSummaryButton.Click += (_, _) => SummaryBanner.IsVisible = false;
        LogButton.Click += (_, _) => ShowLogMenu();

        // Scrubber changes are ignored while loading or with no clip selected, since there is no
        // clip to seek in.
        Scrubber.ValueChanged += (_, _) => { if (_loading || Sel == null) return; SetPosition(Scrubber.Value, fromScrubber: true); };
        PositionBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // Text that does not parse is replaced with the current position, so the box never
            // keeps an invalid time.
            if (TimeText.Parse(PositionBox.Text) is { } t) SetPosition(t, fromScrubber: false);
            else PositionBox.Text = TimeText.Format(_pos);
        };
        GoStartButton.Click += (_, _) => { if (Sel is { } c) SetPosition(c.In, false); };
        // One frame before Out, but never earlier than In, so a clip shorter than one frame lands
        // on In.
        GoEndButton.Click += (_, _) => { if (Sel is { } c) SetPosition(Math.Max(c.In, c.Out - FrameStep()), false); };
        Back10Button.Click += (_, _) => Step(-10);
        Back1Button.Click += (_, _) => Step(-1);
        BackFrameButton.Click += (_, _) => Step(-FrameStep());
        FwdFrameButton.Click += (_, _) => Step(FrameStep());
        Fwd1Button.Click += (_, _) => Step(1);
        Fwd10Button.Click += (_, _) => Step(10);

        MarkInButton.Click += (_, _) => SetIn();
        MarkOutButton.Click += (_, _) => SetOut();
        SetInButton.Click += (_, _) => SetIn();
        SetOutButton.Click += (_, _) => SetOut();
        SplitButton.Click += (_, _) => Split();
        SnapshotButton.Click += async (_, _) => await SnapshotAsync();
        PlayOriginalButton.Click += async (_, _) => await OpenFileAsync(Sel?.SourcePath);

        ViewResultRadio.IsCheckedChanged += (_, _) => RequestPreview();

        OverlayCanvas.PointerPressed += OnOverlayPressed;
        OverlayCanvas.PointerMoved += OnOverlayMoved;
        OverlayCanvas.PointerReleased += OnOverlayReleased;
        // A resize changes the preview area, so the overlay is redrawn and a new preview frame is
        // requested.
        PreviewBorder.SizeChanged += (_, _) => { DrawOverlay(); RequestPreview(); };

        Filmstrip.ItemsPanel = SingleRowItemsPanel;
        ClipGrid.Columns.Add(new DataGridTemplateColumn { Header = "Clip", CellTemplate = FileNameCellTemplate, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        ClipGrid.Columns.Add(new DataGridTemplateColumn { Header = "Cut, edits and progress", CellTemplate = ProgressCellTemplate, Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        ClipGrid.ItemsSource = _view;
        ClipGrid.SelectionChanged += (_, _) =>
        {
            if (_loading) return;
            // The selected row is mapped back through its Clip to a project index; no row gives
            // -1, and an unchanged index is not reselected.
            var i = ClipGrid.SelectedItem is ClipRow r ? _project.Clips.IndexOf(r.Clip) : -1;
            if (i != _sel) SelectClip(i, keepPosition: false);
        };
        // The Delete key removes the selected clip before the grid handles it.
        ClipGrid.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Delete)
            {
                // Marking the event handled during tunnelling stops the grid from also acting on
                // Delete.
                e.Handled = true;
                RemoveClip();
            }
        }, RoutingStrategies.Tunnel);

        ResultCanvas.Cursor = new Cursor(StandardCursorType.Hand);
        ResultCanvas.SizeChanged += (_, _) => DrawResultBar();
        ResultCanvas.PointerPressed += (_, e) =>
        {
            var x = e.GetPosition(ResultCanvas).X;
            // Each hit holds a left edge, a right bound and a clip index. A click counts when x
            // lies between the left edge and the bound plus 2 pixels; for example, (10, 50, 1)
            // accepts x from 10 to 52. The first match wins, and the grid then takes focus.
            foreach (var (s, w, i) in _resultHits)
                if (x >= s && x <= w + 2) { if (i != _sel) SelectClip(i, keepPosition: false); ClipGrid.Focus(); break; }
        };

        MoveUpButton.Click += (_, _) => MoveClip(-1);
        MoveDownButton.Click += (_, _) => MoveClip(1);
        DuplicateButton.Click += (_, _) => DuplicateClip();
        RemoveButton.Click += (_, _) => RemoveClip();

        _timer.Tick += (_, _) => Tick();
        _timer.Start();

        // Startup work that needs the window shown runs from Opened, not here.
        Opened += async (_, _) => await OnOpenedAsync();

        // History starts from the fresh project before selection and export fields are refreshed.
        ResetHistory();
        SelectClip(-1, false);
        LoadExportToUi();
        UpdateTitle();
        UpdateEnabledStates();
    }
}
