using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Lumen;

/// <summary>
/// Updating: check every six hours (or on demand), download the installer, and hand over to it
/// when the family chooses to update.
/// </summary>
public partial class MainWindow
{
    void InitUpdates()
    {
        UpdateNow.Click += (_, _) => InstallUpdateNow();
        UpdateLater.Click += (_, _) => UpdateBanner.Visibility = Visibility.Collapsed;
        _updateTimer.Tick += async (_, _) =>
        {
            // After the first tick, checks repeat every six hours, whatever interval the timer
            // started with.
            _updateTimer.Interval = TimeSpan.FromHours(6);
            if (_settings.CheckForUpdates) await CheckForUpdatesAsync(false);
        };
        _updateTimer.Start();
    }

    async Task CheckForUpdatesAsync(bool manual)
    {
        // Only one check runs at a time. A manual check during an automatic one returns at once,
        // and the finally block clears the flag even if the check fails.
        if (_checkingForUpdates) return;
        _checkingForUpdates = true;
        try
        {
            UpdateInfo? info = await Updater.CheckAsync();
            if (info is null)
            {
                if (manual) ShowToast($"Lumen {Updater.Current.ToString(3)} is up to date");
                return;
            }
            // Don't repeat ourselves every six hours once the family has seen the offer.
            if (!manual && _offeredVersion == info.Version) return;
            if (manual) ShowToast($"Downloading Lumen {info.Version}…");
            string installer = await Updater.DownloadAsync(info);
            // The offered version is recorded only after the download succeeds, so a failed
            // download is tried again on the next tick.
            _readyInstaller = installer;
            _offeredVersion = info.Version;
            UpdateText.Text = $"Lumen {info.Version} is ready" +
                (string.IsNullOrWhiteSpace(info.Notes) ? "" : ". " + info.Notes);
            UpdateBanner.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Debug("update check failed: " + ex.Message);
            if (manual) ShowToast("Couldn't check for updates right now");
        }
        finally { _checkingForUpdates = false; }
    }

    void InstallUpdateNow()
    {
        // Nothing has been downloaded yet, so the button does nothing.
        if (_readyInstaller is null) return;
        try
        {
            Updater.StartInstaller(_readyInstaller);
            Close();   // the installer takes over; Lumen comes back updated
        }
        catch (Exception ex)
        {
            Debug("update start failed: " + ex.Message);
            ShowToast("Couldn't start the update");
        }
    }

    async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await CheckForUpdatesAsync(true);
}
