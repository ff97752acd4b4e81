using System.Windows;

namespace Lumen;

public partial class App : Application {
    protected override void OnStartup(StartupEventArgs e) {
        // If another Lumen is already running, hand the file over and quit —
        // one window, not a pile of them.
        if (!SingleInstance.TryBecomePrimary(e.Args.FirstOrDefault())) {
            Shutdown();
            // Return so this process creates no window or listener.
            return;
        }

        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;
        FixMenuDropAlignment();
        Palettes.Apply(Settings.Load().Theme);
        // A change to the Windows setting reloads the value, so reapply the override each time.
        SystemParameters.StaticPropertyChanged += (_, args) => {
            if (args.PropertyName == nameof(SystemParameters.MenuDropAlignment))
                FixMenuDropAlignment();
        };

        var window = new MainWindow(e.Args.FirstOrDefault());
        MainWindow = window;

        // From now on, files opened elsewhere land here too.
        SingleInstance.Listen(path => Dispatcher.BeginInvoke(() => window.OpenFromOtherInstance(path)));
        window.Show();
    }

    /// <summary>
    /// When Windows is set to right-align drop-down menus, this clears the flag for
    /// this process so menus open with WPF's normal left alignment.
    /// </summary>
    private static void FixMenuDropAlignment() {
        if (!SystemParameters.MenuDropAlignment) return;
        // Private WPF field; if it is absent, the null-conditional makes this a silent no-op.
        typeof(SystemParameters)
            .GetField("_menuDropAlignment", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
            ?.SetValue(null, false);
    }

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e) {
        // An unhandled exception must never terminate the app.
        // Log it, tell the user, keep running.
        try {
            // Log write failures are swallowed so this handler cannot itself throw.
            System.IO.Directory.CreateDirectory(Settings.Folder);
            System.IO.File.AppendAllText(System.IO.Path.Combine(Settings.Folder, "error.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}\n\n");
        } catch { }
        (MainWindow as MainWindow)?.ShowToast("Something went wrong. Details saved to error.log");
        // Marking it handled keeps WPF from ending the process. Only UI-dispatcher exceptions
        // arrive here.
        e.Handled = true;
    }
}
