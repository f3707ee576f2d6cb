using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;

namespace LightCut.Tests;

/// <summary>
/// The operating system's file dialogs, answered by the test: each picker call takes the next queued
/// answer. The headless platform has none, so this is registered as the platform's own.
/// </summary>
public class Pickers : DispatchProxy, IStorageProviderFactory
{
    public static readonly Queue<string[]> Answers = new();
    static readonly IStorageProvider Provider = Create<IStorageProvider, Pickers>();

    public IStorageProvider CreateProvider(TopLevel topLevel) => Provider;

    public static void Register()
    {
        var locator = Type.GetType("Avalonia.AvaloniaLocator, Avalonia.Base")!;
        var current = locator.GetProperty("CurrentMutable")!.GetValue(null);
        var helper = locator.GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(current, null)!;
        helper.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(Pickers)).Invoke(helper, [new Pickers()]);
    }

    /// <summary>Avalonia's own file and folder items, which only it may make.</summary>
    static IStorageItem Item(string path) => Directory.Exists(path)
        ? (IStorageItem)Activator.CreateInstance(Type.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFolder, Avalonia.Base")!, new DirectoryInfo(path))!
        : (IStorageItem)Activator.CreateInstance(Type.GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile, Avalonia.Base")!, new FileInfo(path))!;

    static string[] Next() => Answers.Count > 0 ? Answers.Dequeue() : [];

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_CanOpen" or "get_CanSave" or "get_CanPickFolder" => true,
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Next().Select(p => (IStorageFile)Item(p)).ToList()),
        "SaveFilePickerAsync" => Task.FromResult(Next() is [var p] ? (IStorageFile?)Item(p) : null),
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Next().Select(p => (IStorageFolder)Item(p)).ToList()),
        "TryGetFolderFromPathAsync" => Task.FromResult(Directory.Exists(((Uri)args![0]!).LocalPath) ? (IStorageFolder?)Item(((Uri)args[0]!).LocalPath) : null),
        "TryGetFileFromPathAsync" => Task.FromResult(File.Exists(((Uri)args![0]!).LocalPath) ? (IStorageFile?)Item(((Uri)args[0]!).LocalPath) : null),
        _ => throw new NotSupportedException(method.Name),
    };

    /// <summary>Files as a drag and drop carries them.</summary>
    public static IStorageItem[] Files(params string[] paths) => paths.Select(Item).ToArray();
}
