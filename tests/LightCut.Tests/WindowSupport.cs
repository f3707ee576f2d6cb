using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using LightCut.Views;

namespace LightCut.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { OverlayPopups = true, UseHeadlessDrawing = false }).AfterSetup(_ => Pickers.Register());
}

/// <summary>Window tests share one headless UI thread and one data folder at a time, so they run one after another.</summary>
[CollectionDefinition("window", DisableParallelization = true)]
public sealed class WindowCollection;

/// <summary>Drives the real MainWindow without a screen; every dialog it opens is caught for the test to answer.</summary>
public abstract class WindowTest : IDisposable
{
    static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));
    static readonly List<Window> Opened = new();

    static WindowTest()
    {
        Session.Dispatch(() => Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => { lock (Opened) Opened.Add(w); }), default).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("PATH", Path.Join(Cli.Repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    protected readonly string Data = Media.NewFolder("windata");
    protected MainWindow W = null!;

    protected WindowTest()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("LIGHTCUT_STUB_LOG", Path.Join(Data, "stub-calls.log"));
    }

    protected string StubCalls => File.Exists(Path.Join(Data, "stub-calls.log")) ? File.ReadAllText(Path.Join(Data, "stub-calls.log")) : "";

    /// <summary>Runs a test body on the UI thread.</summary>
    protected static void Ui(Func<Task> body) => Session.Dispatch(async () => { await body(); return 0; }, default).GetAwaiter().GetResult();

    /// <summary>Opens the window as the program does and waits until its start-up work is done.</summary>
    protected async Task OpenAsync(params string[] startupPaths)
    {
        W = new MainWindow { StartupPaths = startupPaths };
        W.Show();
        await Until(() => Get<TextBlock>("FFmpegText").Text is { Length: > 0 });
        await Settle();
    }

    protected T Get<T>(string name) where T : Control => W.FindControl<T>(name) ?? throw new InvalidOperationException(name);

    protected static async Task Until(Func<bool> done, double seconds = 60)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.Now > end) throw new TimeoutException("the window did not get there in time");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(30);
        }
    }

    /// <summary>Lets queued work and the window's timer run for a moment.</summary>
    protected static async Task Settle(int ms = 400)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
    }

    protected string Status => Get<TextBlock>("StatusText").Text ?? "";

    protected int Rows => (Get<DataGrid>("ClipGrid").ItemsSource as System.Collections.ICollection)?.Count ?? 0;

    /// <summary>A key pressed while no text box has the focus.</summary>
    protected async Task KeyAsync(Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        W.Focus();
        W.KeyPress(key, mods, PhysicalKey.None, null);
        W.KeyRelease(key, mods, PhysicalKey.None, null);
        await Settle(150);
    }

    /// <summary>Types into a box and presses Enter.</summary>
    protected void Type(string box, string text)
    {
        var b = Get<TextBox>(box);
        b.Text = text;
        b.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter, Source = b });
    }

    /// <summary>A button without a name, found by its caption beside a named box.</summary>
    protected void ClickBeside(string box, string caption)
    {
        var panel = (Panel)Get<Control>(box).Parent!;
        panel.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == caption).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    protected void Click(string button) => Get<Button>(button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Waits for a dialog of the window and returns it.</summary>
    protected static async Task<Window> DialogAsync(string title)
    {
        Window? found = null;
        await Until(() => (found = Take(title)) is not null, 30);
        return found!;
    }

    static Window? Take(string title)
    {
        lock (Opened)
        {
            var w = Opened.FirstOrDefault(x => x.Title == title && x.IsVisible);
            if (w is not null) Opened.Remove(w);
            return w;
        }
    }

    /// <summary>The text of a dialog and a click on one of its buttons.</summary>
    protected static async Task<string> AnswerAsync(string title, string button)
    {
        var d = await DialogAsync(title);
        var text = string.Join("\n", d.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text)
            .Concat(d.GetLogicalDescendants().OfType<TextBox>().Select(t => t.Text)));
        var b = d.GetLogicalDescendants().OfType<Button>().First(x => x.Content as string == button);
        b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Settle(100);
        return text;
    }

    /// <summary>Saves with Save as, the dialog answered with a new file, and returns that file.</summary>
    protected async Task<string> SaveProjectAsync()
    {
        var path = Path.Join(Media.NewFolder("saved"), "p.lcproj");
        Pickers.Answers.Enqueue([path]);
        Click("SaveAsButton");
        await Until(() => File.Exists(path));
        return path;
    }

    /// <summary>Closes the window without keeping anything, and every dialog left open.</summary>
    public void Dispose()
    {
        if (W is null) return;
        Ui(async () =>
        {
            W.Close();
            await Settle(100);
            if (Take("Unsaved changes") is { } ask)
                ask.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == "Don't save").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Settle(100);
            lock (Opened)
            {
                foreach (var d in Opened) d.Close();
                Opened.Clear();
            }
        });
    }
}
