using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Lumen;

/// <summary>
/// Welcome card: offered once the window has loaded, closed from its own button.
/// </summary>
public partial class MainWindow
{
    void InitWelcome()
    {
        InfoClose.Click += (_, _) => CloseInfoCard();
        // Offered after the window has loaded and laid itself out.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(MaybeShowWelcome), DispatcherPriority.ApplicationIdle);
    }

    /// <summary>"Major.Minor" of the running version -- the release everyone shares.</summary>
    static string CurrentMinor => $"{Updater.Current.Major}.{Updater.Current.Minor}";
}
