using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using LightCut.Core;
using System;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Layout;
using Avalonia.Media.Imaging;

namespace LightCut.Views
{
    public partial class MainWindow : Window
    {
        private const string AppTitle = "LightCut";

        private string _projectPath;      // null = never saved
        private bool _dirty;

        // services
        private FFmpeg _ff;
        private Preview _preview;
        private Renderer _renderer;
        private Task _renderTask;
        /// <summary>
        /// Each background job keeps its own cancellation source, so one can be cancelled and
        /// replaced without stopping the others.
        /// </summary>
        private CancellationTokenSource _renderCts;
        private CancellationTokenSource _powerCts;
        private CancellationTokenSource _previewCts;
        private CancellationTokenSource _filmCts;
        private CancellationTokenSource _previewClipCts;
        private string _lastOutput;   // the finished output, if any

        // Document
        private bool _loading;
        private bool _forceClose;     // set once the user has confirmed leaving
        private bool _historyPending;

        private double _pos;

        private bool _previewDirty;
        /// <summary>
        /// Starts at DateTime.MinValue, so it compares as earlier than any real request time.
        /// </summary>
        private DateTime _previewRequested = DateTime.MinValue;

        private int _previewVersion;  // discards a seek that finished too late

        // ---------------- Composite preview ----------------

        private Bitmap _frame;        // the bitmap the Image currently shows
        /// <summary>
        /// Kept next to _frame because it describes the bitmap currently shown and should be
        /// updated whenever that bitmap is replaced.
        /// </summary>
        private bool _frameIsOriginal;
        private string _filmFor;      // clip path the filmstrip belongs to
        private Point? _dragStart;
        private Size _lastOverlaySize;
    }
}
