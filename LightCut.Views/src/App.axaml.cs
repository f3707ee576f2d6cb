using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using LightCut.Core;

namespace LightCut.Views;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Log.Init("LightCut");
            // Videos, folders or a project given on the command line are opened once the window is up.
            desktop.MainWindow = new MainWindow { StartupPaths = desktop.Args ?? [] };
        }
        base.OnFrameworkInitializationCompleted();
    }
}
