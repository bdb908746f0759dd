using System.Windows;
using Tincture.Core;

namespace Tincture.App;

/// <summary>The application: it sets up decoding and the theme, shows the window, and opens the
/// files it was started with and those a second launch sends it.</summary>
public sealed class TinctureApplication(string[] files) : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ImageLoader.Decoder = new WicDecoder();
        Theme.Apply(this);
        var model = new AppModel();
        var window = new MainWindow(model);
        MainWindow = window;
        window.Show();
        if (!AppModel.Capturing)
        {
            Program.Listen(Dispatcher, forwarded =>
            {
                Open(model, forwarded);
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Activate();
            });
        }
        Open(model, files);
        await model.ApplyLaunchEnvironment(window.Snapshot);
    }

    /// <summary>Opens files into the current mode's empty wells, one file a well and in order; with
    /// none empty, into the well <see cref="AppModel.DropSlot"/> picks. A well still loading is never
    /// given a second file, so files beyond the free wells are left out.</summary>
    private static void Open(AppModel model, string[] paths)
    {
        foreach (var path in paths)
        {
            var slot = ModeText.Slots(model.Mode)
                .FirstOrDefault(s => !model.Images.ContainsKey(s) && !model.IsLoading(s), model.DropSlot);
            if (model.IsLoading(slot)) return;
            model.Load(path, slot);
        }
    }
}
