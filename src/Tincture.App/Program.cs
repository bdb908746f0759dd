using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Windows.Threading;

namespace Tincture.App;

/// <summary>Entry point. A second launch forwards its arguments over a named pipe and exits, so
/// "Open With" and command-line opens land their files in the running window instead of
/// spawning a duplicate.</summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var files = args.Where(File.Exists).Select(Path.GetFullPath).ToArray();
        Mutex? instance = null;
        // A capture run stands alone: it must not forward its arguments into, or hang behind, a
        // running window.
        if (!AppModel.Capturing)
        {
            instance = new Mutex(true, @"Local\Tincture.App", out bool first);
            if (!first)
            {
                SendToRunningCopy(files);
                return 0;
            }
        }
        try { return new TinctureApplication(files).Run(); }
        finally { instance?.ReleaseMutex(); instance?.Dispose(); }
    }

    private static readonly string Id = @"Tincture-" + Environment.UserName;

    private static void SendToRunningCopy(string[] files)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Id, PipeDirection.Out);
            pipe.Connect(3000);
            byte[] data = Encoding.UTF8.GetBytes(string.Join("\n", files.Length == 0 ? [""] : files));
            pipe.Write(data);
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
        {
            // The running copy closed between the mutex check and now.
        }
    }

    /// <summary>Serves forwarded open requests for the app's lifetime, on its own thread so a
    /// slow open cannot stall the window or the next request.</summary>
    internal static void Listen(Dispatcher dispatcher, Action<string[]> open)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(Id, PipeDirection.In,
                        1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                    pipe.WaitForConnection();
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    var files = reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
                        .Where(File.Exists).ToArray();
                    dispatcher.BeginInvoke(() => open(files));
                }
                catch (IOException) { Thread.Sleep(200); }
            }
        }) { IsBackground = true, Name = "Tincture open requests" }.Start();
    }
}
