/*
 * Routes startup by command-line switch: --cleanup and --refresh-lists each run a one-off task and
 * shut down without a window, while a normal launch records the --updated and --report flags,
 * turns dispatcher exceptions into a warning box and opens the main window.
 */
using System.Linq;
using System.Windows;
using VelmeTix.Core;

namespace VelmeTix;

public partial class App : Application
{
    /// <summary>True when this session was started with the --updated switch.</summary>
    public static bool JustUpdated { get; private set; }
    /// <summary>True when this session was started with the --report switch.</summary>
    public static bool OpenReport { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Switches match case-insensitively anywhere in the argument list, and --cleanup is tested
        // first, so it wins over every other switch.
        if (e.Args.Any(a => a.Equals("--cleanup", System.StringComparison.OrdinalIgnoreCase)))
        {
            try { Cleanup.Run(); } catch { }
            Shutdown();
            return;
        }

        // Headless list refresh, then exits.
        if (e.Args.Any(a => a.Equals("--refresh-lists", System.StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                AppPaths.Ensure();
                // Blocks startup until the background refresh completes, so Shutdown is not
                // reached early.
                System.Threading.Tasks.Task.Run(Premium.RefreshLists).GetAwaiter().GetResult();
            }
            catch { }
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show($"Something went wrong: {args.Exception.Message}", "VelmeTix",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the app running after the message.
            args.Handled = true;
        };

        JustUpdated = e.Args.Any(a => a.Equals("--updated", System.StringComparison.OrdinalIgnoreCase));
        OpenReport = e.Args.Any(a => a.Equals("--report", System.StringComparison.OrdinalIgnoreCase));

        try { AppPaths.Ensure(); } catch { }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }
}
